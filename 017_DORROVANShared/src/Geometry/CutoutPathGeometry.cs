using System.Globalization;
using System.Text;
using DORROVAN.Shared.Data;

namespace DORROVAN.Shared.Geometry;

/// <summary>
/// SVG path string builder for cutout shapes (circle, rectangle, polygon),
/// smooth polygon cubic-bezier paths, shape mirroring, rounded-rectangle
/// path builder, bounding-box and nearest-edge helpers.
/// </summary>
public static class CutoutPathGeometry
{
    /// <summary>Overlay margin in mm around the cutout path bounds.</summary>
    public const float OverlayMarginMm = 30f;

    // ─── Invariant formatters ───

    /// <summary>Convert a float to an invariant-culture string with up to 3 decimals.</summary>
    public static string Inv(float v) => v.ToString("0.###", CultureInfo.InvariantCulture);
    /// <summary>Invariant-culture string with up to 1 decimal and a "px" suffix.</summary>
    public static string Px(float v) => v.ToString("0.#", CultureInfo.InvariantCulture) + "px";

    // ─── Shape builders ───

    /// <summary>Build a PolygonData from polygon points.</summary>
    public static PolygonData? PolygonFromPoints(IReadOnlyList<DORROVANVector2> points)
    {
        // Normalize central position and store vertices relative to it.
        float meanX = 0f, meanY = 0f;
        // Points must not be empty, because Count is used as a divisor. Zero points would give NaN
        // for the position.
        foreach (var pt in points) { meanX += pt.x; meanY += pt.y; }
        meanX /= points.Count; meanY /= points.Count;

        PolygonData poly = new()
        {
            Position = new DORROVANVector2(meanX, meanY),
            Closed = true,
        };
        // Vertices are stored as offsets from the mean, so moving the shape changes only Position.
        // For example (0,0), (4,0), (2,6) give mean (2,2) and offsets (-2,-2), (2,-2), (0,4).
        foreach (var pt in points)
            poly.Vertices.Add(new DORROVANVector2(pt.x - meanX, pt.y - meanY));
        return poly;
    }

    /// <summary>Rotation <c>&#34;rotate(angle cx cy)&#34;</c> for a <see cref="RectangleData"/>, or empty when the angle is negligible.</summary>
    public static string RectRotateTransform(RectangleData rc)
        => Math.Abs(rc.Rotation) >= 0.01f ? $"rotate({rc.Rotation.ToString("0.##", CultureInfo.InvariantCulture)} {Inv(rc.Position.x)} {Inv(rc.Position.y)})" : "";

    /// <summary>Whether <paramref name="poly"/> is rendered as a smooth cubic-bezier path.</summary>
    public static bool IsSmoothPath(PolygonData poly) => poly.Smooth && poly.Vertices != null && poly.Vertices.Count >= (poly.Closed ? 3 : 2);

    /// <summary>Number of edges (cubic segments) contained by a polygon-like shape. Equals <see cref="PolygonData.Vertices"/>.Count for a ring and Vertices.Count - 1 for an open chain.</summary>
    public static int EdgeCount(PolygonData? poly)
    {
        if (poly?.Vertices == null) return 0;
        int n = poly.Vertices.Count;
        // Math.Max keeps an open chain with zero vertices at 0 edges rather than -1.
        return poly.Closed ? n : Math.Max(0, n - 1);
    }

    /// <summary>Minimum anchor count for a closed polygon-like path (<c>3</c>) or open path (<c>2</c>).</summary>
    public static int MinAnchors(PolygonData? poly) => (poly == null || poly.Closed) ? 3 : 2;

