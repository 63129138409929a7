using System;
using System.Collections.Generic;
using DORROVAN.Shared.Data;

namespace DORROVAN.Shared.Geometry;

/// <summary>
/// The single evaluator for the preset filaments' vector forms. Every preset shape is its
/// authored vertex set — 0–100 percent geometry, plus the one analytic ellipse case
/// (HalfCircle) — and everything an engraving path needs flows from it: the unit polygon,
/// the outward stroke reach, the offset polygon, and the fill/trace detail list.
/// </summary>
public static class PresetShapeGeometry
{
    /// <summary>
    /// Cubic-Bezier quarter-circle handle length as a fraction of the radius — the peak arc
    /// error is ≈ 2.7e-4 of the radius.
    /// </summary>
    public const float ArcK = 0.5522848f; // (4/3) · (√2 − 1)

    /// <summary>
    /// Flattening density of the half circle's dome: the number of straight chords that
    /// sample the upper half ellipse.
    /// </summary>
    public const int HalfCircleDomeSegments = 48;

    /// <summary>
    /// Width-to-height ratio for shapes that hold the drawn aspect, or <c>null</c> when the
    /// element stretches free (rectangle, custom).
    /// </summary>
    public static double? AspectRatio(BlockShape shape)
    {
        switch (shape)
        {
            case BlockShape.Circle: return 1.0;                                             // square
            // The triangle's height is √3/2 of its width, so the width-to-height ratio is its
            // inverse.
            case BlockShape.Triangle: return 1.0 / (Math.Sqrt(3) / 2.0);                    // ≈1.15470
            case BlockShape.Pentagon: return 1.0514622242382672;
            // The hexagon is narrower than it is tall, so its ratio is below 1.
            case BlockShape.Hexagon: return Math.Sqrt(3) / 2.0;                             // ≈0.86603
            case BlockShape.Octagon: return 1.0;                                            // square
            case BlockShape.Star: return 1.0514622242382672;
            // The half circle is twice as wide as it is tall.
            case BlockShape.HalfCircle: return 2.0;
            case BlockShape.Diamond: return 1.0;                                            // square
            default: return null;
        }
    }

    /// <summary>
    /// The shape's authored outline as 0–100 percent geometry — <c>null</c> where the outline
    /// is analytic (half circle: a dome plus a flat base at an aspect-aware y) or 1:1
    /// (rectangle is the four corners).
    /// </summary>
    public static (double X, double Y)[] Vertices(BlockShape shape)
    {
        switch (shape)
        {
            case BlockShape.Triangle:
                return new (double, double)[] { (50, 0), (100, 100), (0, 100) };
            case BlockShape.Pentagon:
                return new (double, double)[] { (50, 0), (100, 38.2), (80.9, 100), (19.1, 100), (0, 38.2) };
            case BlockShape.Hexagon:
                return new (double, double)[] { (50, 0), (100, 25), (100, 75), (50, 100), (0, 75), (0, 25) };
            case BlockShape.Octagon:
                return new (double, double)[] { (29.3, 0), (70.7, 0), (100, 29.3), (100, 70.7), (70.7, 100), (29.3, 100), (0, 70.7), (0, 29.3) };
            case BlockShape.Star:
                return new (double, double)[] { (50, 0), (38.2, 38.2), (0, 38.2), (30.9, 61.8), (19.1, 100), (50, 76.4), (80.9, 100), (69.1, 61.8), (100, 38.2), (61.8, 38.2) };
            case BlockShape.Diamond:
                return new (double, double)[] { (50, 0), (100, 50), (50, 100), (0, 50) };
            default:
                // Callers fall back on these shapes explicitly; StrokeOuterReach and ToUnitPolygon
                // handle both before calling here.
                return null; // Rectangle (1:1 outline) and HalfCircle (analytic dome + aspect-aware base).
        }
    }

    #region Shared Fit

    /// <summary>
    /// The element-fit scale applied to the base coordinates for the current block aspect —
    /// ellipse-in-box fit for the aspect-held shapes, so a non-square card shows the intended
    /// ellipse / undistorted outline.
    /// </summary>
    public static (double Sx, double Sy) FitScale(BlockShape shape, double blockW, double blockH)
    {
        var aspect = AspectRatio(shape);
        // A free shape or an empty box gets no scaling.
        if (aspect == null || blockW <= 0 || blockH <= 0)
        {
            return (1.0, 1.0);
        }

        // The box is wider than the shape's aspect, so the width is scaled down. For example, a
        // triangle (aspect ≈1.1547) in a 100×50 box gives r = 2 and Sx ≈ 0.577.
        double r = blockW / blockH;
        if (r > aspect.Value)
        {
            return (aspect.Value / r, 1.0);
        }
        else
        {
            // The box is taller than or equal to the aspect, so the height is scaled down instead;
            // an equal ratio gives (1, 1).
            return (1.0, r / aspect.Value);
        }
    }

