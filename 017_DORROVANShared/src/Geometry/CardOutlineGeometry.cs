/*
 * Generates card outline shapes from a semantic kind and its dimensions, and converts a card
 * size's outline into a print trim line. CardOutlineGeometry.Create lays out vertices in an
 * upright frame and maps them through a quarter-turn when the shape is rotated. Straight-edged
 * results then pass through RoundCorners, which uses Corner and MaxCornerRadius to replace corners
 * with cubic arcs. KindFor rebuilds a shape from the stored parameters and compares SVG subpaths
 * to decide whether the stored outline still matches its preset. CardPrintOutline.Create scales
 * the outline, mirrors it for back sections, and yields edges, an SVG path and trim points. When
 * there is no usable polygon, it falls back to a rounded rectangle.
 */
using DORROVAN.Shared.Data;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace DORROVAN.Shared.Geometry;

/// <summary>
/// Semantic card outlines and their shared authored-shape generators. Editing and preview both
/// consume the same generated ShapeData path commands.
/// </summary>
public static class CardOutlineGeometry
{
    /// <summary>
    /// Create clamps any requested side count into this range, so for example 2 becomes 3 and 30
    /// becomes 24.
    /// </summary>
    public const int MinPolygonSides = 3;
    public const int MaxPolygonSides = 24;
    public const int DefaultPolygonSides = 5;

    /// <summary>Localized label for the editor dropdown.</summary>
    public static string Label(CardShapeKind kind) => Localization.Localizer.Get(kind switch
    {
        CardShapeKind.Hexagon => "shape_hexagon",
        CardShapeKind.ElongatedHexagon => "card_shape_elongated_hexagon",
        CardShapeKind.Octagon => "shape_octagon",
        CardShapeKind.Circle => "shape_circle",
        CardShapeKind.Oval => "card_shape_oval",
        CardShapeKind.Triangle => "shape_triangle",
        CardShapeKind.Diamond => "shape_diamond",
        CardShapeKind.Polygon => "cutouts_shape_polygon",
        CardShapeKind.Custom => "shape_custom",
        _ => "shape_rectangle"
    });

    /// <summary>Shapes with per-corner radii. Circles are single shapes.</summary>
    public static bool SupportsCorners(CardShapeKind kind) => kind switch
    {
        CardShapeKind.Hexagon or CardShapeKind.ElongatedHexagon or CardShapeKind.Octagon or
        CardShapeKind.Triangle or CardShapeKind.Diamond or CardShapeKind.Polygon => true,
        _ => false,
    };

    /// <summary>
    /// Throws for any kind whose Create result is not a PolygonData: Rectangle, Custom and other
    /// unhandled kinds give null, and Circle gives CircleData.
    /// </summary>
    public static PolygonData CreatePolygon(CardShapeKind kind, float width, float height,
        float extension = 0f, bool rotated = false, float cornerRadius = 0f,
        IReadOnlyList<float>? cornerRadii = null, int polygonSides = DefaultPolygonSides) =>
        Create(kind, width, height, extension, rotated, cornerRadius, cornerRadii,
            polygonSides) as PolygonData ?? throw new InvalidOperationException(
            $"Card shape '{kind}' does not produce a polygon outline.");

