using System;
using System.Collections.Generic;
using DORROVAN.Shared.Data;

namespace DORROVAN.Shared.Geometry
{
    /// <summary>
    /// Converts pen anchors and freehand point lists into smooth PolygonData paths, and switches
    /// single anchors between corner, symmetric and auto tangent modes.
    /// </summary>
    public static class VectorPathTools
    {
        // Handles shorter than this (mm) are noise from snapping or jitter.
        private const float HandleEpsilonMm = 0.0001f;
        // Chords shorter than this (mm^2) are pure noise; treat them as a point lying on the previous.
        private const float DegenerateChordMm2 = 1e-12f;

        public readonly record struct PenAnchor(DORROVANVector2 PointMm, DORROVANVector2 OutHandleMm, bool Corner);

        /// <summary>
        /// Null or empty input still gives a usable empty path with the requested Closed flag
        /// rather than null.
        /// </summary>
        public static PolygonData FromAnchors(IReadOnlyList<PenAnchor> anchorsMm, bool closed = true)
        {
            if (anchorsMm == null || anchorsMm.Count == 0)
                return new PolygonData{ Closed = closed, Smooth = true };

            int n = anchorsMm.Count;
            var pts = new List<DORROVANVector2>(n);
            for (int i = 0; i < n; i++) pts.Add(anchorsMm[i].PointMm);

            var poly = CutoutPathGeometry.PolygonFromPoints(pts);
            poly.Closed = closed;
            poly.Smooth = true;
            // Tangent arrays must match the vertex count before the per-anchor loop writes into
            // them by index.
            poly.EnsureTangentCapacity();

            for (int j = 0; j < n; j++)
            {
                var a = anchorsMm[j];
                if (a.Corner) MakeCorner(poly, j);
                else SetSymmetric(poly, j, a.OutHandleMm);
            }
            return poly;
        }

        // Ramer-Douglas-Peucker decimation; endpoints always survive. Fewer than 3 points or a non-positive
        // tolerance return an unchanged copy.
        public static List<DORROVANVector2> Simplify(IReadOnlyList<DORROVANVector2> pointsMm, float toleranceMm)
        {
            if (pointsMm == null) return new List<DORROVANVector2>();
            int n = pointsMm.Count;
            if (n < 3 || toleranceMm <= 0f)
            {
                var unchanged = new List<DORROVANVector2>(n);
                for (int i = 0; i < n; i++) unchanged.Add(pointsMm[i]);
                return unchanged;
            }

            bool[] keep = new bool[n];
            keep[0] = true;
            keep[n - 1] = true;
            var stack = new Stack<(int A, int B)>();
            stack.Push((0, n - 1));
            while (stack.Count > 0)
            {
                var (a, b) = stack.Pop();
                if (b <= a + 1) continue;
                var p0 = pointsMm[a];
                var p1 = pointsMm[b];
                float dx = p1.x - p0.x, dy = p1.y - p0.y;
                float len2 = dx * dx + dy * dy;
                // When the chord's endpoints coincide, perpendicular distance is undefined, so
                // plain distance from the start point is used instead.
                bool degenerate = len2 <= DegenerateChordMm2;
                float invLen = degenerate ? 0f : 1f / MathF.Sqrt(len2);
                float worst = -1f;
                int worstIndex = -1;
                for (int k = a + 1; k < b; k++)
                {
                    var p = pointsMm[k];
                    float px = p.x - p0.x, py = p.y - p0.y;
                    // Cross product over chord length gives perpendicular distance; e.g. chord
                    // (0,0)-(4,0) and point (2,3) give |2*0-3*4|/4 = 3.
                    float dist = degenerate ? MathF.Sqrt(px * px + py * py) : MathF.Abs(px * dy - py * dx) * invLen;
                    if (dist > worst)
                    {
                        worst = dist;
                        worstIndex = k;
                    }
                }

                // Only a point strictly beyond tolerance splits the span; otherwise every interior
                // point of the span is dropped.
                if (worstIndex >= 0 && worst > toleranceMm)
                {
                    keep[worstIndex] = true;
                    stack.Push((a, worstIndex));
                    stack.Push((worstIndex, b));
                }
            }

            var simplified = new List<DORROVANVector2>();
            for (int i = 0; i < n; i++) if (keep[i]) simplified.Add(pointsMm[i]);
            return simplified;
        }