    /// <summary>
    /// Build the closed smooth-polygon <c>d</c> attribute using the
    /// effective out/in control offsets of each vertex.
    /// </summary>
    public static string SmoothClosedPathD(PolygonData poly)
    {
        var verts = poly.Vertices;
        int n = verts?.Count ?? 0;
        if (verts == null || n < 3) return "";
        float px = poly.Position.x, py = poly.Position.y;

        // Vertices indexed mod n due to ring wraparound.
        (float X, float Y) Anchor(int i)
        {
            // The double modulo keeps negative indices in range. For example with n=4, i=-1 maps
            // to 3.
            int mod = ((i % n) + n) % n;
            var v = verts[mod];
            return (px + v.x, py + v.y);
        }

        var sb = new StringBuilder();
        var a0 = Anchor(0);
        sb.Append("M ").Append(Inv(a0.X)).Append(' ').Append(Inv(a0.Y));

        for (int i = 0; i < n; i++)
        {
            int next = (i + 1) % n;
            var P1 = Anchor(i);
            var P2 = Anchor(next);

            // Per-edge controls from the effective out/in offsets of the endpoints.
            var outEff = poly.GetEffectiveOut(i);
            // The incoming control belongs to the edge's end vertex. On the last edge of the ring
            // that is vertex 0, which closes the loop smoothly.
            var inEff  = poly.GetEffectiveIn(next);
            float c1x = P1.X + outEff.x, c1y = P1.Y + outEff.y;
            float c2x = P2.X + inEff.x,  c2y = P2.Y + inEff.y;
            sb.Append(" C ")
              .Append(Inv(c1x)).Append(' ').Append(Inv(c1y))
              .Append(", ")
              .Append(Inv(c2x)).Append(' ').Append(Inv(c2y))
              .Append(", ")
              .Append(Inv(P2.X)).Append(' ').Append(Inv(P2.Y));
        }
        // Z closes the path, and the last cubic already ends on vertex 0, so no zero-length line
        // is added.
        sb.Append(" Z");
        return sb.ToString();
    }

    /// <summary>
    /// Build the open smooth-polyline <c>d</c> attribute, with per-edge controls
    /// taken from <see cref="PolygonData.GetEffectiveOut"/> / <see cref="PolygonData.GetEffectiveIn"/>.
    /// </summary>
    public static string SmoothOpenPathD(PolygonData poly)
    {
        var verts = poly.Vertices;
        int n = verts?.Count ?? 0;
        if (verts == null || n < 2) return "";
        float px = poly.Position.x, py = poly.Position.y;

        (float X, float Y) Anchor(int i)
        {
            var v = verts[i];
            return (px + v.x, py + v.y);
        }

        var sb = new StringBuilder();
        var a0 = Anchor(0);
        sb.Append("M ").Append(Inv(a0.X)).Append(' ').Append(Inv(a0.Y));

        // An open chain of n anchors has n-1 cubic segments, with no wrap from the last vertex
        // back to the first.
        int segs = n - 1;
        for (int i = 0; i < segs; i++)
        {
            var P1 = Anchor(i);
            var P2 = Anchor(i + 1);

            var outEff = poly.GetEffectiveOut(i);
            var inEff = poly.GetEffectiveIn(i + 1);
            float c1x = P1.X + outEff.x, c1y = P1.Y + outEff.y;
            float c2x = P2.X + inEff.x,  c2y = P2.Y + inEff.y;
            sb.Append(" C ")
              .Append(Inv(c1x)).Append(' ').Append(Inv(c1y))
              .Append(", ")
              .Append(Inv(c2x)).Append(' ').Append(Inv(c2y))
              .Append(", ")
              .Append(Inv(P2.X)).Append(' ').Append(Inv(P2.Y));
        }
        return sb.ToString();
    }