    public static ShapeData? Create(CardShapeKind kind, float width, float height,
        float extension = 0f, bool rotated = false, float cornerRadius = 0f,
        IReadOnlyList<float>? cornerRadii = null, int polygonSides = DefaultPolygonSides)
    {
        // Rectangle has no generated outline shape.
        if (kind == CardShapeKind.Rectangle) return null;
        // Circle ignores rotation, extension and corner radii and is centred with the smaller side
        // as its diameter; 63 by 88 gives centre (31.5, 44) and radius 31.5.
        if (kind == CardShapeKind.Circle)
            return new CircleData
            {
                Id = "__outline__",
                Position = new DORROVANVector2(width * 0.5f, height * 0.5f),
                Radius = MathF.Min(width, height) * 0.5f
            };

        // Shapes are laid out as if upright in a frame with width and height swapped when rotated,
        // then each point is turned a quarter-turn by Point.
        var preparedWidth = rotated ? height : width;
        var preparedHeight = rotated ? width : height;
        var points = new List<DORROVANVector2>();
        void Point(float x, float y)
        {
            // Maps (x, y) to (preparedHeight - y, x); since preparedHeight equals the original
            // width, points stay inside the original box. For width 88 and height 63 rotated, the
            // prepared frame is 63 by 88, (0,0) maps to (88,0) and (63,88) maps to (0,63).
            if (rotated) points.Add(new DORROVANVector2(preparedHeight - y, x));
            else points.Add(new DORROVANVector2(x, y));
        }
        // Applies only the linear part of Point's quarter-turn, with no offset, so Bézier tangent
        // vectors turn the same way as the vertices.
        static DORROVANVector2 Vector(bool isRotated, float x, float y)
            => isRotated ? new DORROVANVector2(-y, x) : new DORROVANVector2(x, y);

        switch (kind)
        {
            case CardShapeKind.Polygon:
                var sides = Math.Clamp(polygonSides, MinPolygonSides, MaxPolygonSides);
                var logical = new DORROVANVector2[sides];
                var minX = 1f; var maxX = -1f; var minY = 1f; var maxY = -1f;
                for (var i = 0; i < sides; i++)
                {
                    // Unit-circle vertices start at the top (angle 0 gives (0,-1)) and step
                    // clockwise on screen, since y grows downward.
                    var angle = MathF.PI * 2f * i / sides;
                    var point = logical[i] = new DORROVANVector2(MathF.Sin(angle), -MathF.Cos(angle));
                    minX = Math.Min(minX, point.x); maxX = Math.Max(maxX, point.x);
                    minY = Math.Min(minY, point.y); maxY = Math.Max(maxY, point.y);
                }
                // Stretches the unit polygon's bounding box to the full prepared width and height,
                // so each odd polygon reaches all four sides. For a triangle, x spans about ±0.866
                // and y spans -1 to 0.5 before scaling.
                foreach (var point in logical)
                    Point((point.x - minX) * preparedWidth / (maxX - minX),
                          (point.y - minY) * preparedHeight / (maxY - minY));
                break;
            case CardShapeKind.Hexagon:
            case CardShapeKind.ElongatedHexagon:
                // Hexagon insets its slanted corners by a quarter of the width. Elongated hexagon
                // first subtracts the extension, never going below zero; width 88 with extension
                // 40 gives an inset of 12 instead of 22.
                var inset = kind == CardShapeKind.Hexagon
                    ? preparedWidth * 0.25f
                    : Math.Max(0f, preparedWidth - extension) * 0.25f;
                // Vertices run clockwise from the top-left, ending at the left midpoint.
                Point(inset, 0f); Point(preparedWidth - inset, 0f);
                Point(preparedWidth, preparedHeight * 0.5f);
                Point(preparedWidth - inset, preparedHeight);
                Point(inset, preparedHeight); Point(0f, preparedHeight * 0.5f);
                break;
            case CardShapeKind.Octagon:
                // With this cut, a square box yields a regular octagon. The straight edge s -
                // 2·cut equals the diagonal cut·√2 when s = cut·(2 + √2); for s = 63, cut is about
                // 18.45.
                var cut = Math.Min(preparedWidth, preparedHeight)
                    / (2f + MathF.Sqrt(2f));
                Point(cut, 0f); Point(preparedWidth - cut, 0f);
                Point(preparedWidth, cut); Point(preparedWidth, preparedHeight - cut);
                Point(preparedWidth - cut, preparedHeight); Point(cut, preparedHeight);
                Point(0f, preparedHeight - cut); Point(0f, cut);
                break;
            case CardShapeKind.Triangle:
                Point(preparedWidth * 0.5f, 0f); Point(preparedWidth, preparedHeight);
                Point(0f, preparedHeight);
                break;
            case CardShapeKind.Diamond:
                Point(preparedWidth * 0.5f, 0f); Point(preparedWidth, preparedHeight * 0.5f);
                Point(preparedWidth * 0.5f, preparedHeight);
                Point(0f, preparedHeight * 0.5f);
                break;
            case CardShapeKind.Oval:
                // Four-point cubic Bézier approximation of an ellipse.
                const float k = 0.5522848f;
                // The four vertices are the right, bottom, left and top midpoints. Each tangent is
                // that vertex's outgoing handle toward the next one, mirrored for the incoming
                // side by Symmetric mode. Returning here skips RoundCorners, so corner radii have
                // no effect on ovals.
                Point(preparedWidth, preparedHeight * 0.5f);
                Point(preparedWidth * 0.5f, preparedHeight);
                Point(0f, preparedHeight * 0.5f);
                Point(preparedWidth * 0.5f, 0f);
                return new PolygonData
                {
                    Id = "__outline__",
                    Vertices = points,
                    Smooth = true,
                    Tangents =
                    [
                        Vector(rotated, 0f, preparedHeight * k * 0.5f),
                        Vector(rotated, -preparedWidth * k * 0.5f, 0f),
                        Vector(rotated, 0f, -preparedHeight * k * 0.5f),
                        Vector(rotated, preparedWidth * k * 0.5f, 0f),
                    ],
                    TangentModes = [(int)PolygonTangentMode.Symmetric, (int)PolygonTangentMode.Symmetric,
                        (int)PolygonTangentMode.Symmetric, (int)PolygonTangentMode.Symmetric]
                };
            default:
                return null;
        }
        // Straight-edged shapes go through RoundCorners, which returns this polygon unchanged if
        // every radius is effectively zero.
        var polygon = new PolygonData { Id = "__outline__", Vertices = points };
        return RoundCorners(polygon, cornerRadius, cornerRadii);
    }

