namespace DORROVAN.Shared.Data;

/// <summary>
/// Defines the nine possible anchor points on a card for sizing and positioning.
/// This is used for both block size anchoring and card sizing anchor point preferences.
/// </summary>
public enum CardAnchorPoint
{
    /// <summary>
    /// Listed row by row: index = row*3 + column, so MiddleRight is 5.
    /// </summary>
    TopLeft,
    TopCenter,
    TopRight,
    MiddleLeft,
    MiddleCenter,
    MiddleRight,
    BottomLeft,
    BottomCenter,
    BottomRight
}