    #endregion

    #region Half Circle Math

    /// <summary>
    /// The half circle's ellipse radii and base line <c>cy</c> in 0–100 percent of the box:
    /// the largest true half circle the box holds, centred. An empty box yields (50, 100, 100).
    /// </summary>
    public static (double Rx, double Ry, double Cy) HalfCircleEllipse(double blockW, double blockH)
    {
        if (blockW <= 0 || blockH <= 0)
        {
            return (50.0, 100.0, 100.0);
        }

        // The largest half circle has radius min(W/2, H) in box units. For a 40×10 box the radius
        // is 10, giving rx 25, ry 100 and cy 100. For a 20×20 box it gives rx 50, ry 50 and cy 75,
        // so the shape is vertically centred.
        double vE = Math.Min(blockW / 2.0, blockH);
        double rx = 100.0 * vE / blockW;
        double ry = 100.0 * vE / blockH;
        return (rx, ry, 50.0 + ry / 2.0);
    }

    /// <summary>
    /// A polygon's per-vertex inward miter, normalized to its winding (so the direction means
    /// "inside" for CCW and CW input alike): a closed-form sum of the two edge normals
    /// divided by <c>1 + cos(turn)</c>, which lands the edge lines exactly <paramref name="inset"/>
    /// inward wherever the turn stays under 180°. Fewer than three points or a zero inset
    /// return the input unchanged.
    /// </summary>
    public static (double X, double Y)[] OffsetPolygon((double X, double Y)[] pts, double inset)
    {
        int n = pts.Length;
        // A zero inset or a degenerate polygon returns the same array instance, not a copy, so
        // callers must not mutate the result expecting the input to be untouched.
        if (n < 3 || inset == 0)
        {
            return pts;
        }

        double area = 0;
        for (int i = 0; i < n; i++)
        {
            var (ax, ay) = pts[i];
            var (bx, by) = pts[(i + 1) % n];
            area += ax * by - bx * ay;
        }

        // The shoelace sum's sign gives the winding; side flips both edge normals so a positive
        // inset always moves toward the interior, whatever the input order.
        double side = area >= 0 ? 1.0 : -1.0;
        var result = new (double X, double Y)[n];
        for (int i = 0; i < n; i++)
        {
            var (px, py) = pts[(i + n - 1) % n];
            var (qx, qy) = pts[i];
            var (rx, ry) = pts[(i + 1) % n];
            var (n1x, n1y) = InwardNormal(px, py, qx, qy, side);
            var (n2x, n2y) = InwardNormal(qx, qy, rx, ry, side);
            // The miter divides by 1 + cos(turn), which nears zero as the turn nears 180°; the
            // 1e-6 floor keeps a hairpin vertex finite, though it is then pushed far out. At a 90°
            // corner the dot product is 0, so the vertex moves by inset along each edge normal,
            // e.g. inset 2 moves it (2, 2).
            double den = Math.Max(1e-6, 1.0 + n1x * n2x + n1y * n2y);
            result[i] = (qx + inset * (n1x + n2x) / den, qy + inset * (n1y + n2y) / den);
        }

        return result;
    }

    private static (double X, double Y) InwardNormal(double ax, double ay, double bx, double by, double side)
    {
        double dx = bx - ax, dy = by - ay;
        double len = Math.Sqrt(dx * dx + dy * dy);
        // A zero-length edge, such as a repeated vertex, contributes no normal instead of dividing
        // by zero.
        return len < 1e-12 ? (0, 0) : (-dy / len * side, dx / len * side);
    }

    /// <summary>
    /// The half circle's dome: the upper half of the ellipse sampled from left to right in
    /// <paramref name="segments"/> chords (<c>segments + 1</c> points), ending on the base line.
    /// </summary>
    public static (double X, double Y)[] HalfCircleDome(double rx, double ry, double cy, int segments = HalfCircleDomeSegments)
    {
        var pts = new (double X, double Y)[segments + 1];
        for (int i = 0; i <= segments; i++)
        {
            // t runs from π to 2π, so sin(t) ≤ 0 and with y growing downward the samples lie above
            // cy, from (50 − rx, cy) to (50 + rx, cy).
            double t = Math.PI + Math.PI * i / segments;
            pts[i] = (50.0 + rx * Math.Cos(t), cy + ry * Math.Sin(t));
        }

        return pts;
    }

