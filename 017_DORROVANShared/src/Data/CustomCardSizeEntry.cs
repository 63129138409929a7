/*
 * Pairs a card size with an envelope path; the constructor throws ArgumentNullException if either
 * is null, though an empty path is accepted.
 */
using System;

namespace DORROVAN.Shared.Data
{
    [Serializable]
    public class CustomCardSizeEntry
    {
        public CardSizeData CardSize { get; set; }
        public string EnvelopePath { get; set; }

        public CustomCardSizeEntry(CardSizeData cardSize, string envelopePath)
        {
            CardSize = cardSize ?? throw new ArgumentNullException(nameof(cardSize));
            EnvelopePath = envelopePath ?? throw new ArgumentNullException(nameof(envelopePath));
        }
    }
}
