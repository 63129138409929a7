namespace DORROVAN.Shared.Data;

/// <summary>
/// Where a stroke sits relative to the shape's outline.
/// </summary>
public enum StrokePosition
{
    Inner,
    Center,
    Outer,
}