    #endregion

    #region Engraving Stroke Reach

    /// <summary>
    /// How far the stroked path reaches past the box walls: at least the stroke's outer part
    /// (<c>strokeW · (0.5 − insetFactor)</c>), otherwise the outline offset outward by that
    /// amount and measured against the box. <paramref name="regular"/> selects the shape's
    /// held aspect; where off, the shape stretches to the box. The circle is measured
    /// analytically, the half circle through its sampled dome.
    /// </summary>
    public static double StrokeOuterReach(
        BlockShape shape, bool regular, double boxW, double boxH, double strokeW, double insetFactor)
    {
        double strokeReach = Math.Max(0, strokeW * (0.5 - insetFactor));
        if (strokeW <= 0 || boxW <= 0 || boxH <= 0)
        {
            return strokeReach;
        }

        // A zero draw size makes FitScale return (1, 1) and HalfCircleEllipse return its default
        // (50, 100, 100), which is the stretched, non-regular frame.
        double drawW = regular ? boxW : 0.0;
        double drawH = regular ? boxH : 0.0;
        // Negative when insetFactor is below 0.5, so OffsetPolygon moves the outline outward. With
        // strokeW 2 and insetFactor 0, offset is −1 and the floor strokeReach is 1.
        double offset = strokeW * insetFactor - strokeW / 2.0; // outer from the path, signed to the faced edge
        if (shape == BlockShape.Circle)
        {
            var (fx, fy) = FitScale(shape, drawW, drawH);
            // The fitted circle's radius on each axis is half the box times the fit factor.
            // Pushing it out by −offset and subtracting the half box gives the overhang, e.g. fx 1
            // and offset −1 give 1.
            return Math.Max(0, Math.Max(boxW / 2.0 * fx - offset - boxW / 2.0, boxH / 2.0 * fy - offset - boxH / 2.0));
        }

        (double X, double Y)[] polygon;
        if (shape == BlockShape.HalfCircle)
        {
            var (rx, ry, cy) = HalfCircleEllipse(drawW, drawH);
            polygon = HalfCircleDome(rx, ry, cy);
        }
        else if (shape == BlockShape.Rectangle)
        {
            // A fresh array each call, because the loop below scales the polygon in place.
            polygon = new[] { (0.0, 0.0), (100.0, 0.0), (100.0, 100.0), (0.0, 100.0) };
        }
        else
        {
            var verts = Vertices(shape);
            if (verts == null)
            {
                return strokeReach;
            }

            // Ellipse-in-box fit for the aspect-held shapes.
            var (fx, fy) = FitScale(shape, drawW, drawH);
            polygon = new (double X, double Y)[verts.Length];
            for (int i = 0; i < verts.Length; i++)
            {
                polygon[i] = (50 + (verts[i].X - 50) * fx, 50 + (verts[i].Y - 50) * fy);
            }
        }

        // Percent coordinates are converted to box units before offsetting, so the offset is
        // measured in the same units as strokeW and the box, not in percent.
        for (int i = 0; i < polygon.Length; i++)
        {
            polygon[i] = (polygon[i].X * boxW / 100.0, polygon[i].Y * boxH / 100.0);
        }

        double reach = 0;
        foreach (var point in OffsetPolygon(polygon, offset))
        {
            // Overhang past any of the four walls, whichever is largest; points inside the box
            // give negative values and are ignored.
            reach = Math.Max(reach, Math.Max(Math.Max(-point.X, point.X - boxW), Math.Max(-point.Y, point.Y - boxH)));
        }

        // The floor here is 0, not strokeReach, for shapes that reach this line.
        return Math.Max(0, reach);
    }

    /// <summary>
    /// The half circle's inward offset: the ellipse axes shrunk by the insets (never below
    /// zero), the base line raised by <paramref name="insetY"/>, and the half-width where the
    /// inset ellipse meets the raised base.
    /// </summary>
    /// <returns>The inset ellipse axes and base line, the base half-width, and whether the
    /// inset is negative (concave regime).</returns>
    public static (double Rx, double Ry, double Cy, double OffX, bool Concave) OffsetHalfCircle(
        double rx, double ry, double cy, double insetX, double insetY)
    {
        double arx = Math.Max(0, rx - insetX);
        double ary = Math.Max(0, ry - insetY);
        // sin is the raised base's height above the inset centre as a fraction of the inset
        // vertical radius. The ellipse width there is arx·√(1 − sin²). A collapsed radius (ary 0)
        // forces sin to 1, so OffX is 0.
        double sin = ary > 0 ? Math.Clamp(insetY / ary, -1.0, 1.0) : 1.0;
        return (arx, ary, cy - insetY, arx * Math.Sqrt(1.0 - sin * sin), insetY < 0);
    }

