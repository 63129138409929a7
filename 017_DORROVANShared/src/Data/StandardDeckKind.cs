namespace DORROVAN.Shared.Data;

/// <summary>
/// Standard deck kinds; Deck52 is the only value defined.
/// </summary>
public enum StandardDeckKind
{
    Deck52,
}
