/*
 * Builds, describes, compares and orders playing cards whose suit and rank are small integers,
 * with suits 0 to 3 and ranks 1 to 13. GenerateStandardDeck creates cards whose attribute text
 * comes from StdCardAttributes, and the comparison helpers read rank and suit back through
 * CardIdentity. MicrosoftFreeCellShuffle sorts a copy with SortCardsBySuitAndRank and then runs
 * ShuffleCards, whose swaps are driven by the FreeCellRandNext generator. As a result, the deal
 * depends on the seed and on the cards' suits and ranks rather than on how the input list was
 * ordered.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using lanrovel.plugins.models;

namespace DORROVAN.Core.Component;

internal static class CardUtilities
{
    public const int SUIT_CLUBS = 2;
    public const int SUIT_DIAMONDS = 3;
    public const int SUIT_HEARTS = 1;
    public const int SUIT_SPADES = 0;

    public const int RANK_ACE = 1;
    public const int RANK_JACK = 11;
    public const int RANK_QUEEN = 12;
    public const int RANK_KING = 13;

    public const string SYMBOL_CLUBS = "♣";
    public const string SYMBOL_DIAMONDS = "♦";
    public const string SYMBOL_HEARTS = "♥";
    public const string SYMBOL_SPADES = "♠";

    /// <summary>
    /// Produces thirteen cards per entry of suits, with ranks 1 to 13 ascending within each suit
    /// and suits in the order listed; the default gives 52 cards, clubs first. An empty array gives
    /// an empty list, and a repeated suit repeats its thirteen cards.
    /// </summary>
    public static List<Card> GenerateStandardDeck(int[]? suits = null, bool faceUp = false, bool movable = true)
    {
        var cards = new List<Card>();
        suits ??= [CardUtilities.SUIT_CLUBS, CardUtilities.SUIT_DIAMONDS, CardUtilities.SUIT_HEARTS, CardUtilities.SUIT_SPADES];

        foreach (var suit in suits)
        {
            for (var rank = 1; rank <= CardUtilities.RANK_KING; rank++)
            {
                cards.Add(new Card
                {
                    OtherAttributes = StdCardAttributes(rank, suit),
                    IsFaceUp = faceUp,
                    IsMovable = movable
                });
            }
        }

        return cards;
    }

    /// <summary>
    /// Builds the JSON text stored in OtherAttributes: a _details array with Suit, Rank and Color
    /// entries, each holding the number i and the texts v and l. Example: rank 12, suit 1 gives
    /// Heart, Q, and Color i 1 with Red. Unknown suits or ranks fall back to their number as text.
    /// Since the color test only recognises black suits, any unknown suit is written as Red.
    /// </summary>
    private static string StdCardAttributes(int rank, int suit)
    {
        string suitName = suit switch
        {
            CardUtilities.SUIT_SPADES => "Spade",
            CardUtilities.SUIT_HEARTS => "Heart",
            CardUtilities.SUIT_CLUBS  => "Club",
            CardUtilities.SUIT_DIAMONDS => "Diamond",
            _ => suit.ToString()
        };

        string rankValue = rank switch
        {
            CardUtilities.RANK_ACE   => "A",
            CardUtilities.RANK_JACK  => "J",
            CardUtilities.RANK_QUEEN => "Q",
            CardUtilities.RANK_KING  => "K",
            _ => rank.ToString()
        };

        int colorInt = !CardUtilities.IsBlackSuit(suit) ? 1 : 0;
        string color = colorInt == 0 ? "Black" : "Red";

        return "{\"_details\":[" +
               $"{{\"n\":\"Suit\",\"i\":{suit},\"v\":\"{suitName}\",\"l\":\"{suitName}\"}}," +
               $"{{\"n\":\"Rank\",\"i\":{rank},\"v\":\"{rankValue}\",\"l\":\"{rankValue}\"}}," +
               $"{{\"n\":\"Color\",\"i\":{colorInt},\"v\":\"{color}\",\"l\":\"{color}\"}}]}}";
    }

    /// <summary>
    /// Short label of rank then suit symbol, e.g. rank 10 with suit 3 gives "10♦"; values outside
    /// the constants appear as plain numbers.
    /// </summary>
    public static string GetCardString(Card card)
    {
        var rankStr = CardIdentity.RankOf(card) switch
        {
            CardUtilities.RANK_ACE   => "A",
            CardUtilities.RANK_JACK  => "J",
            CardUtilities.RANK_QUEEN => "Q",
            CardUtilities.RANK_KING  => "K",
            _ => CardIdentity.RankOf(card).ToString()
        };
        var suitStr = CardIdentity.SuitOf(card) switch
        {
            CardUtilities.SUIT_CLUBS    => CardUtilities.SYMBOL_CLUBS,
            CardUtilities.SUIT_DIAMONDS => CardUtilities.SYMBOL_DIAMONDS,
            CardUtilities.SUIT_HEARTS   => CardUtilities.SYMBOL_HEARTS,
            CardUtilities.SUIT_SPADES   => CardUtilities.SYMBOL_SPADES,
            _ => CardIdentity.SuitOf(card).ToString()
        };
        return $"{rankStr}{suitStr}";
    }

    public static bool IsBlackSuit(int suit)
    {
        return suit == CardUtilities.SUIT_CLUBS || suit == CardUtilities.SUIT_SPADES;
    }

    public static bool IsRedSuit(int suit)
    {
        return suit == CardUtilities.SUIT_HEARTS || suit == CardUtilities.SUIT_DIAMONDS;
    }

    /// <summary>
    /// Compares only blackness, so a red card and a card of an unknown suit count as the same
    /// colour.
    /// </summary>
    public static bool AreColorsSame(Card card1, Card card2)
    {
        return CardUtilities.IsBlackSuit(CardIdentity.SuitOf(card1)) == CardUtilities.IsBlackSuit(CardIdentity.SuitOf(card2));
    }

    public static bool AreColorsAlternating(Card card1, Card card2)
    {
        return !CardUtilities.AreColorsSame(card1, card2);
    }

    /// <summary>
    /// Argument order matters: true only when the second card's rank is exactly one above the
    /// first's, e.g. 6 then 7.
    /// </summary>
    public static bool AreConsecutiveAscending(Card lowerCard, Card higherCard)
    {
        return CardIdentity.RankOf(lowerCard) + 1 == CardIdentity.RankOf(higherCard);
    }

    /// <summary>
    /// Mirror of the ascending check with the higher card first, e.g. 7 then 6; ace and king never
    /// match because ranks do not wrap.
    /// </summary>
    public static bool AreConsecutiveDescending(Card higherCard, Card lowerCard)
    {
        return CardIdentity.RankOf(higherCard) == CardIdentity.RankOf(lowerCard) + 1;
    }

    /// <summary>
    /// Negative, zero or positive like a comparer; e.g. king against ace gives 12.
    /// </summary>
    public static int CompareRanks(Card card1, Card card2)
    {
        return CardIdentity.RankOf(card1) - CardIdentity.RankOf(card2);
    }

    public static bool AreSameSuit(Card card1, Card card2)
    {
        return CardIdentity.SuitOf(card1) == CardIdentity.SuitOf(card2);
    }

    /// <summary>
    /// Returns a new list and leaves the input unchanged. Suits are ordered by their position in
    /// suits, by default spades, hearts, clubs, diamonds; suits not listed sort last, and ranks
    /// ascend within a suit. Because OrderBy is stable, cards with equal suit and rank keep their
    /// input order.
    /// </summary>
    public static List<Card> SortCardsBySuitAndRank(List<Card> cards, int[]? suits = null)
    {
        if (cards == null || cards.Count == 0)
            return new List<Card>();

        suits ??= [CardUtilities.SUIT_SPADES, CardUtilities.SUIT_HEARTS, CardUtilities.SUIT_CLUBS, CardUtilities.SUIT_DIAMONDS];

        var suitPriority = new Dictionary<int, int>();
        for (var i = 0; i < suits.Length; i++)
        {
            // A suit listed twice takes its later position.
            suitPriority[suits[i]] = i;
        }

        return cards.OrderBy(card => suitPriority.ContainsKey(CardIdentity.SuitOf(card)) ? suitPriority[CardIdentity.SuitOf(card)] : int.MaxValue)
                    .ThenBy(card => CardIdentity.RankOf(card))
                    .ToList();
    }

    // Linear congruential step with the constants of the C runtime rand().
    public static (int value, long newSeed) FreeCellRandNext(long currentSeed)
    {
        // The mask keeps 31 bits, so the stored seed stays non-negative and the next
        // multiplication cannot overflow a long. Example: seed 1 gives 2745024, and shifting right
        // by 16 gives value 41; value always lies between 0 and 32767.
        var next = (currentSeed * 214013L + 2531011L) & 0x7FFFFFFFL;
        var value = (int)(next >> 16);
        return (value, next);
    }

    /// <summary>
    /// Shuffles the list in place and returns the same instance. Walking i down from the last
    /// index, each step draws one value and swaps position i with position value % (i + 1), so n
    /// cards consume n - 1 draws. Lists of zero or one card come back untouched.
    /// </summary>
    public static List<Card> ShuffleCards(List<Card> cards, int seed)
    {
        if (cards.Count <= 1)
            return cards;

        var currentSeed = (long)seed;
        for (var i = cards.Count - 1; i > 0; i--)
        {
            var (rand, newSeed) = FreeCellRandNext(currentSeed);
            currentSeed = newSeed;
            var j = rand % (i + 1);
            var temp = cards[j];
            cards[j] = cards[i];
            cards[i] = temp;
        }

        return cards;
    }

    // Sorts by suit + rank (Spades, Hearts, Clubs, Diamonds), then shuffles with the given seed.
    public static List<Card> MicrosoftFreeCellShuffle(List<Card> cards, int seed)
    {
        if (cards == null || cards.Count == 0)
            return new List<Card>();

        var sorted = CardUtilities.SortCardsBySuitAndRank(cards);
        return CardUtilities.ShuffleCards(sorted, seed);
    }
}