    #endregion

    #region Detail List (Fill and Trace)

    /// <summary>
    /// The shape as a 0–1 <see cref="PolygonData"/> detail list — the engraving fill scanline
    /// intervals and any per-shape path's trace geometry, all assembled in one place, in the
    /// canonical element frame (<paramref name="element"/>'s regular flag as stored).
    /// <c>null</c> for <see cref="BlockShape.Custom"/> (the path's stored polygon is the
    /// geometry) and for any element not measured entirely in millimeters.
    /// </summary>
    public static PolygonData? ToUnitPolygon(CardElementData element)
    {
        if (element.BlockShape == BlockShape.Custom)
        {
            return null;
        }

        // All four lengths must be in millimetres because the corner radius is in millimetres and
        // is divided by the box sides.
        if (element.PositionX.Unit != LengthUnit.Millimeters
            || element.PositionY.Unit != LengthUnit.Millimeters
            || element.Width.Unit != LengthUnit.Millimeters
            || element.Height.Unit != LengthUnit.Millimeters)
        {
            return null;
        }

        return ToUnitPolygon(element.BlockShape, element.ShapeRegular,
            element.Width.Value, element.Height.Value, element.CornerRadiusMm, element.CornerStyle);
    }

    /// <summary>
    /// A shape as a 0–1 <see cref="PolygonData"/> detail list — pure geometry, no staleness
    /// gate — in the engraving frame of the <paramref name="regular"/> flag and the padded
    /// box <c>(boxWMm × boxHMm)</c>: a regular shape holds its draw aspect
    /// ellipse-in-box; a non-regular one stretches to the rectangle. <c>null</c> for
    /// <see cref="BlockShape.Custom"/> (its stored polygon is the geometry, not derived here).
    /// </summary>
    public static PolygonData? ToUnitPolygon(BlockShape shape, bool regular, float boxWMm, float boxHMm, float cornerRadiusMm, CornerStyle cornerStyle = CornerStyle.Rounded)
    {
        // Regular shapes fit their OWN aspect into the box (the renderer's FitScale) — exactly
        // what gets engraved; the stretched mode is the free (1 : 1) stencil path frame.
        double sx, sy;
        if (!regular)
        {
            // Stretched (free, 1:1) stencil frame: every shape fills the box.
            sx = sy = 1.0;
        }
        else
        {
            (sx, sy) = FitScale(shape, boxWMm, boxHMm);
        }

        float fsx = (float)sx, fsy = (float)sy;

        switch (shape)
        {
            case BlockShape.Rectangle:
                // With the corner radius set, the rectangle machines rounded or chamfered;
                // without it, the plain square.
                return cornerRadiusMm > 0f && boxWMm > 0f && boxHMm > 0f
                    ? cornerStyle == CornerStyle.Square
                        ? ChamferRectUnit(boxWMm, boxHMm, cornerRadiusMm)
                        : RoundedRectUnit(boxWMm, boxHMm, cornerRadiusMm)
                    : FromUnitPoints(new List<(float X, float Y)>
                    {
                        (0f, 0f), (1f, 0f), (1f, 1f), (0f, 1f),
                    });

            case BlockShape.Circle:
                return CircleUnit(fsx, fsy);

            case BlockShape.HalfCircle:
                // The stretched half circle uses the empty-box default, which becomes radii 0.5
                // and 1 and a base at 1, so it fills the unit box.
                var (rx, ry, cy) = regular ? HalfCircleEllipse(boxWMm, boxHMm) : HalfCircleEllipse(0, 0);
                return HalfCircleUnit((float)(rx / 100.0), (float)(ry / 100.0), (float)(cy / 100.0));

            default:
                var verts = Vertices(shape);
                if (verts == null)
                {
                    return null;
                }

                var pts = new List<(float X, float Y)>(verts.Length);
                foreach (var v in verts)
                {
                    // Percent vertices become 0–1 and are then scaled about the centre 0.5 by the
                    // fit factors.
                    pts.Add((Fit((float)(v.X / 100.0), fsx), Fit((float)(v.Y / 100.0), fsy)));
                }

                return FromUnitPoints(pts);
        }
    }