    /// <summary>SVG subpath for a single shape in side-local mm.</summary>
    public static unsafe string ShapeSubpathD(ShapeData shape)
    {
        switch (shape)
        {
            case CircleData circle:
                // SVG cannot draw a full circle with a single arc, because start and end would
                // coincide. Two half arcs are used instead, from the left edge to the right edge
                // and back.
                return $"M {Inv(circle.Position.x - circle.Radius)} {Inv(circle.Position.y)} " +
                       $"a {Inv(circle.Radius)} {Inv(circle.Radius)} 0 1 0 {Inv(circle.Radius * 2)} 0 " +
                       $"a {Inv(circle.Radius)} {Inv(circle.Radius)} 0 1 0 {Inv(-circle.Radius * 2)} 0 Z";

            // The guard requires 3 vertices for closed shapes and 2 for open ones. Polygons below
            // that fall through and produce an empty path.
            case PolygonData poly when poly.Vertices != null && poly.Vertices.Count >= (poly.Closed ? 3 : 2):
            {
                if (IsSmoothPath(poly))
                    return poly.Closed ? SmoothClosedPathD(poly) : SmoothOpenPathD(poly);

                var sb = new StringBuilder();
                for (int i = 0; i < poly.Vertices.Count; i++)
                {
                    var v = poly.Vertices[i];
                    float rx = poly.Position.x + v.x;
                    float ry = poly.Position.y + v.y;
                    sb.Append(i == 0 ? "M " : " L ").Append(Inv(rx)).Append(' ').Append(Inv(ry));
                }
                if (poly.Closed) sb.Append(" Z");
                return sb.ToString();
            }

            case RectangleData rc:
            {
                float hw = rc.Width / 2f, hh = rc.Height / 2f;
                double rad = rc.Rotation * Math.PI / 180.0;
                float cos = (float)Math.Cos(rad), sin = (float)Math.Sin(rad);
                var sb = new StringBuilder();
                // The corners are listed in order around the rectangle, then rotated about the
                // centre by the standard 2D rotation: x' = x·cos - y·sin, y' = x·sin + y·cos.
                ReadOnlySpan<(float, float)> rel = stackalloc[] { (-hw, -hh), (hw, -hh), (hw, hh), (-hw, hh) };
                for (int i = 0; i < 4; i++)
                {
                    float rx = rel[i].Item1 * cos - rel[i].Item2 * sin + rc.Position.x;
                    float ry = rel[i].Item1 * sin + rel[i].Item2 * cos + rc.Position.y;
                    sb.Append(i == 0 ? "M " : " L ").Append(Inv(rx)).Append(' ').Append(Inv(ry));
                }
                sb.Append(" Z");
                return sb.ToString();
            }
        }
        return "";
    }

    /// <summary>
    /// Build the outline subpath for a shape on a given side (1 or 2).
    /// Mirrors around the side-2 card filler's x = width/2 axis: x' = width - x.
    /// </summary>
    /// <param name="shape">Shape to mirror.</param>
    /// <param name="widthMm">Card filler width in mm (Mirror axis).</param>
    /// <param name="sideIndex">Side index (1 or 2).</param>
    /// <returns>SVG path subpath for the shape.</returns>
    public static string OutlinePathD(ShapeData shape, float widthMm, int sideIndex = 1)
    {
        if (sideIndex != 2) return ShapeSubpathD(shape);

        // Mirror around the folding axis (x = width/2):
        // side2_x = width − side1_x applied to shape position and vertices.
        static DORROVANVector2 Mirror(DORROVANVector2 p) => new(-p.x, p.y);

        // The shape is cloned so the caller's side-1 data is left unmirrored. Circles only need
        // the new position.
        var mirrored = shape.Clone();
        mirrored.Position = new DORROVANVector2(widthMm - shape.Position.x, shape.Position.y);

        if (mirrored is PolygonData mpoly)
        {
            // Position is already mirrored. Vertices, tangents, and
            // tangents-in are relative and need individual x-negation.
            mpoly.Vertices = mpoly.Vertices.ConvertAll(Mirror);
            mpoly.Tangents = mpoly.Tangents?.ConvertAll(Mirror);
            mpoly.TangentsIn = mpoly.TangentsIn?.ConvertAll(Mirror);
        }
        else if (mirrored is RectangleData rc)
        {
            // Mirroring across a vertical axis reverses turning direction, so a rectangle rotated
            // +30° becomes -30° about its mirrored centre.
            rc.Rotation = -rc.Rotation;
        }
        return ShapeSubpathD(mirrored);
    }

