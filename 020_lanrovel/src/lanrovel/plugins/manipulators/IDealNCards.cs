using lanrovel.plugins.interfaces;
using lanrovel.plugins.models;
using lanrovel.plugins.ruleengine;

namespace lanrovel.plugins.manipulators
{
    /// <summary>
    /// Deals cards to hands and tracks who deals.
    /// </summary>
    internal interface IDealNCards
    {
        /// <summary>
        /// Deals N cards to each hand from a specified source container
        /// </summary>
        /// <param name="cardsPerHand">Number of cards to deal to each hand</param>
        /// <param name="playerCount">Number of players (default 4)</param>
        /// <param name="sourceContainerIndex">Source container to deal from</param>
        /// <param name="sourceGroupIndex">Source group index</param>
        /// <param name="sourceSequenceIndex">Source sequence index</param>
        /// <returns>True if successful, false otherwise</returns>
        bool DealNCardsToHands(int cardsPerHand, int playerCount = 4, int sourceContainerIndex = -1, int sourceGroupIndex = -1, int sourceSequenceIndex = -1);
        /// <summary>
        /// The dealer index depends on player count, which defaults to four like dealing.
        /// </summary>
        int GetCurrentDealerIndex(int playerCount = 4);
    }
}
