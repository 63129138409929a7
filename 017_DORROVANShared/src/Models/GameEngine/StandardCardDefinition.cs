namespace DORROVAN.Shared.Models.GameEngine;

/// <summary>
/// Definition of a standard playing card with all attributes needed for recovery.
/// </summary>
public class StandardCardDefinition
{
    /// <summary>
    /// Suit is a number kept next to SuitName; card GUIDs are built from SuitName, not Suit.
    /// </summary>
    public int Suit { get; set; }
    public int Rank { get; set; }
    public string CardName { get; set; } = "";
    public string DisplayName { get; set; } = "";
    public string SuitName { get; set; } = "";

    public StandardCardDefinition() { }

    /// <summary>
    /// The parameter order differs from the property order: names first, then suit and rank.
    /// </summary>
    public StandardCardDefinition(string cardName, string displayName, string suitName, int suit, int rank)
    {
        CardName = cardName;
        DisplayName = displayName;
        SuitName = suitName;
        Suit = suit;
        Rank = rank;
    }
}