    /// <summary>Build a rounded-rectangle path for a card filler outline. Sharp corners omit the arc.</summary>
    public static string RoundedRectPathD(CardSizeData s, int sideIndex = 1)
    {
        float w = s.Width, h = s.Height;
        // Radii are clamped to the box before use, so adjacent arcs cannot overlap and the H/V
        // commands never run backwards.
        var corners = CardCornerRadii.FromSizeData(s).ForSide(sideIndex).ClampToBox(w, h);
        float r0 = corners.TopLeft;
        float r1 = corners.TopRight;
        float r2 = corners.BottomRight;
        float r3 = corners.BottomLeft;
        var sb = new StringBuilder();
        // The path runs clockwise from the end of the top-left arc. Each arc uses sweep flag 1 to
        // match that direction, and a zero radius yields a sharp corner with no arc.
        sb.Append($"M {Inv(r0)} 0 H {Inv(w - r1)} ");
        if (r1 > 0) sb.Append($"A {Inv(r1)} {Inv(r1)} 0 0 1 {Inv(w)} {Inv(r1)} ");
        sb.Append($"V {Inv(h - r2)} ");
        if (r2 > 0) sb.Append($"A {Inv(r2)} {Inv(r2)} 0 0 1 {Inv(w - r2)} {Inv(h)} ");
        sb.Append($"H {Inv(r3)} ");
        if (r3 > 0) sb.Append($"A {Inv(r3)} {Inv(r3)} 0 0 1 0 {Inv(h - r3)} ");
        sb.Append($"V {Inv(r0)} ");
        if (r0 > 0) sb.Append($"A {Inv(r0)} {Inv(r0)} 0 0 1 {Inv(r0)} 0 ");
        sb.Append("Z");
        return sb.ToString();
    }

    /// <summary>Bounding box <c>(minX, minY, maxX, maxY)</c> of a figure in side-local mm.</summary>
    public static (float minX, float minY, float maxX, float maxY) Bounds(ShapeData shape)
    {
        switch (shape)
        {
            case CircleData circle:
                return (
                    circle.Position.x - circle.Radius,
                    circle.Position.y - circle.Radius,
                    circle.Position.x + circle.Radius,
                    circle.Position.y + circle.Radius);

            case RectangleData rc:
                float hw = rc.Width / 2f, chh = rc.Height / 2f;
                double rad = rc.Rotation * Math.PI / 180.0;
                // Absolute cos and sin give the half-extent of the rotated box. For example 10×4
                // at 90° gives extX = 5·0 + 2·1 = 2 and extY = 5·1 + 2·0 = 5.
                float c = MathF.Abs((float)Math.Cos(rad));
                float s = MathF.Abs((float)Math.Sin(rad));
                var extX = hw * c + chh * s;
                var extY = hw * s + chh * c;
                return (rc.Position.x - extX, rc.Position.y - extY,
                        rc.Position.x + extX, rc.Position.y + extY);

            case PolygonData poly when poly.Vertices != null && poly.Vertices.Count > 0:
                // The values start at opposite extremes, so the first vertex sets all four bounds.
                float minX = float.MaxValue, minY = float.MaxValue, maxX = float.MinValue, maxY = float.MinValue;
                foreach (var v in poly.Vertices)
                {
                    var x = poly.Position.x + v.x;
                    var y = poly.Position.y + v.y;
                    if (x < minX) minX = x;
                    if (x > maxX) maxX = x;
                    if (y < minY) minY = y;
                    if (y > maxY) maxY = y;
                }
                return (minX, minY, maxX, maxY);
        }
        // Shapes that are not recognised, and polygons with no vertices, fall back to a zero-size
        // box at their position.
        return (shape.Position.x, shape.Position.y, shape.Position.x, shape.Position.y);
    }