    /// <summary>
    /// Each corner's limit is half its shorter adjacent edge times tan(angle/2). Because
    /// RoundCorners insets by radius/tan, neighbouring arcs can then use at most half of any shared
    /// edge. A 90° corner with a 10-long shorter edge allows 5.
    /// </summary>
    public static float MaxCornerRadius(PolygonData polygon)
    {
        var maximum = float.MaxValue;
        for (var i = 0; i < polygon.Vertices.Count; i++)
        {
            var (_, _, lengthIn, lengthOut, tan) = Corner(polygon.Vertices, i);
            maximum = Math.Min(maximum, Math.Min(lengthIn, lengthOut) * 0.5f * tan);
        }
        return float.IsFinite(maximum) ? Math.Max(0f, maximum) : 0f;
    }

    private static (DORROVANVector2 directionIn, DORROVANVector2 directionOut,
        float lengthIn, float lengthOut, float tangent) Corner(
        List<DORROVANVector2> points, int i)
    {
        // Neighbours wrap around the list; adding Count before subtracting keeps the index
        // non-negative for vertex 0.
        var p = points[i];
        var pin = points[(i + points.Count - 1) % points.Count];
        var pout = points[(i + 1) % points.Count];
        var ix = pin.x - p.x; var iy = pin.y - p.y;
        var ox = pout.x - p.x; var oy = pout.y - p.y;
        var li = MathF.Sqrt(ix * ix + iy * iy);
        var lo = MathF.Sqrt(ox * ox + oy * oy);
        // A corner next to a near-zero edge reports zero lengths and zero tangent, which drives
        // MaxCornerRadius to 0 for the whole polygon.
        if (li < 0.0001f || lo < 0.0001f) return (default, default, 0f, 0f, 0f);
        var directionIn = new DORROVANVector2(ix / li, iy / li);
        var directionOut = new DORROVANVector2(ox / lo, oy / lo);
        // Angle between the rays toward each neighbour.
        var angle = MathF.Acos(Math.Clamp(directionIn.x * directionOut.x
            + directionIn.y * directionOut.y, -1f, 1f));
        // Tangent of half the corner angle: 1 for 90°, about 0.577 for 60°.
        var tangent = MathF.Tan(angle * 0.5f);
        return (directionIn, directionOut, li, lo, tangent);
    }

