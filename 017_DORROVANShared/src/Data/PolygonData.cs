using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;

namespace DORROVAN.Shared.Data
{
    /// <summary>
    /// Vertex and tangent data live in parallel lists indexed by vertex; every edit must keep them
    /// aligned or tangent lookups shift onto the wrong vertex.
    /// </summary>
    [Serializable]
    public class PolygonData : ShapeData
    {
        /// <summary>
        /// Path vertices in normalized card coordinates (0-1). X right, Y down from top-left.
        /// Line segments: pairs (P0-P1), (P1-P2)... If not Closed, last vertex does not connect to first.
        /// </summary>
        public List<DORROVANVector2> Vertices = new List<DORROVANVector2>();

        /// <summary>If true, path is closed (last connects to first).</summary>
        public bool Closed = true;

        /// <summary>
        /// If true, path segments (including last to first when Closed) use cubic Bezier with tangent handles.
        /// </summary>
        public bool Smooth;

        /// <summary>Per-vertex outgoing (right) tangent. Length should equal Vertices.Count when Smooth. Zero = use auto.</summary>
        public List<DORROVANVector2>? Tangents;

        /// <summary>Per-vertex incoming (left) tangent for Broken mode. Null for non-Broken vertices (derived as -Tangents).</summary>
        public List<DORROVANVector2>? TangentsIn;

        /// <summary>Per-vertex tangent mode. Auto = derived from neighbors; Symmetric = Tangents[i] linked with -Tangents[i]; Broken = both handles stored independently.</summary>
        public List<int>? TangentModes;


        public PolygonData()
        {
        }

        public override ShapeData Clone()
        {
            var c = new PolygonData();
            CopyBaseFieldsTo(c);
            // Lists are copied so editing the clone never changes this shape's vertices; the
            // vector elements themselves are copied as they are stored.
            c.Vertices = new List<DORROVANVector2>(Vertices);
            c.Closed = Closed;
            c.Smooth = Smooth;
            c.Tangents = Tangents != null ? new List<DORROVANVector2>(Tangents) : null;
            c.TangentsIn = TangentsIn != null ? new List<DORROVANVector2>(TangentsIn) : null;
            c.TangentModes = TangentModes != null ? new List<int>(TangentModes) : null;
            return c;
        }

        /// <summary>Returns the tangent mode for vertex i. Handles legacy data (Tangents present, TangentModes null).</summary>
        public PolygonTangentMode GetTangentMode(int i)
        {
            // Indexes past the end of TangentModes fall through to the legacy check instead of
            // throwing.
            if (TangentModes != null && i < TangentModes.Count)
                return (PolygonTangentMode)TangentModes[i];
            // Legacy path: Tangents present but TangentModes missing
            if (Tangents != null && i < Tangents.Count && (Tangents[i].x != 0f || Tangents[i].y != 0f))
                return PolygonTangentMode.Symmetric;
            // A zero stored tangent, or no tangent data at all, means Auto.
            return PolygonTangentMode.Auto;
        }

        /// <summary>Computes the auto outgoing tangent for vertex i using Catmull-Rom style (wrap at boundaries).</summary>
        public DORROVANVector2 GetAutoTangent(int i)
        {
            int n = Vertices.Count;
            if (!Closed)
            {
                // Open curve: ends get segment-length/3 (not zero).
                if (n < 2) return DORROVANVector2.Zero;
                // With an open curve the first vertex takes one third of its first segment; for
                // (0,0) to (0.3,0.6) that is (0.1,0.2).
                if (i <= 0)
                    return new DORROVANVector2(
                        (Vertices[1].x - Vertices[0].x) / 3f,
                        (Vertices[1].y - Vertices[0].y) / 3f);
                if (i >= n - 1)
                    return new DORROVANVector2(
                        (Vertices[n - 1].x - Vertices[n - 2].x) / 3f,
                        (Vertices[n - 1].y - Vertices[n - 2].y) / 3f);
            }
            // The double modulo keeps i = 0 wrapping to the last vertex, since C# % keeps the sign
            // of a negative dividend.
            var prev = Vertices[((i - 1) % n + n) % n];
            var next = Vertices[(i + 1) % n];
            // The neighbour span divided by 6 gives the handle; neighbours at (0,0) and (0.6,0.3)
            // give (0.1,0.05).
            return new DORROVANVector2(
                (next.x - prev.x) / 6f,
                (next.y - prev.y) / 6f);
        }