    /// <summary>Bounding box of a polygon including its Bézier curves; smooth shapes can extend past observed vertices.</summary>
    public static (float minX, float minY, float maxX, float maxY) EffectiveBounds(PolygonData poly)
    {
        // Vertex bounds are the start value: a cubic always passes through its anchors, so the
        // curve box can only grow from here.
        var pts = Bounds(poly);
        if (!IsSmoothPath(poly)) return pts;
        int edges = EdgeCount(poly);
        (float minX, float maxX, float minY, float maxY) acc = (pts.minX, pts.maxX, pts.minY, pts.maxY);

        for (int i = 0; i < edges; i++)
        {
            (float P1x, float P1y, float c1x, float c1y, float c2x, float c2y, float P2x, float P2y) = EdgeControls(poly, i);
            // Each axis is solved separately, but every interior root extends both axes of the
            // accumulator by the full curve point.
            AddExtrema(P1x, c1x, c2x, P2x, true,  P1x, P1y, c1x, c1y, c2x, c2y, P2x, P2y, ref acc);
            AddExtrema(P1y, c1y, c2y, P2y, false, P1x, P1y, c1x, c1y, c2x, c2y, P2x, P2y, ref acc);
        }
        return (acc.minX, acc.minY, acc.maxX, acc.maxY);
    }

    /// <summary>SVG subpath for a single edge (segment between <c>Vertices[edgeIndex]</c> and the next vertex), using the same per-edge controls as <see cref="SmoothOpenPathD"/> and <see cref="SmoothClosedPathD"/>.</summary>
    public static string EdgeSegmentPathD(PolygonData poly, int edgeIndex)
    {
        var verts = poly.Vertices;
        int n = verts?.Count ?? 0;
        // The bounds check goes through EdgeCount, so index n-1 is accepted only for closed rings.
        if (verts == null || n < 2 || edgeIndex < 0 || edgeIndex >= EdgeCount(poly)) return "";

        // Same per-edge control math as SmoothOpenPathD / SmoothClosedPathD.
        var (P1x, P1y, c1x, c1y, c2x, c2y, P2x, P2y) = EdgeControls(poly, edgeIndex);

        // The controls are computed even for straight edges, but only their endpoints are used
        // here.
        if (!IsSmoothPath(poly))
        {
            // Linear segments carry no Bézier data: just the two endpoints.
            return $"M {Inv(P1x)} {Inv(P1y)} L {Inv(P2x)} {Inv(P2y)}";
        }
        return $"M {Inv(P1x)} {Inv(P1y)} C {Inv(c1x)} {Inv(c1y)}, {Inv(c2x)} {Inv(c2y)}, {Inv(P2x)} {Inv(P2y)}";
    }

