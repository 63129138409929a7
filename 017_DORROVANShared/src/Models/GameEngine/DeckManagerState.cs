using System;
using System.Collections.Generic;

namespace DORROVAN.Shared.Models.GameEngine;

/// <summary>
/// Manages a single deck's complete card inventory.
/// Maintains ownership tracking and active/inactive card lists.
/// </summary>
public class DeckManagerState
{
    /// <summary>Deck identifier (GUID string)</summary>
    public string DeckGuid { get; private set; }

    /// <summary>Human-readable deck name from the view deck JSON</summary>
    public string DeckName { get; set; } = "";

    /// <summary>Deck kind from the view deck JSON (View, Deal, Collect, Target, ...)</summary>
    public string DeckKind { get; set; } = "";

    /// <summary>CardGUID values owned by this deck.</summary>
    private readonly List<string> _ownedCardGuids = new();
    public IReadOnlyList<string> OwnedCardGuids => _ownedCardGuids;

    /// <summary>Cards currently in the deck, eligible for operations.</summary>
    private readonly List<CardData> _activeCards = new();
    public IReadOnlyList<CardData> ActiveCards => _activeCards;

    /// <summary>Cards explicitly removed from active pool but still owned by this deck.</summary>
    private readonly List<CardData> _inactiveCards = new();
    public IReadOnlyList<CardData> InactiveCards => _inactiveCards;

    /// <summary>Number of custom (non-standard) cards loaded for this deck</summary>
    public int CustomCardCount { get; set; }

    /// <summary>Sequence index for deterministic visit counters</summary>
    public int SequenceIndex { get; set; }

    public DeckManagerState(string deckGuid, string deckName = "")
    {
        // A null deck GUID is rejected because it is built into every card GUID and used for
        // ownership.
        DeckGuid = deckGuid ?? throw new ArgumentNullException(nameof(deckGuid));
        DeckName = deckName;
    }

    /// <summary>
    /// Initialize this deck's inventory from the given standard card definitions.
    /// Clears any previous ownership and places all cards in the inactive list.
    /// </summary>
    /// <param name="cardDefs">Ordered list of standard card definitions</param>
    public void InitializeStandardDeck(IReadOnlyList<StandardCardDefinition> cardDefs)
    {
        // Re-initialising discards all previous cards, including active ones, so ownership matches
        // exactly the given definitions.
        _ownedCardGuids.Clear();
        _activeCards.Clear();
        _inactiveCards.Clear();

        for (int i = 0; i < cardDefs.Count; i++)
        {
            var def = cardDefs[i];
            // The index is part of the GUID, so two identical definitions still get distinct
            // GUIDs; reordering cardDefs changes every GUID after the first moved card.
            string cardGuid = GenerateDeterministicCardGuid(def.CardName, def.Rank, def.SuitName, i);

            var card = new CardData(cardGuid, DeckGuid, def.SuitName, def.DisplayName);
            _ownedCardGuids.Add(cardGuid);
            _inactiveCards.Add(card); // Start with cards inactive until first view load
        }
    }

    /// <summary>
    /// Move all inactive cards into active, in their current order.
    /// </summary>
    public void ActivateAll()
    {
        // Appends after any cards already active and keeps their order; cards never appear in both
        // lists.
        _activeCards.AddRange(_inactiveCards);
        _inactiveCards.Clear();
    }

    /// <summary>Deactivate a card: move from active list to inactive list.</summary>
    public bool DeactivateCard(string cardGuid)
    {
        // Only the first card with this GUID is moved; returns false when it is not active.
        var card = _activeCards.Find(c => c.CardGuid == cardGuid);
        if (card == null) return false;
        _activeCards.Remove(card);
        _inactiveCards.Add(card);
        return true;
    }

    /// <summary>Activate a card: move from inactive list to active list.</summary>
    public bool ActivateCard(string cardGuid)
    {
        var card = _inactiveCards.Find(c => c.CardGuid == cardGuid);
        if (card == null) return false;
        _inactiveCards.Remove(card);
        _activeCards.Add(card);
        return true;
    }

    /// <summary>Check if this deck owns the given CardGUID</summary>
    public bool OwnsCard(string cardGuid) => _ownedCardGuids.Contains(cardGuid);

    /// <summary>Find a card by GUID in active list first, then inactive.</summary>
    public CardData? FindCard(string cardGuid)
    {
        // If the same GUID were in both lists, the active copy would be returned.
        return _activeCards.Find(c => c.CardGuid == cardGuid)
            ?? _inactiveCards.Find(c => c.CardGuid == cardGuid);
    }

    /// <summary>
    /// Generate a deterministic CardGuid from the card name (or rank and suit), its index and the DeckGuid.
    /// </summary>
    public string GenerateDeterministicCardGuid(string cardName, int rank, string suitName, int index)
    {
        // A non-empty CardName takes precedence, so rank and suit are then ignored. Example: rank
        // 3, suit "Clubs", index 2 gives "3-Clubs-2-" followed by the deck GUID.
        if (!string.IsNullOrEmpty(cardName))
            return $"{cardName}-{index}-{DeckGuid}";
        return $"{rank}-{suitName}-{index}-{DeckGuid}";
    }
}
