/*
 * Named integer suit codes 0–3, matching CardAttributeResolver's codes, with glyph, letter and
 * name lookups. Unknown codes map to "?" or "Unknown".
 */
namespace lanrovel.plugins.models;

/// <summary>
/// Suit codes for playing-cards games. Readable names + glyphs so plugin
/// code can say CardSuit.ToSymbol(card.SuitOf()) instead of [0 -> "♠", 1 -> "♥"].
/// </summary>
public static class CardSuit
{
    public const int Spades = 0;
    public const int Hearts = 1;
    public const int Clubs = 2;
    public const int Diamonds = 3;
    /// <summary>
    /// Joker has no glyph or letter, so ToSymbol and ToLetter return "?" for it; only ToName knows
    /// it.
    /// </summary>
    public const int Joker = 4;

    public const string SymbolSpades = "♠";
    public const string SymbolHearts = "♥";
    public const string SymbolClubs = "♣";
    public const string SymbolDiamonds = "♦";

    public static string ToSymbol(int suit) => suit switch
    {
        Clubs => SymbolClubs,
        Diamonds => SymbolDiamonds,
        Hearts => SymbolHearts,
        Spades => SymbolSpades,
        _ => "?",
    };

    public static string ToLetter(int suit) => suit switch
    {
        Clubs => "C",
        Diamonds => "D",
        Hearts => "H",
        Spades => "S",
        _ => "?",
    };

    public static string ToName(int suit) => suit switch
    {
        Clubs => "Clubs",
        Diamonds => "Diamonds",
        Hearts => "Hearts",
        Spades => "Spades",
        Joker => "Joker",
        _ => "Unknown",
    };

    /// <summary>
    /// Both checks are false for Joker and for any out-of-range code.
    /// </summary>
    public static bool IsBlack(int suit) => suit is Clubs or Spades;
    public static bool IsRed(int suit) => suit is Hearts or Diamonds;
}