    /// <summary>
    /// Find the closest edge to <paramref name="mmX"/> / <paramref name="mmY"/> (side-local
    /// mm) and the closest point on it. Samples curve edges at
    /// 17 evenly spaced <c>t</c> values and then ternary-searches around the best one;
    /// for straight edges the closest point is the segment-projection point directly.
    /// </summary>
    public static (int edgeIndex, float mmX, float mmY) NearestEdgePoint(
        PolygonData poly, float mmX, float mmY)
    {
        var verts = poly.Vertices;
        // poly.Vertices must not be null here; unlike the builders, this method does not guard
        // against it. With zero edges it returns edge 0 at (0, 0).
        int n = verts.Count;
        int edges = EdgeCount(poly);
        bool smooth = IsSmoothPath(poly);

        int bestEdge = 0;
        float bestDist = float.MaxValue;
        float bestX = 0f, bestY = 0f;
        float bestT = 0f;

        for (int i = 0; i < edges; i++)
        {
            if (smooth)
            {
                var (P1x, P1y, c1x, c1y, c2x, c2y, P2x, P2y) = EdgeControls(poly, i);
                const int SAMPLES = 16;
                for (int k = 0; k <= SAMPLES; k++)
                {
                    // SAMPLES intervals give SAMPLES+1 points including both ends: t = 0, 1/16, …,
                    // 1.
                    float t = (float)k / SAMPLES;
                    var p = BezierPoint(P1x, P1y, c1x, c1y, c2x, c2y, P2x, P2y, t);
                    float dx = mmX - p.X, dy = mmY - p.Y;
                    float d = dx * dx + dy * dy;
                    if (d < bestDist) { bestDist = d; bestEdge = i; bestX = p.X; bestY = p.Y; bestT = t; }
                }
            }
            else
            {
                var v1 = verts[i];
                var v2 = verts[(i + 1) % n];
                float x1 = poly.Position.x + v1.x;
                float y1 = poly.Position.y + v1.y;
                float x2 = poly.Position.x + v2.x;
                float y2 = poly.Position.y + v2.y;
                float dxSeg = x2 - x1, dySeg = y2 - y1;
                float segLenSq = dxSeg * dxSeg + dySeg * dySeg;
                // A segment of near-zero length has no direction, so its first endpoint serves as
                // the projection to avoid dividing by almost zero.
                float t = segLenSq < 1e-6f
                    ? 0f
                    : Math.Clamp(((mmX - x1) * dxSeg + (mmY - y1) * dySeg) / segLenSq, 0f, 1f);
                float px = x1 + t * dxSeg;
                float py = y1 + t * dySeg;
                float d = (mmX - px) * (mmX - px) + (mmY - py) * (mmY - py);
                if (d < bestDist) { bestDist = d; bestEdge = i; bestX = px; bestY = py; }
            }
        }

        // Ternary-search refinement around the best coarse t for smooth edges.
        if (smooth && n >= 2)
        {
            var (P1x, P1y, c1x, c1y, c2x, c2y, P2x, P2y) = EdgeControls(poly, bestEdge);
            // Refinement stays within one sample step on each side of the best coarse t, clamped
            // to [0, 1]. With 24 passes, each keeping two thirds, the 0.125-wide bracket shrinks
            // to about 0.125·(2/3)^24 ≈ 7e-6.
            float lo = Math.Max(0f, bestT - 1f / 16f);
            float hi = Math.Min(1f, bestT + 1f / 16f);
            for (int it = 0; it < 24; it++)
            {
                float m1 = lo + (hi - lo) / 3f;
                float m2 = hi - (hi - lo) / 3f;
                var p1 = BezierPoint(P1x, P1y, c1x, c1y, c2x, c2y, P2x, P2y, m1);
                var p2 = BezierPoint(P1x, P1y, c1x, c1y, c2x, c2y, P2x, P2y, m2);
                float d1 = (mmX - p1.X) * (mmX - p1.X) + (mmY - p1.Y) * (mmY - p1.Y);
                float d2 = (mmX - p2.X) * (mmX - p2.X) + (mmY - p2.Y) * (mmY - p2.Y);
                // This assumes the distance has a single minimum inside the bracket. If it has
                // two, the search may settle on either one.
                if (d1 < d2) hi = m2; else lo = m1;
            }
            var final = BezierPoint(P1x, P1y, c1x, c1y, c2x, c2y, P2x, P2y, (lo + hi) / 2f);
            bestX = final.X; bestY = final.Y;
        }

        return (bestEdge, bestX, bestY);
    }

    // ─── Internal: Bezier ───

    private static (float X, float Y) BezierPoint(
        float ax, float ay, float c1x, float c1y, float c2x, float c2y, float bx, float by, float t)
    {
        float mt = 1f - t;
        float x = mt * mt * mt * ax + 3 * mt * mt * t * c1x + 3 * mt * t * t * c2x + t * t * t * bx;
        float y = mt * mt * mt * ay + 3 * mt * mt * t * c1y + 3 * mt * t * t * c2y + t * t * t * by;
        return (x, y);
    }

