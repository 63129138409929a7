namespace DORROVAN.Shared.Data;

/// <summary>
/// Kind of DORROVAN asset carried by a .bglimage envelope.
/// The enum value is stored in the envelope header; values are
/// persisted, so new kinds must be appended and existing values never change.
/// </summary>
public enum EnvelopeType
{
    /// <summary>
    /// Values are stored in envelope headers, so the next kind should be 16 and no existing number
    /// may change.
    /// </summary>
    Image = 0,
    Symbol = 1,
    CardTemplate = 2,
    CardSize = 3,
    DeckComposer = 4,
    DeckRelease = 5,
    GameProject = 6,
    Playfield = 7,
    Widget = 8,
    Dice = 9,
    Token = 10,
    Playmat = 11,
    Board = 12,
    Rules = 13,
    Ai = 14,
    Html = 15
}
