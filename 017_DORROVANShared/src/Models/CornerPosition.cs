namespace DORROVAN.Shared.Models;

/// <summary>One corner of a card, for its own corner radius.</summary>
public enum CornerPosition
{
    TopLeft,
    TopRight,
    BottomLeft,
    BottomRight,
}
