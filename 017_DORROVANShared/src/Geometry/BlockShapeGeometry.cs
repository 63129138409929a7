using System.Runtime.CompilerServices;
using DORROVAN.Shared.Data;

namespace DORROVAN.Shared.Geometry;

/// <summary>Print-card block geometry: anchor-local unit data <-> millimetres and SVG path <c>d</c>.</summary>
public static class BlockShapeGeometry
{
    private const float MinBoxMm = 0.01f;

    public const float MinBlockSizeMm = 2f;

    public readonly record struct BoxRefit(PolygonData Shape, float XMm, float YMm, float WidthMm, float HeightMm);

    private sealed class PresetPathEntry
    {
        public (BlockShape, bool, float, float, float, CornerStyle) Key;

        public string? PathD;
    }

    private static readonly ConditionalWeakTable<CardElementData, PresetPathEntry> s_presetPathCache = new();

    // Keyed by shape reference.
    private static readonly ConditionalWeakTable<ShapeData, string> s_pathD100Cache = new();

    /// <summary>Inverse of DenormalizeToMm without rotation.</summary>
    public static PolygonData NormalizePointsToUnit(IReadOnlyList<DORROVANVector2> pointsMm, float boxXMm, float boxYMm, float boxWMm, float boxHMm)
        => RenormalizeToUnit(CutoutPathGeometry.PolygonFromPoints(pointsMm), boxXMm, boxYMm, boxWMm, boxHMm, 0f);

    /// <summary>Anchor-local unit shape in 0..1 into millimetres, rotated about the box centre.</summary>
    public static PolygonData DenormalizeToMm(
        PolygonData unitShape, float boxXMm, float boxYMm, float boxWMm, float boxHMm, float rotationDeg)
    {
        // Both axes are clamped to MinBoxMm so that a zero or negative box never collapses the
        // shape or causes division by zero in the inverse.
        float w = Math.Max(MinBoxMm, boxWMm), h = Math.Max(MinBoxMm, boxHMm);
        double rad = rotationDeg * Math.PI / 180.0;
        float cos = (float)Math.Cos(rad), sin = (float)Math.Sin(rad);
        float pivotX = w / 2f, pivotY = h / 2f;
        return TransformClone(unitShape,
            u =>
            {
                float localX = u.x * w, localY = u.y * h;
                float rx = pivotX + (localX - pivotX) * cos - (localY - pivotY) * sin;
                float ry = pivotY + (localX - pivotX) * sin + (localY - pivotY) * cos;
                return new DORROVANVector2(boxXMm + rx, boxYMm + ry);
            },
            u =>
            {
                float localX = u.x * w, localY = u.y * h;
                // Vertices and tangents are direction vectors, so they are rotated about the
                // origin without the pivot or box offset.
                return new DORROVANVector2(localX * cos - localY * sin, localX * sin + localY * cos);
            });
    }

    /// <summary>Millimetre shape into anchor-local unit shape in 0..1, undoing the rotation
    /// about the box centre.</summary>
    public static PolygonData RenormalizeToUnit(
        PolygonData mmShape, float boxXMm, float boxYMm, float boxWMm, float boxHMm, float rotationDeg)
    {
        float w = Math.Max(MinBoxMm, boxWMm), h = Math.Max(MinBoxMm, boxHMm);
        // The angle is negated so this exactly undoes DenormalizeToMm about the same box-centre
        // pivot.
        double rad = -rotationDeg * Math.PI / 180.0;
        float cos = (float)Math.Cos(rad), sin = (float)Math.Sin(rad);
        float pivotX = w / 2f, pivotY = h / 2f;
        return TransformClone(mmShape,
            m =>
            {
                float relX = m.x - boxXMm, relY = m.y - boxYMm;
                float rx = pivotX + (relX - pivotX) * cos - (relY - pivotY) * sin;
                float ry = pivotY + (relX - pivotX) * sin + (relY - pivotY) * cos;
                // Dividing by the clamped w and h mirrors the multiplication in DenormalizeToMm.
                return new DORROVANVector2(rx / w, ry / h);
            },
            m =>
            {
                float vx = m.x * cos - m.y * sin, vy = m.x * sin + m.y * cos;
                return new DORROVANVector2(vx / w, vy / h);
            });
    }

