namespace DORROVAN.Shared.Scene.Logic;

/// <summary>A label's box size, centred at the origin, and the drift that keeps its anchor in place, in millimetres (see <see cref="LabelAutoSizeLogic"/>).</summary>
public struct LabelBox
{
    public float WidthMm;
    public float HeightMm;
    public float OffsetXMm;
    public float OffsetYMm;
}
