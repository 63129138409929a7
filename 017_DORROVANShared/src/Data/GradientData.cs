using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace DORROVAN.Shared.Data
{
    /// <summary>
    /// Noise function selector for the Noise gradient style.
    /// </summary>
    public enum NoiseFunction
    {
        FBM        = 0,
        Multifractal = 1,
        Hetero     = 2,
        Hybrid     = 3,
        RidgedFBM  = 4,
        HTerrain   = 5,
    }

    /// <summary>
    /// Gradient fill style presets.
    /// </summary>
    public enum GradientFillStyle
    {
        Linear         = 0,
        Box            = 1,
        Circle         = 2,
        OvalHorizontal = 3,
        OvalVertical   = 4,
        Triangle       = 5,
        Diamond        = 6,
        Noise          = 7,
    }

    /// <summary>
    /// Gradient fill data for a <see cref="ColorEntryKind.Gradient"/> palette entry.
    /// Effective alpha of a stop is its <see cref="DORROVANColor.a"/> × <see cref="GradientStop.Opacity"/>.
    /// </summary>
    [Serializable]
    public class GradientData
    {
        /// <summary>Fill style of the gradient.</summary>
        public GradientFillStyle Style { get; set; }

        /// <summary>Gradient direction in degrees; defaults to 90.</summary>
        public float AngleDegrees { get; set; } = 90f;

        /// <summary>
        /// Spread of the stops around the center; clamped to [0.05, 4] when resolving render stops.
        /// </summary>
        public float Scale { get; set; } = 1f;

        public bool AlignOnLayer { get; set; } = true;

        /// <summary>Colored stops; see <see cref="GradientStopListOps.MinStops"/> and <see cref="GradientStopListOps.MaxStops"/>.</summary>
        public List<GradientStop> Stops { get; set; } = new List<GradientStop>();

        /// <summary>Flips stop position p→1−p when resolving render stops, leaving the
        /// authored stops untouched.</summary>
        public bool Invert { get; set; }

        /// <summary>Noise function (Noise style only).</summary>
        public NoiseFunction NoiseFn { get; set; }

        /// <summary>Noise strength (Noise style only).</summary>
        public float NoiseAmount { get; set; }

        /// <summary>Noise octave count (Noise style only).</summary>
        public int NoiseOctaves { get; set; } = 2;

        /// <summary>Noise scale (Noise style only).</summary>
        public float NoiseScale { get; set; } = 0.85f;

        /// <summary>
        /// Stable signature of every setting and stop that changes the rendered gradient.
        /// </summary>
        public string RenderFingerprint()
        {
            var inv = CultureInfo.InvariantCulture;
            var sb = new StringBuilder();
            // InvariantCulture and the round-trip R format keep the signature identical across
            // locales and exact to the last float bit.
            sb.Append((int)Style).Append(';')
              .Append(AngleDegrees.ToString("R", inv)).Append(';')
              .Append(Scale.ToString("R", inv)).Append(';')
              .Append(AlignOnLayer ? '1' : '0').Append(';')
              .Append(Invert ? '1' : '0').Append(';')
              .Append((int)NoiseFn).Append(';')
              .Append(NoiseAmount.ToString("R", inv)).Append(';')
              .Append(NoiseOctaves).Append(';')
              .Append(NoiseScale.ToString("R", inv));
            // Null stops are skipped, so a list containing nulls fingerprints the same as one
            // without them.
            if (Stops != null)
            {
                foreach (var stop in Stops)
                {
                    if (stop == null) continue;
                    // Opacity is recorded separately from alpha because the two multiply only at
                    // render time.
                    sb.Append('|')
                      .Append(stop.Position.ToString("R", inv)).Append(',')
                      .Append(stop.Color.r.ToString("R", inv)).Append(',')
                      .Append(stop.Color.g.ToString("R", inv)).Append(',')
                      .Append(stop.Color.b.ToString("R", inv)).Append(',')
                      .Append(stop.Color.a.ToString("R", inv)).Append(',')
                      .Append(stop.Opacity.ToString("R", inv));
                }
            }
            return sb.ToString();
        }

        /// <summary>
        /// CSS <c>linear-gradient(&lt;angle&gt;deg, ...)</c> angle, derived from
        /// <see cref="AngleDegrees"/>.
        /// </summary>
        public float CssAngleDegrees => 90f - AngleDegrees;

        /// <summary>
        /// Returns a render-ready stop list: opacity folded into <c>color.a</c>, Invert
        /// applied as p→1−p, sorted by position, and Scale spread applied as
        /// 0.5 + (p−0.5)×Scale. At Scale &gt; 1 stops pushed outside [0,1] are dropped and
        /// sampled end stops are added at both edges.
        /// </summary>
        public List<GradientStop> ResolveRenderStops()
        {
            var result = new List<GradientStop>();
            if (Stops == null || Stops.Count == 0)
                return result;

            var effective = new List<GradientStop>(Stops.Count);
            foreach (var stop in Stops)
            {
                if (stop == null) continue;
                // Invert runs before clamping, and out-of-range positions are pinned to the ends.
                var p = Math.Clamp(Invert ? (1f - stop.Position) : stop.Position, 0f, 1f);
                var col = stop.Color;
                // Opacity is folded into alpha here, so each emitted stop carries Opacity 1; e.g.
                // alpha 0.8 with opacity 0.5 becomes 0.4.
                var a = Math.Clamp(col.a * Math.Clamp(stop.Opacity, 0f, 1f), 0f, 1f);
                effective.Add(new GradientStop(new DORROVANColor(col.r, col.g, col.b, a), p, 1f));
            }

            var order = new int[effective.Count];
            for (var i = 0; i < order.Length; i++)
                order[i] = i;
            // Ties break on the original index, keeping coincident stops in authored order for
            // hard color edges.
            Array.Sort(order, (x, y) =>
            {
                var c = effective[x].Position.CompareTo(effective[y].Position);
                return c != 0 ? c : x.CompareTo(y);
            });
            var sorted = new List<GradientStop>(effective.Count);
            foreach (var idx in order)
                sorted.Add(effective[idx]);

            var scale = Math.Clamp(Scale, 0.05f, 4f);
            // A scale within 0.0001 of 1 returns the sorted list unchanged.
            if (Math.Abs(scale - 1f) < 0.0001f)
                return sorted;

            // Below 1 every stop shrinks toward the centre and stays inside [0,1], so none are
            // dropped; e.g. scale 0.5 maps 0 to 0.25 and 1 to 0.75.
            if (scale < 1f)
            {
                float Spread(float p) => 0.5f + (p - 0.5f) * scale;
                foreach (var stop in sorted)
                    result.Add(new GradientStop(stop.Color, Spread(stop.Position), 1f));
                return result;
            }

            // Maps an output edge back into source space; at scale 2 the edges 0 and 1 sample the
            // source at 0.25 and 0.75.
            float Inward(float u) => 0.5f + (u - 0.5f) / scale;
            var lead = GradientStopListOps.SampleAt(sorted, Inward(0f));
            // The sampled opacity is already 1 after folding, but multiplying keeps the edge alpha
            // consistent with SampleAt's output.
            result.Add(new GradientStop(new DORROVANColor(lead.color.r, lead.color.g, lead.color.b, lead.color.a * lead.opacity), 0f, 1f));
            foreach (var stop in sorted)
            {
                var pos = 0.5f + (stop.Position - 0.5f) * scale;
                // Stops landing exactly on or beyond an edge are dropped because the sampled end
                // stops already cover 0 and 1.
                if (pos <= 0f || pos >= 1f) continue;
                result.Add(new GradientStop(stop.Color, pos, 1f));
            }
            var tail = GradientStopListOps.SampleAt(sorted, Inward(1f));
            result.Add(new GradientStop(new DORROVANColor(tail.color.r, tail.color.g, tail.color.b, tail.color.a * tail.opacity), 1f, 1f));
            return result;
        }

        /// <summary>Creates the starter black→white gradient.</summary>
        public static GradientData Default()
        {
            return new GradientData
            {
                Stops = new List<GradientStop>
                {
                    new GradientStop(new DORROVANColor(0f, 0f, 0f, 1f), 0f, 1f),
                    new GradientStop(new DORROVANColor(1f, 1f, 1f, 1f), 1f, 1f),
                },
            };
        }
    }

    /// <summary>
    /// One gradient stop. <see cref="Position"/> is 0..1 along the gradient
    /// axis; <see cref="Opacity"/> multiplies <see cref="DORROVANColor.a"/> to give the
    /// effective alpha.
    /// </summary>
    [Serializable]
    public class GradientStop
    {
        public DORROVANColor Color { get; set; }
        public float Position { get; set; }
        public float Opacity { get; set; }

        /// <summary>
        /// The parameterless constructor gives opaque white at position 0, presumably for
        /// deserializers that need a default.
        /// </summary>
        public GradientStop() { Color = new DORROVANColor(1f, 1f, 1f, 1f); Position = 0f; Opacity = 1f; }
        public GradientStop(DORROVANColor color, float position, float opacity = 1f)
        {
            Color = color;
            Position = position;
            Opacity = opacity;
        }
    }

    /// <summary>
    /// Stop list operations: positions in [0,1], sorted ascending, at least two stops.
    /// </summary>
    public static class GradientStopListOps
    {
        /// <summary>Minimum number of stops.</summary>
        public const int MinStops = 2;

        /// <summary>Maximum number of stops per gradient.</summary>
        public const int MaxStops = 16;

        /// <summary>Effective color/opacity at a 0..1 position, clamping outside the outermost stops.</summary>
        public static (DORROVANColor color, float opacity) SampleAt(
            IReadOnlyList<GradientStop> stops, float position)
        {
            // With no stops, sampling yields opaque black at full opacity rather than throwing.
            if (stops == null || stops.Count == 0)
                return (new DORROVANColor(0f, 0f, 0f, 1f), 1f);

            position = Math.Clamp(position, 0f, 1f);

            // Defensive re-sort so malformed input still samples deterministically.
            var indices = SortedIndices(stops);

            var first = stops[indices[0]];
            var last = stops[indices[indices.Length - 1]];
            // Positions before the first or after the last stop take that end stop's color
            // unchanged.
            if (position <= first.Position)
                return (first.Color, first.Opacity);
            if (position >= last.Position)
                return (last.Color, last.Opacity);

            for (var i = 0; i < indices.Length - 1; i++)
            {
                var a = stops[indices[i]];
                var b = stops[indices[i + 1]];
                // Only the first segment containing the position is used, so at a shared position
                // the earlier stop pair wins.
                if (position < a.Position || position > b.Position)
                    continue;

                var span = b.Position - a.Position;
                // Zero-width segments from coincident stops take the later stop's color, avoiding
                // division by zero.
                var t = span <= 0f ? 1f : (position - a.Position) / span;
                var color = Lerp(a.Color, b.Color, t);
                var opacity = a.Opacity + (b.Opacity - a.Opacity) * t;
                return (color, opacity);
            }

            return (last.Color, last.Opacity);
        }

        /// <summary>Inserts a stop at <paramref name="position"/>; no-op at <see cref="MaxStops"/>.</summary>
        public static int AddStop(List<GradientStop> stops, float position)
        {
            // Returns -1 when the list is null or already holds MaxStops.
            if (stops == null || stops.Count >= MaxStops) return -1;
            position = Math.Clamp(position, 0f, 1f);
            // Color is sampled before sorting; SampleAt sorts its own index copy, so the result
            // does not depend on the list order.
            var (color, opacity) = SampleAt(stops, position);
            SortInPlace(stops);
            // The new stop goes after any existing stops at the same position.
            var insertAt = stops.FindIndex(s => s.Position > position);
            if (insertAt < 0) insertAt = stops.Count;
            stops.Insert(insertAt, new GradientStop(color, position, opacity));
            return insertAt;
        }

        /// <summary>Removes a stop; no-op at <see cref="MinStops"/> or below.</summary>
        public static bool RemoveStop(List<GradientStop> stops, int index)
        {
            if (stops == null || index < 0 || index >= stops.Count) return false;
            // Refuses to drop below MinStops so the gradient always keeps two endpoints.
            if (stops.Count <= MinStops) return false;
            stops.RemoveAt(index);
            return true;
        }

        /// <summary>Moves a stop and resorts; returns the stop's index after the move.</summary>
        public static int MoveStop(List<GradientStop> stops, int index, float position)
        {
            if (stops == null || index < 0 || index >= stops.Count) return -1;
            stops[index].Position = Math.Clamp(position, 0f, 1f);
            // The reference is captured before sorting so its new index can be found afterwards.
            var moved = stops[index];
            SortInPlace(stops);
            return stops.IndexOf(moved);
        }

        private static void SortInPlace(List<GradientStop> stops)
        {
            var indices = SortedIndices(stops);
            var sorted = new GradientStop[indices.Length];
            for (var i = 0; i < indices.Length; i++)
                sorted[i] = stops[indices[i]];
            // Sorting happens into a copy first because the index comparer reads the list while
            // sorting.
            stops.Clear();
            stops.AddRange(sorted);
        }

        private static int[] SortedIndices(IReadOnlyList<GradientStop> stops)
        {
            var indices = new int[stops.Count];
            for (var i = 0; i < indices.Length; i++) indices[i] = i;
            Array.Sort(indices, (x, y) =>
            {
                var c = stops[x].Position.CompareTo(stops[y].Position);
                // Index tiebreak makes the sort stable, which Array.Sort alone does not guarantee.
                return c != 0 ? c : x.CompareTo(y);
            });
            return indices;
        }

        private static DORROVANColor Lerp(DORROVANColor a, DORROVANColor b, float t)
        {
            return new DORROVANColor(
                a.r + (b.r - a.r) * t,
                a.g + (b.g - a.g) * t,
                a.b + (b.b - a.b) * t,
                a.a + (b.a - a.a) * t);
        }
    }
}
