/*
 * Describes a rectangular ring of track spaces and turns it into positioned cells in play order.
 * The fields set the geometry (side counts, cell and corner sizes, gap), the direction of play,
 * the styling and the template bindings. Overrides and Faces adjust single spaces by logical
 * index. Advance and Resolve call Validate first. Resolve lays the ring out physically, renumbers
 * it from the start corner, and then applies templates, scale, rotation and faces to each space.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Newtonsoft.Json;
using DORROVAN.Shared.Models;
using J=System.Text.Json.Serialization.JsonIgnoreAttribute;

namespace DORROVAN.Shared.Data
{
    public sealed class TrackSettings
    {
        /// <summary>
        /// Validate caps Count at this value. For example, 254 cells per side would give 1020
        /// spaces and is rejected.
        /// </summary>
        public const int MaxSpaces = 512;
        /// <summary>
        /// These count the non-corner spaces per side. The defaults give 2*29+2*19+4 = 100 spaces.
        /// </summary>
        public int HorizontalCount=29, VerticalCount=19;
        /// <summary>
        /// CellWidthMm runs along the track and CellDepthMm runs inward from the edge. Validate
        /// requires CornerMm to be at least CellDepthMm.
        /// </summary>
        public float CellWidthMm=20, CellDepthMm=20, CornerMm=40, GapMm;
        public int MaxMarkers=8;
        /// <summary>
        /// Sets the corner where logical index 0 lies: 0 is bottom-left, 1 top-left, 2 top-right
        /// and 3 bottom-right, as Resolve lays them out.
        /// </summary>
        public int StartCorner;
        /// <summary>
        /// With InwardArtwork set, each side gets its own rotation (left 90, top 180, right 270,
        /// bottom 0). Without it, every cell gets 0 unless an override sets a rotation.
        /// </summary>
        public bool Reverse,InwardArtwork;
        public bool CellFrameEnabled=true;
        public string CellStrokeHex="#637584";
        public float CellStrokeWidthMm=.2f;
        public string DeckDefinitionCatalogUid="";
        public string DeckDefinitionEnvelopePath="";
        public string CornerDeckDefinitionEnvelopePath="";
        public float CellRadiusPct;
        public string ScoreKeywordId="";
        public string DefaultTemplateId="";
        public string CornerTemplateId="";
        public string MilestoneTemplateId="";
        /// <summary>
        /// Every MilestoneEvery-th logical index, including 0, is a milestone. A value of 0 turns
        /// milestones off.
        /// </summary>
        public int MilestoneEvery=10;
        /// <summary>
        /// Keys are logical indices, counted after StartCorner and Reverse are applied.
        /// </summary>
        public Dictionary<int, TrackSpaceOverride> Overrides=new Dictionary<int, TrackSpaceOverride>();
        /// <summary>
        /// Neither Newtonsoft nor System.Text.Json serializes these fields.
        /// </summary>
        [JsonIgnore][J]public Dictionary<int, string> Faces=new Dictionary<int, string>();
        [JsonIgnore][J]public float ArtworkPixelsPerMm;

        public static TrackSettings PropertyBoard()
        {
            // Gives 40 spaces and a 2*50+9*30 = 370 mm square board.
            return new TrackSettings { HorizontalCount = 9, VerticalCount = 9, CellWidthMm = 30, CellDepthMm = 50, CornerMm = 50, StartCorner = 3, InwardArtwork = true };
        }
        /// <summary>
        /// Checked arithmetic throws OverflowException instead of wrapping around.
        /// </summary>
        [JsonIgnore] public int Count => checked(2 * HorizontalCount + 2 * VerticalCount + 4);
        /// <summary>
        /// For the defaults this gives 2*40+29*20+30*0 = 660 mm.
        /// </summary>
        [JsonIgnore] public float WidthMm => 2 * CornerMm + HorizontalCount * CellWidthMm + (HorizontalCount + 1) * GapMm;
        [JsonIgnore] public float HeightMm => 2 * CornerMm + VerticalCount * CellWidthMm + (VerticalCount + 1) * GapMm;
        public void Validate()
        {
            // Throws a single ArgumentException on any failure. Side counts must be 1–254 with a
            // total of at most MaxSpaces; the total is summed in long so it cannot overflow. Sizes
            // must be finite, stroke and radius must be in range, the stroke colour must be '#'
            // plus six hex digits, and strings and maps must be non-null. Override keys must lie
            // in [0, Count), and each override's SizePercent must be 10–100.
            if (HorizontalCount<1 || VerticalCount<1 || HorizontalCount>254 || VerticalCount>254 || 2L*HorizontalCount+2L*VerticalCount+4>MaxSpaces || !float.IsFinite(CellWidthMm) || !float.IsFinite(CellDepthMm) || !float.IsFinite(CornerMm) || !float.IsFinite(GapMm) || CellWidthMm<=0 || CellDepthMm<=0 || CornerMm<CellDepthMm || GapMm<0 || !float.IsFinite(WidthMm) || !float.IsFinite(HeightMm) || WidthMm>10000 || HeightMm>10000 || !float.IsFinite(CellStrokeWidthMm) || CellStrokeWidthMm<0 || CellStrokeWidthMm>20 || !float.IsFinite(CellRadiusPct) || CellRadiusPct<0 || CellRadiusPct>50 || CellStrokeHex==null || CellStrokeHex.Length!=7 || CellStrokeHex[0]!='#' || !CellStrokeHex.Skip(1).All(Uri.IsHexDigit) || StartCorner<0 || StartCorner>3 || MaxMarkers<1 || MaxMarkers>100 || MilestoneEvery<0 || DefaultTemplateId==null || CornerTemplateId==null || MilestoneTemplateId==null || CornerDeckDefinitionEnvelopePath==null || DeckDefinitionCatalogUid==null || DeckDefinitionEnvelopePath==null || ScoreKeywordId==null || Overrides==null || Faces==null || Overrides.Any(p=>p.Key<0 || p.Key>=Count || p.Value==null || p.Value.Values==null || p.Value.TemplateId==null || p.Value.DeckDefinitionEnvelopePath==null || p.Value.Values.Any(v=>v==null) || !float.IsFinite(p.Value.SizePercent) || p.Value.SizePercent<10 || p.Value.SizePercent>100 || (p.Value.Rotation!=null && !float.IsFinite(p.Value.Rotation.Value)))) throw new ArgumentException("Invalid track geometry or space settings.");
        }
        /// <summary>
        /// Wraps around in either direction. With 40 spaces, index 2 and delta -5 give (-3 % 40 +
        /// 40) % 40 = 37.
        /// </summary>
        public int Advance(int index, int delta) { Validate(); return (int)(((long)index + (long)delta) % Count + Count) % Count; }
        public IReadOnlyList<CardValueEntry> ValuesFor(int index, string scoreKeywordId)
        {
            if (index < 0 || index >= Count || string.IsNullOrEmpty(scoreKeywordId)) throw new ArgumentException("Invalid track binding.");
            // Drops any override value bound to the score keyword, by either KeywordId or
            // BindingId, so the appended entry is the only one.
            var list = Overrides.TryGetValue(index, out var o) ? o.Values.Where(v=>v.KeywordId != scoreKeywordId && v.BindingId != scoreKeywordId).Select(v => new CardValueEntry(v.BindingId, v.KeywordId, v.KeywordValueId, v.Raw, v.Label)).ToList() : new List<CardValueEntry>();
            // The score entry's raw value and label are the index in invariant culture, for
            // example "7".
            string s = index.ToString(CultureInfo.InvariantCulture); list.Add(new CardValueEntry(scoreKeywordId, scoreKeywordId, "", s, s)); return list;
        }
        public List<TrackCell> Resolve()
        {
            Validate();
            var physical = new List<TrackCell>(Count);
            float journeyWidth = WidthMm;
            float journeyHeight = HeightMm;
            float corner = CornerMm;
            float cellWidth = CellWidthMm;
            float cellDepth = CellDepthMm;
            float gap = GapMm;
            Action<float,float,float,float,int,float> add = (x,y,cw,ch,cornerIndex,rotation) =>
                physical.Add(new TrackCell { X = x, Y = y, W = cw, H = ch, Corner = cornerIndex, Rotation = InwardArtwork ? rotation : 0 });
            // The physical order starts at the bottom-left corner, goes up the left side, across
            // the top, down the right side and back along the bottom.
            add(0, journeyHeight - corner, corner, corner, 0, 90f);
            for (int i = 0; i < VerticalCount; i++) add(0, journeyHeight - corner - gap - cellWidth - i * (cellWidth + gap), cellDepth, cellWidth, -1, 90f);
            add(0, 0, corner, corner, 1, 180f);
            for (int i = 0; i < HorizontalCount; i++) add(corner + gap + i * (cellWidth + gap), 0, cellWidth, cellDepth, -1, 180f);
            add(journeyWidth - corner, 0, corner, corner, 2, 270f);
            for (int i = 0; i < VerticalCount; i++) add(journeyWidth - cellDepth, corner + gap + i * (cellWidth + gap), cellDepth, cellWidth, -1, 270f);
            add(journeyWidth - corner, journeyHeight - corner, corner, corner, 3, 0f);
            for (int i = 0; i < HorizontalCount; i++) add(journeyWidth - corner - gap - cellWidth - i * (cellWidth + gap), journeyHeight - cellDepth, cellWidth, cellDepth, -1, 0f);

            // On the 9-by-9 board, corner 3 is at physical position 30. Logical 1 is then position
            // 31 and logical 10 wraps to 0; with Reverse set, logical 1 is position 29.
            int first = physical.FindIndex(cell => cell.Corner == StartCorner); var ordered = new List<TrackCell>(Count);
            for (int j = 0; j < Count; j++)
            {
                var c = physical[(first + (Reverse ? -j : j) + Count) % Count];
                c.Index = j;
                Overrides.TryGetValue(j, out var ov);
                // The template is chosen in this order: the override template, then the corner
                // template for corners, then the milestone template, then the default.
                c.TemplateId = !string.IsNullOrEmpty(ov?.TemplateId) ? ov.TemplateId : c.IsCorner && CornerTemplateId.Length>0 ? CornerTemplateId : (MilestoneEvery>0 && j%MilestoneEvery==0 && MilestoneTemplateId.Length>0 ? MilestoneTemplateId : DefaultTemplateId);
                // An override's envelope path counts only together with an override template. A
                // corner uses the corner path only when an override or corner template applies to
                // it.
                c.DeckDefinitionEnvelopePath = !string.IsNullOrEmpty(ov?.TemplateId) && !string.IsNullOrEmpty(ov.DeckDefinitionEnvelopePath) ? ov.DeckDefinitionEnvelopePath : (c.IsCorner && CornerDeckDefinitionEnvelopePath.Length>0 && (!string.IsNullOrEmpty(ov?.TemplateId) || CornerTemplateId.Length>0) ? CornerDeckDefinitionEnvelopePath : DeckDefinitionEnvelopePath);
                c.Deleted = ov?.Deleted == true;
                float scale = (ov?.SizePercent ?? 100f) / 100f;
                // Shrinks the cell about its centre, so the offsets must be computed from the
                // unscaled size. For example, a 30x50 cell at 50% shifts by 7.5 and 12.5 mm and
                // becomes 15x25.
                c.X += c.W * (1 - scale) / 2; c.Y += c.H * (1 - scale) / 2; c.W *= scale; c.H *= scale;
                if (ov?.Rotation is float rotation) c.Rotation = rotation;
                if (Faces.TryGetValue(j, out string face)) c.Face = face;
                ordered.Add(c);
            }
            return ordered;
        }
    }
}