        /// <summary>Returns the resolved outgoing tangent for vertex i (auto-resolved when mode is Auto).</summary>
        public DORROVANVector2 GetEffectiveOut(int i)
        {
            if (GetTangentMode(i) == PolygonTangentMode.Auto)
                return GetAutoTangent(i);
            // A Symmetric or Broken mode with no stored tangent still yields a usable handle
            // rather than throwing.
            if (Tangents == null || i >= Tangents.Count) return GetAutoTangent(i);
            return Tangents[i];
        }

        /// <summary>Returns the resolved incoming tangent for vertex i (-Out for symmetric/auto, TangentsIn for broken).</summary>
        public DORROVANVector2 GetEffectiveIn(int i)
        {
            if (GetTangentMode(i) == PolygonTangentMode.Broken)
            {
                // A Broken vertex with no incoming handle stored gets a zero handle, not the
                // negated outgoing one.
                if (TangentsIn == null || i >= TangentsIn.Count) return DORROVANVector2.Zero;
                return TangentsIn[i];
            }
            var tOut = GetEffectiveOut(i);
            return new DORROVANVector2(-tOut.x, -tOut.y);
        }

        /// <summary>Insert a vertex and its tangent data at index i in all parallel lists.</summary>
        public void InsertVertexAt(int index, DORROVANVector2 vertex)
        {
            Vertices.Insert(index, vertex);
            // Tangent lists shorter than index are left alone, so they can stay shorter than
            // Vertices; EnsureTangentCapacity pads them later.
            if (Tangents != null && Tangents.Count >= index)
                Tangents.Insert(index, DORROVANVector2.Zero);
            if (TangentsIn != null && TangentsIn.Count >= index)
                TangentsIn.Insert(index, DORROVANVector2.Zero);
            if (TangentModes != null && TangentModes.Count >= index)
                TangentModes.Insert(index, (int)PolygonTangentMode.Auto);
        }

        /// <summary>Remove vertex and its tangent data at index i from all parallel lists.</summary>
        public void RemoveVertexAt(int index)
        {
            // Vertices.RemoveAt throws on a bad index before any tangent list is touched, so the
            // lists are never left half-edited.
            Vertices.RemoveAt(index);
            if (Tangents != null && index < Tangents.Count) Tangents.RemoveAt(index);
            if (TangentsIn != null && index < TangentsIn.Count) TangentsIn.RemoveAt(index);
            if (TangentModes != null && index < TangentModes.Count) TangentModes.RemoveAt(index);
        }
        /// <summary>
        /// Pads every tangent list to Vertices.Count; existing entries are never changed, only
        /// appended to.
        /// </summary>
        public void EnsureTangentCapacity()
        {
            if (Tangents == null) Tangents = new List<DORROVANVector2>();
            if (TangentsIn == null) TangentsIn = new List<DORROVANVector2>();
            if (TangentModes == null) TangentModes = new List<int>();
            while (Tangents.Count < Vertices.Count)
                Tangents.Add(DORROVANVector2.Zero);
            while (TangentsIn.Count < Vertices.Count)
                TangentsIn.Add(DORROVANVector2.Zero);
            while (TangentModes.Count < Vertices.Count)
            {
                int i = TangentModes.Count;
                // Tangents has already been padded above, so index i is always valid here.
                var t = Tangents[i];
                bool hasLegacyTangent = t.x != 0f || t.y != 0f;
                // A nonzero tangent without a mode is treated as Symmetric, matching
                // GetTangentMode's legacy rule.
                TangentModes.Add(hasLegacyTangent ? (int)PolygonTangentMode.Symmetric : (int)PolygonTangentMode.Auto);
            }
        }
    }
}
