/*
 * Holds the placement rules for a component: rank direction, colour and suit matching, empty
 * placement, card limits and starting rank. The constructor rejects two contradictory pairs of
 * flags. Each of the three Validate methods tests one pair of cards against one rule group and
 * returns true when that rule is switched off, so a caller combines them to judge a move.
 */
using System;
using lanrovel.plugins.models;

namespace DORROVAN.Core.Component;

internal class ComponentProperties
{
    public bool RequiresDescendingRank { get; set; }
    public bool RequiresAscendingRank { get; set; }
    public bool RequiresRankOrder { get; set; }
    public bool NeverFaceUp { get; set; }

    public bool RequiresAlternatingColors { get; set; }
    public bool RequiresSameSuit { get; set; }

    public bool AllowsEmptyPlacement { get; set; }
    public bool RequiresEmptyPlacement { get; set; }
    public bool AllowsMultipleCards { get; set; }
    public int MaxCards { get; set; }

    public int RequiredStartingRank { get; set; }

    /// <summary>
    /// The parameters are not in property order: requiresRankOrder and neverFaceUp come last, after
    /// maxCards and requiredStartingRank. The defaults allow empty placement, set no card limit and
    /// require an ace to start.
    /// </summary>
    public ComponentProperties(
        bool requiresDescendingRank = false, 
        bool requiresAscendingRank = false, 
        bool requiresAlternatingColors = false,
        bool requiresSameSuit = false,
        bool allowsEmptyPlacement = true,
        bool requiresEmptyPlacement = false,
        bool allowsMultipleCards = false, 
        int maxCards = int.MaxValue,
        int requiredStartingRank = CardUtilities.RANK_ACE,
        bool requiresRankOrder = false,
        bool neverFaceUp = false)
    {
        if ( requiresDescendingRank && requiresAscendingRank )
            throw new ArgumentException("Cannot require both descending and ascending rank order");
        
        if ( requiresAlternatingColors && requiresSameSuit )
            throw new ArgumentException("Cannot require both same suit and alternating color order (generally speaking...)");

        RequiresDescendingRank = requiresDescendingRank;
        RequiresAscendingRank = requiresAscendingRank;
        RequiresAlternatingColors = requiresAlternatingColors;
        RequiresSameSuit = requiresSameSuit;
        AllowsEmptyPlacement = allowsEmptyPlacement;
        RequiresEmptyPlacement = requiresEmptyPlacement;
        AllowsMultipleCards = allowsMultipleCards;
        MaxCards = maxCards;
        RequiredStartingRank = requiredStartingRank;
        RequiresRankOrder = requiresRankOrder;
        NeverFaceUp = neverFaceUp;
    }

    /// <summary>
    /// Only the first switched-on rule applies: descending wins over ascending, which wins over
    /// RequiresRankOrder. Descending needs the top card's rank one above the bottom's, e.g. 8 over
    /// 7, and ascending needs the reverse, e.g. 7 over 8.
    /// </summary>
    public bool ValidateRankSequence(Card topCard, Card bottomCard)
    {
        if (RequiresDescendingRank)
            return CardIdentity.RankOf(topCard) == CardIdentity.RankOf(bottomCard) + 1;

        if (RequiresAscendingRank)
            return CardIdentity.RankOf(topCard) + 1 == CardIdentity.RankOf(bottomCard);

        // Either direction passes as long as the ranks differ by exactly one: 7 with 8 or 8 with 7
        // pass, while 7 with 7 or 7 with 9 fail.
        if (RequiresRankOrder)
        {
            if (CardIdentity.RankOf(topCard) == CardIdentity.RankOf(bottomCard))
                return false;
            
            if (CardIdentity.RankOf(topCard) > CardIdentity.RankOf(bottomCard))
                return CardIdentity.RankOf(topCard) == CardIdentity.RankOf(bottomCard) + 1;

            return CardIdentity.RankOf(topCard) + 1 == CardIdentity.RankOf(bottomCard);
        }

        return true;
    }

    public bool ValidateColorAlternation(Card topCard, Card bottomCard, Func<int, bool>? isBlackSuitFunc = null)
    {
        if (!RequiresAlternatingColors)
            return true;

        // A caller may pass its own black test. With the default, any suit other than clubs or
        // spades counts as not black, so an unknown suit alternates with a black card.
        isBlackSuitFunc ??= CardUtilities.IsBlackSuit;
        
        var topCardIsBlack = isBlackSuitFunc(CardIdentity.SuitOf(topCard));
        var bottomCardIsBlack = isBlackSuitFunc(CardIdentity.SuitOf(bottomCard));
        
        return topCardIsBlack != bottomCardIsBlack;
    }

    public bool ValidateSuitMatching(Card topCard, Card bottomCard)
    {
        if (!RequiresSameSuit)
            return true;
            
        return CardIdentity.SuitOf(topCard) == CardIdentity.SuitOf(bottomCard);
    }
}