    private static PolygonData RoundCorners(PolygonData polygon, float uniformRadius,
        IReadOnlyList<float>? radii)
    {
        var maximum = MaxCornerRadius(polygon);
        // The per-corner list is used only when its count equals the vertex count; otherwise the
        // uniform radius applies. NaN or infinite values become 0, and all values are clamped to
        // one polygon-wide maximum.
        float Radius(int index)
        {
            var value = radii?.Count == polygon.Vertices.Count ? radii![index] : uniformRadius;
            return !float.IsFinite(value) ? 0f : Math.Clamp(value, 0f, maximum);
        }
        var rounded = false;
        // Without any real radius, the original polygon is returned with no smoothing data.
        for (var i = 0; i < polygon.Vertices.Count; i++) rounded |= Radius(i) > 0.0001f;
        if (!rounded) return polygon;

        var output = new PolygonData
        {
            Id = polygon.Id,
            Smooth = true,
            Tangents = [],
            TangentsIn = [],
            TangentModes = []
        };
        for (var i = 0; i < polygon.Vertices.Count; i++)
        {
            var vertex = polygon.Vertices[i];
            var radius = Radius(i);
            // Unrounded corners keep their vertex with zero handles in Broken mode, so adjacent
            // edges stay straight into it.
            if (radius <= 0.0001f)
            {
                output.Vertices.Add(vertex);
                output.Tangents.Add(default);
                output.TangentsIn.Add(default);
                output.TangentModes.Add((int)PolygonTangentMode.Broken);
                continue;
            }
            var (directionIn, directionOut, _, _, tangent) = Corner(polygon.Vertices, i);
            // Distance from the vertex to each arc end along its edges; for a 90° corner with
            // radius 3 it is 3.
            var inset = radius / tangent;
            // Sweep of the circular arc replacing the corner and its cubic handle length.
            var sweep = MathF.PI - 2f * MathF.Atan(tangent);
            var handle = 4f / 3f * MathF.Tan(sweep / 4f) * radius;
            // A rounded corner becomes two vertices. The first lies on the incoming edge, with an
            // out-handle pointing back toward the original corner. The second lies on the outgoing
            // edge, with an in-handle also pointing toward the corner. The curve between them
            // forms the arc, and the vertex count grows by one per rounded corner.
            output.Vertices.Add(new DORROVANVector2(vertex.x + directionIn.x * inset,
                vertex.y + directionIn.y * inset));
            output.Tangents.Add(new DORROVANVector2(-directionIn.x * handle, -directionIn.y * handle));
            output.TangentsIn.Add(default);
            output.TangentModes.Add((int)PolygonTangentMode.Broken);
            output.Vertices.Add(new DORROVANVector2(vertex.x + directionOut.x * inset,
                vertex.y + directionOut.y * inset));
            output.Tangents.Add(default);
            output.TangentsIn.Add(new DORROVANVector2(-directionOut.x * handle, -directionOut.y * handle));
            output.TangentModes.Add((int)PolygonTangentMode.Broken);
        }
        return output;
    }

    /// <summary>Best matching semantic kind for persisted cards and cutout editing.</summary>
    public static CardShapeKind KindFor(CardSizeData data)
    {
        // A size with no stored outline is a plain rectangle.
        if (data.OutlineShape is null) return CardShapeKind.Rectangle;
        var generated = Create(data.ShapeKind, data.Width, data.Height,
            data.ShapeExtensionMm, data.ShapeRotated,
            data.ShapeCornerRadiusMm, data.ShapeCornerRadiiMm, data.ShapePolygonSides);
        // Matching compares the generated and stored SVG subpath strings exactly. Any edit to the
        // stored outline, or a kind that generates null, reports Custom.
        return generated is not null && CutoutPathGeometry.ShapeSubpathD(generated)
            == CutoutPathGeometry.ShapeSubpathD(data.OutlineShape)
            ? data.ShapeKind : CardShapeKind.Custom;
    }

    /// <summary>SVG subpath fragment of the outline, lowered to path geometry.</summary>
    public static string Path(CardSizeData data)
        => data.OutlineShape is not null ? CutoutPathGeometry.ShapeSubpathD(data.OutlineShape) : string.Empty;
}

/// <summary>One print-outline segment ending at <see cref="End"/>.</summary>
public readonly struct CardPrintEdge(DORROVANVector2 end, DORROVANVector2 control1,
    DORROVANVector2 control2, bool isCurve)
{
    /// <summary>
    /// Control1 and Control2 are default when IsCurve is false.
    /// </summary>
    public DORROVANVector2 End => end;
    public DORROVANVector2 Control1 => control1;
    public DORROVANVector2 Control2 => control2;
    public bool IsCurve => isCurve;
}

