using DORROVAN.Shared.Data;
using DORROVAN.Shared.Geometry;

namespace DORROVAN.Shared.SFX;

/// <summary>
/// Shape / corner-treatment inputs of a block's native SFX tile. The draw rect
/// (<c>WidthMm</c>/<c>HeightMm</c>) alone is not enough: reshaping a block or
/// switching its corner style changes the tile's pixels at the same rect.
/// Excludes per-pass filter knobs such as DPI.
/// </summary>
public readonly record struct SfxGeometrySignature(
    float WidthMm,
    float HeightMm,
    BlockShape Shape,
    bool Regular,
    float CornerSizeMm,
    CornerStyle CornerStyle,
    string SilhouettePathD)
{
    /// <summary>
    /// The silhouette path is included so a shape edit at an unchanged rect still yields a
    /// different signature.
    /// </summary>
    public static SfxGeometrySignature From(CardElementData element) => new(
        element.Width.Value,
        element.Height.Value,
        element.BlockShape,
        element.ShapeRegular,
        element.CornerRadiusMm,
        element.CornerStyle,
        BlockShapeGeometry.SilhouettePathD100(element));
}
