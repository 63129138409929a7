using System;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace DORROVAN.Shared.Models.GameEngine;

/// <summary>
/// Individual card data within a deck.
/// Each card (standard or custom) has a deterministic CardGuid computed on both client and server.
/// </summary>
public class CardData
{
    /// <summary>Deterministic GUID: deterministicGuid(CardName, Rank, SuitName, Index, DeckGuid)</summary>
    public string CardGuid { get; set; } = "";

    /// <summary>The deck this card belongs to (GUID string)</summary>
    public string OriginDeckGuid { get; set; } = "";

    /// <summary>"Hearts", "Diamonds", "Clubs", "Spades", or custom</summary>
    public string SuitName { get; set; } = "";

    /// <summary>"N of Suit" for standard, custom name for custom cards</summary>
    public string DisplayName { get; set; } = "";

    /// <summary>Shared JSON attribute bag. Interpreted by specific scripts, not by the engine.</summary>
    public string OtherAttributes { get; set; } = "{}";

    public CardData() { }

    public CardData(string cardGuid, string originDeckGuid, string suitName, string displayName)
    {
        CardGuid = cardGuid;
        OriginDeckGuid = originDeckGuid;
        SuitName = suitName;
        DisplayName = displayName;
    }

    /// <summary>
    /// Shows at most the first eight characters of each GUID; shorter or empty GUIDs are printed
    /// whole without throwing.
    /// </summary>
    public override string ToString() =>
        $"[Card {DisplayName} guid={CardGuid[..Math.Min(8, CardGuid.Length)]}… deck={OriginDeckGuid[..Math.Min(8, OriginDeckGuid.Length)]}…]";
}