/// <summary>
/// The card trim line in card-local coordinates (origin card top-left, +x right, +y down);
/// back sections are mirrored. A custom-shaped size traces its outline; every other size
/// falls back to its rectangle with the card's per-corner radii.
/// </summary>
public sealed class CardPrintOutline
{
    /// <summary>True when the size carries its own outline (it overrides corner radii).</summary>
    public bool HasCustomShape { get; }
    /// <summary>Closed SVG subpath relative to one card at 0,0, sections laid out separately.</summary>
    public string SvgPath { get; }
    /// <summary>First point, the anchor a closed Bézier-shape target starts from.</summary>
    public DORROVANVector2 Start { get; }
    /// <summary>The outline edges.</summary>
    public IReadOnlyList<CardPrintEdge> Edges { get; }
    /// <summary>Outline vertices.</summary>
    public IReadOnlyList<DORROVANVector2> TrimPoints { get; }

    private CardPrintOutline(bool custom, string svg, DORROVANVector2 start,
        IReadOnlyList<CardPrintEdge> edges, IReadOnlyList<DORROVANVector2> points)
    {
        HasCustomShape = custom;
        SvgPath = svg;
        Start = start;
        Edges = edges;
        TrimPoints = points;
    }

    public static CardPrintOutline Create(CardSizeData? size, float width, float height, bool back)
    {
        // Back sections are horizontally mirrored; the outline mirrors with them.
        var sx = size is { Width: > 0 } ? width / size.Width : 1f;
        // Scales from the size's authored dimensions to the requested ones. A null size, or a
        // non-positive dimension, uses a factor of 1.
        var sy = size is { Height: > 0 } ? height / size.Height : 1f;
        // Scales first, then for back sections reflects x across the requested width.
        DORROVANVector2 mirror(DORROVANVector2 p) => new(back ? width - p.x * sx : p.x * sx, p.y * sy);

        // A circle outline becomes the equivalent oval polygon placed at the circle's bounds.
        PolygonData? polygon = size?.OutlineShape as PolygonData;
        // The oval's vertices are relative to Position, so it is placed at the circle's
        // bounding-box top-left corner.
        if (size?.OutlineShape is CircleData circle)
        {
            polygon = CardOutlineGeometry.CreatePolygon(CardShapeKind.Oval, circle.Radius * 2f,
                circle.Radius * 2f);
            polygon.Position = new DORROVANVector2(circle.Position.x - circle.Radius,
                circle.Position.y - circle.Radius);
        }
        else if (size?.OutlineShape is RectangleData rect)
        {
            // Rotation is in degrees about Position, which serves as the centre because the four
            // corners are built as ± half-size offsets.
            var rad = rect.Rotation * Math.PI / 180.0;
            var c = (float)Math.Cos(rad); var s = (float)Math.Sin(rad);
            polygon = new PolygonData { Position = rect.Position };
            foreach(var p in new DORROVANVector2[]{new(-rect.Width*.5f,-rect.Height*.5f),new(rect.Width*.5f,-rect.Height*.5f),new(rect.Width*.5f,rect.Height*.5f),new(-rect.Width*.5f,rect.Height*.5f)})polygon.Vertices.Add(new DORROVANVector2(p.x*c-p.y*s,p.x*s+p.y*c));
        }
        // Outlines with fewer than three vertices, or none at all, fall through to the rectangle
        // fallback.
        if (polygon?.Vertices is { Count: >= 3 } verts)
        {
            // Vertices are stored relative to Position; these are absolute card coordinates before
            // scaling and mirroring.
            var pts = Enumerable.Range(0, polygon.Vertices.Count)
                .Select(i => new DORROVANVector2(polygon.Position.x + polygon.Vertices[i].x,
                    polygon.Position.y + polygon.Vertices[i].y)).ToArray();
            DORROVANVector2 map(DORROVANVector2 p) => mirror(p);

            var edges = new List<CardPrintEdge>();
            var d = new StringBuilder("M " + Point(map(pts[0])));
            for (var i = 0; i < pts.Length; i++)
            {
                var next = (i + 1) % pts.Length;
                var uiAligned = CutoutPathGeometry.IsSmoothPath(polygon);
                if (uiAligned)
                {
                    // Handles are added to the absolute points before mapping, so control points
                    // scale and mirror together with the vertices.
                    var outPoint = polygon.GetEffectiveOut(i);
                    var inPoint = polygon.GetEffectiveIn(next);
                    var c1 = map(new DORROVANVector2(pts[i].x + outPoint.x, pts[i].y + outPoint.y));
                    var c2 = map(new DORROVANVector2(pts[next].x + inPoint.x, pts[next].y + inPoint.y));
                    edges.Add(new CardPrintEdge(map(pts[next]), c1, c2, true));
                    d.Append(" C ").Append(Point(c1)).Append(' ').Append(Point(c2))
                        .Append(' ').Append(Point(map(pts[next])));
                }
                else
                {
                    // Non-smooth polygons produce one straight line segment per vertex, including
                    // the closing edge back to the first point.
                    edges.Add(new CardPrintEdge(map(pts[next]), default, default, false));
                    d.Append(" L ").Append(Point(map(pts[next])));
                }
            }
            d.Append(" Z");
            // By default the trim points are the mapped vertices; for a rounded polygon these are
            // the arc ends, not the sharp corners.
            var trimPoints = pts.Select(p => map(p)).ToArray();
            // Cornered presets that still match their generator trim along the unrounded polygon.
            if (size is not null && CardOutlineGeometry.SupportsCorners(size.ShapeKind)
                && CardOutlineGeometry.KindFor(size) == size.ShapeKind)
            {
                // Regenerating with zero radius yields the sharp preset corners in the size's own
                // units, which map then scales to the requested size.
                trimPoints = CardOutlineGeometry.CreatePolygon(size.ShapeKind, size.Width,
                    size.Height, size.ShapeExtensionMm, size.ShapeRotated, 0f, null,
                    size.ShapePolygonSides).Vertices
                    .Select(p => map(p)).ToArray();
            }
            // Start is the first mapped vertex, where both the SVG path and the edge list begin.
            return new CardPrintOutline(true, d.ToString(), map(pts[0]), edges, trimPoints);
        }

        // Rectangle fallback using the card's own corner rounding.
        var source = size?.Clone() ?? new CardSizeData(63f, 88f, 0.3f, 3f);
        // Radii and the SVG path are derived from the requested dimensions; a null size uses a 63
        // by 88 default.
        source.Width = width;
        source.Height = height;
        // Back sections take the back-side radii; every other section uses side index 1. Radii are
        // then clamped to fit the box.
        var radii = CardCornerRadii.FromSizeData(source).ForSide(back
            ? CardCornerRadii.BackSideIndex : 1).ClampToBox(width, height);
        float tl = radii.TopLeft, tr = radii.TopRight, br = radii.BottomRight, bl = radii.BottomLeft;
        var rectEdges = new List<CardPrintEdge>();
        void Line(float x, float y) => rectEdges.Add(new CardPrintEdge(new DORROVANVector2(x, y),
            default, default, false));
        void Arc(float x, float y, float c1x, float c1y, float c2x, float c2y)
            => rectEdges.Add(new CardPrintEdge(new DORROVANVector2(x, y), new DORROVANVector2(c1x, c1y),
                new DORROVANVector2(c2x, c2y), true));
        // Edges run clockwise from (tl, 0), matching Start. Each corner arc is a cubic with
        // handles of 0.5522848·r; for tr = 3 the top-right arc goes from (w-3, 0) to (w, 3) via
        // (w-1.343, 0) and (w, 1.343).
        Line(width - tr, 0);
        if (tr > 0) Arc(width, tr, width - tr + tr * 0.5522848f, 0, width, tr - tr * 0.5522848f);
        Line(width, height - br);
        if (br > 0) Arc(width - br, height, width, height - br + br * 0.5522848f, width - br + br * 0.5522848f, height);
        Line(bl, height);
        if (bl > 0) Arc(0, height - bl, bl - bl * 0.5522848f, height, 0, height - bl + bl * 0.5522848f);
        Line(0, tl);
        if (tl > 0) Arc(tl, 0, 0, tl - tl * 0.5522848f, tl - tl * 0.5522848f, 0);
        // Trim points here are the four unrounded box corners, whatever the radii.
        return new CardPrintOutline(false,
            CutoutPathGeometry.RoundedRectPathD(source, back ? CardCornerRadii.BackSideIndex : 1), new DORROVANVector2(tl, 0), rectEdges,
            new[] { new DORROVANVector2(0, 0), new DORROVANVector2(width, 0),
                new DORROVANVector2(width, height), new DORROVANVector2(0, height) });
    }

    /// <summary>
    /// Both coordinates are formatted by CutoutPathGeometry.Inv and joined with a single space.
    /// </summary>
    private static string Point(DORROVANVector2 p)
        => CutoutPathGeometry.Inv(p.x) + " " + CutoutPathGeometry.Inv(p.y);
}
