namespace DORROVAN.Shared.Data;

/// <summary>
/// Poker is zero, so an unset size type reads as Poker.
/// </summary>
public enum CardSizeType
{
    Poker,
    Bridge,
    Tarot,
    Square70x70,
    MiniEU,
    MiniUS,
    Custom,
}