    /// <summary>
    /// Re-fit for a custom shape whose vertices no longer fill the element's unit box:
    /// re-normalizes the geometry and sets the bounds so the re-fitted geometry keeps its
    /// world position. Returns false when the shape already fills the unit box.
    /// Pure; never mutates the element.
    /// </summary>
    public static bool TryRefitToBounds(
        PolygonData unitShape, float boxXMm, float boxYMm, float boxWMm, float boxHMm, float rotationDeg,
        out BoxRefit refit)
    {
        refit = default;
        var (minX, minY, maxX, maxY) = CutoutPathGeometry.EffectiveBounds(unitShape);
        // With 0.001 tolerance, bounds of (0.0005, 0, 1, 0.9995) count as already filling the box,
        // so no refit is made.
        if (Math.Abs(minX) <= 0.001f && Math.Abs(minY) <= 0.001f
            && Math.Abs(maxX - 1f) <= 0.001f && Math.Abs(maxY - 1f) <= 0.001f)
            return false;
        float w0 = Math.Max(MinBoxMm, boxWMm), h0 = Math.Max(MinBoxMm, boxHMm);
        float minXmm = minX * w0, maxXmm = maxX * w0;
        float minYmm = minY * h0, maxYmm = maxY * h0;
        // Sizes are clamped to MinBlockSizeMm, so a degenerate outline (e.g. all points on one
        // line) still gets a 2 mm box; vertices are then divided by that clamped size.
        float w1 = Math.Max(BlockShapeGeometry.MinBlockSizeMm, maxXmm - minXmm);
        float h1 = Math.Max(BlockShapeGeometry.MinBlockSizeMm, maxYmm - minYmm);
        // Re-pivot: pivot = rotation(active extent center) keeps the new extent's world center
        // (and, for axis-aligned elements, both world corners) exactly where they were.
        double rad = rotationDeg * Math.PI / 180.0;
        float cos = (float)Math.Cos(rad), sin = (float)Math.Sin(rad);
        // Offset of the used extent's centre from the old box centre, in unrotated millimetres; on
        // a 10x10 box with bounds 0.2..0.6 on both axes, dx = dy = 4 - 5 = -1.
        float dx = (minXmm + maxXmm) / 2f - w0 / 2f, dy = (minYmm + maxYmm) / 2f - h0 / 2f;
        // Rotating the offset about the old centre gives the new world centre; the new box is then
        // placed so its own centre lands there.
        float cx = boxXMm + w0 / 2f + (dx * cos - dy * sin);
        float cy = boxYMm + h0 / 2f + (dx * sin + dy * cos);
        var shape = TransformClone(unitShape,
            u =>
            {
                float px = u.x * w0, py = u.y * h0;
                // Vertices are mapped as vectors, while this maps the position, shifting it so the
                // extent's centre lands on the new box centre.
                return new DORROVANVector2((px - (minXmm + maxXmm) / 2f + w1 / 2f) / w1, (py - (minYmm + maxYmm) / 2f + h1 / 2f) / h1);
            },
            u => new DORROVANVector2(u.x * w0 / w1, u.y * h0 / h1));
        refit = new BoxRefit(shape, cx - w1 / 2f, cy - h1 / 2f, w1, h1);
        return true;
    }

    /// <summary>Normalized outline path (0..100) of a Custom element; null for presets
    /// (see <see cref="ElementPathD100"/>).</summary>
    public static string? CustomPathD100(CardElementData element)
    {
        if (element.BlockShape != BlockShape.Custom || element.CustomShape == null)
            return null;
        string d = PathD100(element.CustomShape);
        return d.Length > 0 ? d : null;
    }

    /// <summary>Custom element whose outline is an open polyline.</summary>
    public static bool IsOpenCustomSilhouette(CardElementData element)
        => element.BlockShape == BlockShape.Custom
           && element.CustomShape is PolygonData { Closed: false };

    /// <summary>True for a rectangle with <c>CornerStyle = Square</c> and a positive corner
    /// radius.</summary>
    public static bool HasChamferedCorners(CardElementData element)
        => element.BlockShape == BlockShape.Rectangle
           && element.CornerStyle == CornerStyle.Square
           && element.CornerRadiusMm > 0f;

