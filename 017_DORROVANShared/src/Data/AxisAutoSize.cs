namespace DORROVAN.Shared.Data;

/// <summary>A label axis's auto-size: Grow and Shrink are flags, and Fit is both (the size becomes the text's fit).</summary>
[Flags]
public enum AxisAutoSize
{
    Off = 0,
    Grow = 1,
    Shrink = 2,
    Fit = Grow | Shrink,
}