    /// <summary>
    /// Whether a closed polygon is, within trace tolerance, exactly the unit rectangle — so a
    /// detail path that traces it takes the rectangle fast path.
    /// </summary>
    public static bool RendersAsUnitRectangle(PolygonData poly)
    {
        if (poly?.Vertices == null || !poly.Closed || poly.Vertices.Count != 4)
        {
            return false; // 3- and 5+-vertex scans keep the polygon path
        }

        if (CutoutPathGeometry.IsSmoothPath(poly))
        {
            // A smooth rectangle only counts when every vertex is a sharp corner.
            for (int i = 0; i < 4; i++)
            {
                if (!VectorPathTools.IsCorner(poly, i))
                {
                    return false;
                }
            }
        }

        // Snaps to 0 or 1 within 0.001; anything else marks the polygon as not a unit rectangle.
        static int UnitEdge(float v) =>
            Math.Abs(v) <= 0.001f ? 0 : Math.Abs(v - 1f) <= 0.001f ? 1 : -1;

        int corners = 0;
        for (int i = 0; i < 4; i++)
        {
            // The vertices are stored relative to Position, so the test uses absolute coordinates.
            float absoluteX = poly.Position.x + poly.Vertices[i].x;
            float absoluteY = poly.Position.y + poly.Vertices[i].y;
            int ex = UnitEdge(absoluteX), ey = UnitEdge(absoluteY);
            if (ex < 0 || ey < 0)
            {
                return false;
            }

            // Each unit corner sets its own bit (ey·2 + ex). With four vertices, all four bits are
            // set only if every corner appears exactly once, so a repeated corner fails.
            corners |= 1 << (ey * 2 + ex);
        }

        return corners == 0b1111; // all four unit corners, whatever the order
    }

    /// <summary>
    /// Scales v about 0.5, e.g. v 0 with s 0.5 becomes 0.25.
    /// </summary>
    private static float Fit(float v, float s) => 0.5f + (v - 0.5f) * s;

    private static PolygonData FromUnitPoints(List<(float X, float Y)> pts)
    {
        float cx = 0, cy = 0;
        foreach (var (x, y) in pts)
        {
            cx += x;
            cy += y;
        }

        // The centre is the plain mean of the vertices, not the area centroid. An empty list would
        // divide by zero, and all callers here pass at least three points.
        cx /= pts.Count;
        cy /= pts.Count;
        var poly = new PolygonData { Position = new DORROVANVector2(cx, cy), Closed = true };
        foreach (var (x, y) in pts)
        {
            // Vertices are stored relative to Position; RendersAsUnitRectangle adds Position back.
            poly.Vertices.Add(new DORROVANVector2(x - cx, y - cy));
        }

        return poly;
    }

    /// <summary>Builds a smooth polygon from absolute tangent-modeled anchors.</summary>
    private static PolygonData FromSmoothUnitPoints(List<((float X, float Y) Point, PolygonTangentMode Mode, (float X, float Y) TangentOut, (float X, float Y) TangentIn)> pts)
    {
        float cx = 0, cy = 0;
        foreach (var ((x, y), _, _, _) in pts)
        {
            cx += x;
            cy += y;
        }

        cx /= pts.Count;
        cy /= pts.Count;
        var poly = new PolygonData
        {
            Position = new DORROVANVector2(cx, cy),
            Closed = true,
            Smooth = true,
            Tangents = new List<DORROVANVector2>(pts.Count),
            TangentsIn = new List<DORROVANVector2>(pts.Count),
            TangentModes = new List<int>(pts.Count),
        };
        foreach (var ((x, y), mode, tangentOut, tangentIn) in pts)
        {
            poly.Vertices.Add(new DORROVANVector2(x - cx, y - cy));
            // The tangents are stored as given, relative to the anchor, and are not shifted by the
            // centre.
            poly.Tangents.Add(new DORROVANVector2(tangentOut.X, tangentOut.Y));
            poly.TangentsIn.Add(new DORROVANVector2(tangentIn.X, tangentIn.Y));
            poly.TangentModes.Add((int)mode);
        }

        return poly;
    }

