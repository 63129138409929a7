namespace DORROVAN.Shared.Data;

/// <summary>
/// Rows of three: value / 3 gives the row and value % 3 the column.
/// </summary>
public enum TextAlignment
{
    UpperLeft,
    UpperCenter,
    UpperRight,
    MiddleLeft,
    MiddleCenter,
    MiddleRight,
    LowerLeft,
    LowerCenter,
    LowerRight,
}