    /// <summary>The element's silhouette as a normalized SVG path: the preset path of a
    /// chamfered rectangle (<see cref="HasChamferedCorners"/>), otherwise the custom outline
    /// (null for other presets).</summary>
    public static string? SilhouettePathD100(CardElementData element)
        => HasChamferedCorners(element) ? ElementPathD100(element) : CustomPathD100(element);

    /// <summary>Normalized SVG path <c>d</c> in 0..100 of a preset or custom element; preset
    /// paths are cached per element.</summary>
    public static string? ElementPathD100(CardElementData element)
    {
        if (element.BlockShape == BlockShape.Custom)
            return CustomPathD100(element);
        // Entries live only as long as the element does, since the table holds its keys weakly.
        var entry = s_presetPathCache.GetOrCreateValue(element);
        var key = (element.BlockShape, element.ShapeRegular, element.Width.Value, element.Height.Value, element.CornerRadiusMm, element.CornerStyle);
        // The cache entry is rebuilt only when shape, regularity, size, corner radius or corner
        // style differ from the stored tuple; a fresh entry's default tuple forces the first
        // build.
        if (entry.Key != key)
        {
            var unit = PresetShapeGeometry.ToUnitPolygon(element);
            string built = unit != null ? BuildPathD100(unit) : "";
            entry.Key = key;
            // An empty build is stored as null, so presets without a path return null on every
            // call until the key changes.
            entry.PathD = built.Length > 0 ? built : null;
        }
        return entry.PathD;
    }

    /// <summary>Normalized SVG path <c>d</c> in 0..100, cached per shape.</summary>
    public static string PathD100(ShapeData unitShape)
        => s_pathD100Cache.GetValue(unitShape, BuildPathD100);

    /// <summary>Same <c>d</c> as <see cref="PathD100"/>, rebuilt per call without caching.</summary>
    public static string PathD100Transient(ShapeData unitShape)
        => BuildPathD100(unitShape);

    private static string BuildPathD100(ShapeData unitShape)
    {
        switch (unitShape)
        {
            case PolygonData poly:
                // Graphics plane is 100x100
                return CutoutPathGeometry.ShapeSubpathD(
                    TransformClone(poly, Scale100, Scale100));
            case CircleData c:
            {
                // Graphics plane is 100x100
                var c100 = (CircleData)c.Clone();
                c100.Position = Scale100(c.Position);
                c100.Radius *= 100f;
                return CutoutPathGeometry.ShapeSubpathD(c100);
            }
            case RectangleData r:
            {
                // Graphics plane is 100x100
                var r100 = (RectangleData)r.Clone();
                r100.Position = Scale100(r.Position);
                r100.Width = r.Width * 100f;
                r100.Height = r.Height * 100f;
                return CutoutPathGeometry.ShapeSubpathD(r100);
            }
            default:
                // Any other shape type yields an empty path, which callers treat as no path.
                return "";
        }
    }

    private static DORROVANVector2 Scale100(DORROVANVector2 v) => new(v.x * 100f, v.y * 100f);

    /// <summary>Clones a polygon with its position mapped through the point transform and every
    /// vertex and tangent mapped through the vector transform.</summary>
    private static PolygonData TransformClone(PolygonData shape, Func<DORROVANVector2, DORROVANVector2> point, Func<DORROVANVector2, DORROVANVector2> vector)
    {
        var c = (PolygonData)shape.Clone();
        c.Position = point(shape.Position);
        // Vertices are read from the source shape, so the transform always sees the untransformed
        // values even if Clone shares lists.
        for (int i = 0; i < c.Vertices.Count; i++)
            c.Vertices[i] = vector(shape.Vertices[i]);
        // Tangents are mapped only when both the source and the clone carry them; counts follow
        // the clone.
        if (shape.Tangents is not null && c.Tangents is not null)
            for (int i = 0; i < c.Tangents.Count; i++)
                c.Tangents[i] = vector(shape.Tangents[i]);
        if (shape.TangentsIn is not null && c.TangentsIn is not null)
            for (int i = 0; i < c.TangentsIn.Count; i++)
                c.TangentsIn[i] = vector(shape.TangentsIn[i]);
        return c;
    }
}