    /// <summary>Per-edge anchor and control points in side-local mm, for <see cref="EffectiveBounds"/>, <see cref="NearestEdgePoint"/>, and <see cref="EdgeSegmentPathD"/>.</summary>
    private static (
        float P1x, float P1y,
        float c1x, float c1y,
        float c2x, float c2y,
        float P2x, float P2y) EdgeControls(PolygonData poly, int edgeIndex)
    {
        var verts = poly.Vertices;
        int n = verts.Count;
        // The modulo lets the last edge of a closed ring use vertex 0 as its end. For open chains
        // EdgeCount keeps edgeIndex below n-1, so no wrap happens.
        int next = (edgeIndex + 1) % n;
        float P1x = poly.Position.x + verts[edgeIndex].x;
        float P1y = poly.Position.y + verts[edgeIndex].y;
        float P2x = poly.Position.x + verts[next].x;
        float P2y = poly.Position.y + verts[next].y;
        var outEff = poly.GetEffectiveOut(edgeIndex);
        var inEff  = poly.GetEffectiveIn(next);
        return (P1x, P1y, P1x + outEff.x, P1y + outEff.y, P2x + inEff.x, P2y + inEff.y, P2x, P2y);
    }

    // ─── Internal: Bézier extrema extension ───

    private static void Extend(float x, float y, ref (float minX, float maxX, float minY, float maxY) acc)
    {
        if (x < acc.minX) acc.minX = x;
        if (x > acc.maxX) acc.maxX = x;
        if (y < acc.minY) acc.minY = y;
        if (y > acc.maxY) acc.maxY = y;
    }

    private static void AddExtrema(
        float p0, float p1, float p2, float p3, bool isX,
        float ox, float oy, float o1x, float o1y, float o2x, float o2y, float o3x, float o3y,
        ref (float minX, float maxX, float minY, float maxY) acc)
    {
        // B'(t) coefficients for a 4-control cubic: A·t² + B·t + C = 0 on the
        // selected axis (x or y). Roots in (0, 1) are derivative zeros.
        float a = -p0 + 3 * p1 - 3 * p2 + p3;
        float b = 2 * (p0 - 2 * p1 + p2);
        float c = p1 - p0;
        // When a is near zero the derivative is linear or constant, so the quadratic formula would
        // divide by almost zero. Only the linear root -c/b is tried, and a constant derivative
        // adds no interior extremum.
        if (Math.Abs(a) < 1e-6f)
        {
            if (Math.Abs(b) > 1e-6f) RefreshExtrema(-c / b, ref acc, ox, oy, o1x, o1y, o2x, o2y, o3x, o3y);
            return;
        }
        float disc = b * b - 4 * a * c;
        // A negative discriminant means this axis never turns inside the cubic, so its endpoints
        // already bound it.
        if (disc < 0) return;
        float sqrt = MathF.Sqrt(disc);
        RefreshExtrema((-b + sqrt) / (2 * a), ref acc, ox, oy, o1x, o1y, o2x, o2y, o3x, o3y);
        RefreshExtrema((-b - sqrt) / (2 * a), ref acc, ox, oy, o1x, o1y, o2x, o2y, o3x, o3y);
    }

    private static void RefreshExtrema(
        float t, ref (float minX, float maxX, float minY, float maxY) acc,
        float ox, float oy, float o1x, float o1y, float o2x, float o2y, float o3x, float o3y)
    {
        // Endpoints t=0 and t=1 are already in the accumulator from the vertex bounds, so only
        // interior roots are evaluated. Roots outside the segment are dropped here.
        if (t <= 0 || t >= 1) return;
        var pt = BezierPoint(ox, oy, o1x, o1y, o2x, o2y, o3x, o3y, t);
        float px = pt.X, py = pt.Y;
        Extend(px, py, ref acc);
    }
}