        // Finger/ink strokes: decimate, turn every kept point into a symmetric anchor with Catmull-Rom handles,
        // and mark anchors whose turn between the incoming/outgoing chords exceeds cornerAngleDeg as hard corners.
        public static PolygonData FitFreehand(IReadOnlyList<DORROVANVector2> pointsMm, float toleranceMm, float cornerAngleDeg = 60f, bool closed = true)
        {
            // A closed shape needs at least a triangle; an open stroke needs one segment.
            int minPoints = closed ? 3 : 2;
            if (pointsMm == null || pointsMm.Count < minPoints) return null;

            var kept = Simplify(pointsMm, toleranceMm);

            if (closed)
            {
                // A closing point that lands back on the start would duplicate the first anchor,
                // so it is dropped; the epsilon floor still catches exact repeats when tolerance
                // is tiny.
                float endpointTolerance = MathF.Max(toleranceMm, HandleEpsilonMm);
                if (kept.Count >= 2 && (kept[kept.Count - 1] - kept[0]).Magnitude <= endpointTolerance)
                    kept.RemoveAt(kept.Count - 1);
            }

            int count = kept.Count;
            // Decimation and endpoint merging can shrink the list below the minimum, so the count
            // is checked again.
            if (count < minPoints) return null;

            var anchors = new List<PenAnchor>(count);
            for (int i = 0; i < count; i++)
            {
                var p = kept[i];
                if (!closed && (i == 0 || i == count - 1))
                {
                    // The first and last open-path anchors have no neighbor on their outer side, so their handle
                    // is a third of the single adjacent chord.
                    DORROVANVector2 outHandle = i == 0 ? (kept[1] - kept[0]) / 3f : (kept[count - 1] - kept[count - 2]) / 3f;
                    anchors.Add(new PenAnchor(p, outHandle, false));
                    continue;
                }

                // Wrap-around neighbors are used only on closed paths, because open-path ends are
                // handled above.
                var prev = kept[(i - 1 + count) % count];
                var next = kept[(i + 1) % count];
                bool corner = TurnAngleDeg(p - prev, next - p) > cornerAngleDeg;
                // Catmull-Rom out-handle is (next - prev) / 6; e.g. prev (0,0), next (6,0) gives
                // handle (1,0).
                anchors.Add(new PenAnchor(p, corner ? DORROVANVector2.Zero : (next - prev) / 6f, corner));
            }
            return FromAnchors(anchors, closed);
        }

        // ---------- Convert Point tools ----------
        // A Corner anchor has both effective handles at zero. Don't key off the stored mode alone: paths can
        // carry explicit zero handles under a smooth mode.
        public static bool IsCorner(PolygonData poly, int index)
        {
            if (!InRange(poly, index)) return false;
            return poly.GetEffectiveOut(index).Magnitude <= HandleEpsilonMm
                && poly.GetEffectiveIn(index).Magnitude <= HandleEpsilonMm;
        }

        public static void MakeCorner(PolygonData poly, int index)
        {
            if (!InRange(poly, index)) return;
            poly.EnsureTangentCapacity();
            poly.TangentModes[index] = 2; // corner
            poly.Tangents[index] = DORROVANVector2.Zero;
            poly.TangentsIn[index] = DORROVANVector2.Zero;
        }

        // Adopt the "ideal" tangent: keep what is stored if present, otherwise the auto tangent, then mirror it.
        public static void MakeSmooth(PolygonData poly, int index)
        {
            if (!InRange(poly, index)) return;
            poly.EnsureTangentCapacity();
            var handle = poly.GetEffectiveOut(index);
            // A near-zero stored handle would leave the anchor looking like a corner, so the
            // computed auto tangent is used in its place.
            if (handle.Magnitude <= HandleEpsilonMm) handle = poly.GetAutoTangent(index);
            SetSymmetric(poly, index, handle);
        }

        public static void SetSymmetric(PolygonData poly, int index, DORROVANVector2 outHandleMm)
        {
            if (!InRange(poly, index)) return;
            poly.EnsureTangentCapacity();
            poly.TangentModes[index] = 1; // symmetric
            poly.Tangents[index] = outHandleMm;
            // In symmetric mode the in-handle is cleared, so only the out-handle is stored for the
            // anchor.
            poly.TangentsIn[index] = DORROVANVector2.Zero;
        }

        // "Smooth out" path operation: selected anchors revert to auto tangents.
        public static void SmoothAnchors(PolygonData poly, IEnumerable<int> indices)
        {
            if (poly == null || poly.Vertices == null || indices == null) return;
            // Auto tangents only take effect on a smooth path, so the flag is forced on first.
            poly.Smooth = true;
            poly.EnsureTangentCapacity();
            var tangents = poly.Tangents;
            var tangentsIn = poly.TangentsIn;
            var modes = poly.TangentModes;
            foreach (int i in indices)
            {
                // Out-of-range indices are skipped silently, so a stale selection cannot throw.
                if (i < 0 || i >= poly.Vertices.Count) continue;
                modes[i] = 0; // smooth (auto)
                tangents[i] = DORROVANVector2.Zero;
                tangentsIn[i] = DORROVANVector2.Zero;
            }
        }

        // Lifts a direct-vertex polygon onto the smooth path model with every vertex as a corner, so its shape
        // stays unchanged.
        public static void RaiseSmoothKeepingCorners(PolygonData poly)
        {
            if (poly == null || poly.Vertices == null) return;
            // Paths that are already smooth keep their existing tangents.
            if (CutoutPathGeometry.IsSmoothPath(poly)) return;
            for (int i = 0; i < poly.Vertices.Count; i++) MakeCorner(poly, i);
            poly.Smooth = true;
        }

        private static float TurnAngleDeg(DORROVANVector2 incoming, DORROVANVector2 outgoing)
        {
            float im = incoming.Magnitude;
            float om = outgoing.Magnitude;
            // A near-zero chord has no direction, so it counts as no turn and never produces a
            // corner.
            if (im <= HandleEpsilonMm || om <= HandleEpsilonMm) return 0f;
            float cos = (incoming.x * outgoing.x + incoming.y * outgoing.y) / (im * om);
            // Rounding can push the cosine just past ±1, which would make Acos return NaN, so it
            // is clamped first.
            return (float)(Math.Acos(Math.Clamp(cos, -1f, 1f)) * (180.0 / Math.PI));
        }

        private static bool InRange(PolygonData poly, int index)
            => poly != null && poly.Vertices != null && index >= 0 && index < poly.Vertices.Count;
    }
}