    private static PolygonData CircleUnit(float sx, float sy)
    {
        // Ellipse-in-box fit: a circle is inscribed in a non-square engraving window, so the
        // machined circle and the card element show the same undistorted ellipse.
        float rx = 0.5f * sx, ry = 0.5f * sy;
        // The ArcK handles along each axis make each quarter a cubic Bézier that approximates the
        // ellipse quadrant.
        float hx = ArcK * rx, hy = ArcK * ry;
        return FromSmoothUnitPoints(new List<((float X, float Y) Point, PolygonTangentMode Mode, (float X, float Y) TangentOut, (float X, float Y) TangentIn)>
        {
            ((0.5f, 0.5f - ry), PolygonTangentMode.Symmetric, (hx, 0), (-hx, 0)),
            ((0.5f + rx, 0.5f), PolygonTangentMode.Symmetric, (0, hy), (0, -hy)),
            ((0.5f, 0.5f + ry), PolygonTangentMode.Symmetric, (-hx, 0), (hx, 0)),
            ((0.5f - rx, 0.5f), PolygonTangentMode.Symmetric, (0, -hy), (0, hy)),
        });
    }

    private static PolygonData HalfCircleUnit(float rx, float ry, float baseY)
    {
        // Right angles at both base corners (Broken) — the straight base ends square off
        // exactly like the card element; the dome's top is tangent-smooth.
        float hx = ArcK * rx, hy = ArcK * ry;
        return FromSmoothUnitPoints(new List<((float X, float Y) Point, PolygonTangentMode Mode, (float X, float Y) TangentOut, (float X, float Y) TangentIn)>
        {
            ((0.5f - rx, baseY), PolygonTangentMode.Broken, (0f, -hy), (0f, 0f)),
            ((0.5f, baseY - ry), PolygonTangentMode.Symmetric, (hx, 0), (-hx, 0)),
            ((0.5f + rx, baseY), PolygonTangentMode.Broken, (0f, 0f), (0f, -hy)),
        });
    }

    private static PolygonData RoundedRectUnit(float boxWMm, float boxHMm, float radiusMm)
    {
        // Capped to both sides' halves so the quarter-circle corner sizes stay proportional
        // — the cap edge turns tangent-smooth into the arc, and the half-side corner value
        // produces the stadium (pill).
        float r = ClampCornerSizeMm(radiusMm, boxWMm, boxHMm);
        // Corner sizes are fractions of each side, so the unit-space corner is elliptical but is
        // circular in millimetres. A radius of 5 on a 40×20 box gives u 0.125 and w 0.25.
        float u = r / boxWMm, w = r / boxHMm;
        float hx = ArcK * u, hy = ArcK * w;
        return FromSmoothUnitPoints(new List<((float X, float Y) Point, PolygonTangentMode Mode, (float X, float Y) TangentOut, (float X, float Y) TangentIn)>
        {
            ((u, 0), PolygonTangentMode.Broken, (0, 0), (-hx, 0)),
            ((1 - u, 0), PolygonTangentMode.Broken, (hx, 0), (0, 0)),
            ((1, w), PolygonTangentMode.Broken, (0, 0), (0, -hy)),
            ((1, 1 - w), PolygonTangentMode.Broken, (0, hy), (0, 0)),
            ((1 - u, 1), PolygonTangentMode.Broken, (0, 0), (hx, 0)),
            ((u, 1), PolygonTangentMode.Broken, (-hx, 0), (0, 0)),
            ((0, 1 - w), PolygonTangentMode.Broken, (0, 0), (0, hy)),
            ((0, w), PolygonTangentMode.Broken, (0, -hy), (0, 0)),
        });
    }

    private static PolygonData ChamferRectUnit(float boxWMm, float boxHMm, float sizeMm)
    {
        // The square-cut rectangle: eight plain vertices around the chamfers, so every path
        // renders flat corners with no smooth arcs.
        float size = ClampCornerSizeMm(sizeMm, boxWMm, boxHMm);
        // The same clamp as the rounded corners, so a chamfer never crosses the side midpoint.
        float u = size / boxWMm, w = size / boxHMm;
        return FromUnitPoints(new List<(float X, float Y)>
        {
            (u, 0), (1 - u, 0), (1, w), (1, 1 - w), (1 - u, 1), (u, 1), (0, 1 - w), (0, w),
        });
    }

    /// <summary>
    /// The one shared cap on a corner size — rounded or square: half the smaller side, so at
    /// the cap two corners meet at the midpoint.
    /// </summary>
    public static float ClampCornerSizeMm(float sizeMm, float boxWMm, float boxHMm) => Math.Min(sizeMm, Math.Min(boxWMm, boxHMm) / 2f);
    #endregion
}
