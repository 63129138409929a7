namespace DORROVAN.Shared.Data;

/// <summary>
/// Line style of a stroke: unbroken or dashed.
/// </summary>
public enum StrokeType
{
    Solid,
    Dashed,
}
