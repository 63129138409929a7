using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using DORROVAN.Shared.Data;

namespace DORROVAN.Shared.Data
{
    /// <summary>
    /// Base class for all shapeable definition entities in DORROVAN.
    /// Subclasses like CardDefinition and PlaymatDefinition inherit core properties
    /// (size, topology, multi-sidedness) from BlockDefinition.
    /// </summary>
    [Serializable]
    public class BlockDefinition
    {
        /// <summary>
        /// Version number of this definition record.
        /// </summary>
        public int DefinitionVersion;

        /// <summary>
        /// The display name of the block definition shown in headers and files.
        /// </summary>
        public string CardName = "New Definition";

        /// <summary>
        /// Textual description or rules note attached to the definition.
        /// </summary>
        public string Description = string.Empty;

        /// <summary>
        /// Custom size constraints expressed in mm for width, height and corners.
        /// </summary>
        public CardSizeData SizeData = new CardSizeData(63.0f, 88.0f, 0.3f, 3.0f);

        /// <summary>
        /// Layout topology containing the shapeable UI/physical element blocks.
        /// </summary>
        public CardLayoutData LayoutData = new CardLayoutData();

        /// <summary>
        /// Editor state overrides tracking user board camera position.
        /// </summary>
        public CardEditorData EditorData = new CardEditorData();

        /// <summary>
        /// Id of the card template this block's layout was instanced from (empty when unknown).
        /// Runtime metadata; not serialized.
        /// </summary>
        [NonSerialized]
        [Newtonsoft.Json.JsonIgnore]
        public string TemplateEnvelopeId = string.Empty;

        /// <summary>
        /// Finds an element's blueprint across this definition. Matches
        /// <c>ElementName</c> (case-insensitive) first, then <c>KeywordId</c> as a fallback.
        /// </summary>
        public CardElementData FindElementByName(string elementName)
        {
            if (string.IsNullOrEmpty(elementName)) return null;
            // Snapshot once so the two passes walk the same elements; a name match anywhere beats
            // a keyword match on an earlier element.
            var all = new List<CardElementData>(EnumerateAllElements());
            foreach (var e in all)
                if (e != null && string.Equals(e.ElementName, elementName, StringComparison.OrdinalIgnoreCase)) return e;
            // Keyword fallback runs only after no element matched by name, so a name shadows an
            // equal keyword id on another element.
            foreach (var e in all)
                if (e != null && string.Equals(e.KeywordId, elementName, StringComparison.OrdinalIgnoreCase)) return e;
            return null;
        }

        /// <summary>
        /// Enumerates every <see cref="CardElementData"/> this definition can carry across
        /// all its face layouts — side 1 (<see cref="LayoutData"/>), every additional side
        /// (<see cref="IMultipleLayoutsBlockDefinition"/>), and the shared layout
        /// (<c>SharedLayoutData</c>).
        /// </summary>
        public IEnumerable<CardElementData> EnumerateAllElements()
        {
            if (LayoutData?.Elements != null)
                foreach (var e in LayoutData.Elements)
                    if (e != null) yield return e;

            // Side 1 is yielded first, then sides 2..SideCount, then the shared layout, so callers
            // taking the first match prefer the front face.
            if (this is IMultipleLayoutsBlockDefinition multi)
            {
                for (int side = 2; side <= multi.SideCount; side++)
                {
                    CardLayoutData layout = null;
                    // A side that throws is skipped rather than ending the enumeration; its
                    // elements are just not yielded.
                    try { layout = multi.GetLayoutData(side); } catch { }
                    if (layout?.Elements == null) continue;
                    foreach (var e in layout.Elements)
                        if (e != null) yield return e;
                }
                if (multi.SharedLayoutData?.Elements != null)
                    foreach (var e in multi.SharedLayoutData.Elements)
                        if (e != null) yield return e;
            }
        }

        /// <summary>
        /// Clears every element-level keyword reference on side 1 (<see cref="CardElementData.KeywordId"/>
        /// and its <see cref="BlockColor.KeywordId"/>/<see cref="StrokeData.color"/> variants)
        /// that no longer resolves to a registered keyword. <paramref name="isValidKeywordId"/>
        /// must be supplied by a caller that knows the authoritative registry.
        /// Returns <c>true</c> if anything was cleared.
        /// </summary>
        public bool PruneStaleElementKeywordRefs(Func<string, bool> isValidKeywordId)
        {
            // A null predicate or empty layout changes nothing and reports false. Only side 1 is
            // pruned; other sides and the shared layout are left untouched.
            if (isValidKeywordId == null || LayoutData?.Elements == null) return false;
            bool changed = false;
            foreach (var element in LayoutData.Elements)
            {
                if (element != null && PruneElementKeywordRefs(element, isValidKeywordId))
                    changed = true;
            }
            return changed;
        }

        /// <summary>
        /// Per-element half of <see cref="PruneStaleElementKeywordRefs"/>: clears this one
        /// element's own <c>KeywordId</c> plus every leftover keyword reference embedded in its
        /// colour (and, for Number/Image/Symbol, pip/tint/SVG) dropdowns that no longer resolves.
        /// </summary>
        public static bool PruneElementKeywordRefs(CardElementData element, Func<string, bool> isValidKeywordId)
        {
            if (element == null || isValidKeywordId == null) return false;
            bool changed = false;
            // An empty KeywordId is an unbound element, never a stale one, so the predicate is
            // only asked about non-empty ids.
            if (!string.IsNullOrEmpty(element.KeywordId) && !isValidKeywordId(element.KeywordId))
            {
                element.KeywordId = "";
                changed = true;
            }
            if (PruneBlockColorKeywordRef(ref element.CustomFillColor, isValidKeywordId)) changed = true;
            // The stroke colour is only pruned while the custom stroke is enabled; a disabled
            // stroke keeps its reference.
            if (element.HasCustomStroke)
            {
                var stroke = element.CustomStroke;
                // Pruning works on a local copy, so without the write-back below the cleared id
                // would be lost.
                if (PruneBlockColorKeywordRef(ref stroke.color, isValidKeywordId))
                {
                    element.CustomStroke = stroke; // StrokeData is a struct • write back the mutated copy
                    changed = true;
                }
            }
            if (element.ExtraStrokes != null)
            {
                for (int si = 0; si < element.ExtraStrokes.Count; si++)
                {
                    // The list indexer returns a copy of the stroke, so each changed stroke is
                    // stored back by index.
                    var stroke = element.ExtraStrokes[si];
                    if (PruneBlockColorKeywordRef(ref stroke.color, isValidKeywordId))
                    {
                        element.ExtraStrokes[si] = stroke;
                        changed = true;
                    }
                }
            }
            // Element kinds are checked in a fixed order and only the first matching branch runs,
            // so a type matching two branches gets only the first one's fields pruned.
            if (element is TextElementData te)
            {
                if (PruneBlockColorKeywordRef(ref te.FontColor, isValidKeywordId)) changed = true;
            }
            else if (element is LabelElementData le)
            {
                if (PruneBlockColorKeywordRef(ref le.FontColor, isValidKeywordId)) changed = true;
            }
            else if (element is NumberElementData ne)
            {
                if (PruneBlockColorKeywordRef(ref ne.NumberColor, isValidKeywordId)) changed = true;
                if (PruneBlockColorKeywordRef(ref ne.SvgFillColor, isValidKeywordId)) changed = true;
                if (PruneBlockColorKeywordRef(ref ne.SvgStrokeColor, isValidKeywordId)) changed = true;
                // Once the pip keyword is gone its value mappings point at nothing, so they are
                // cleared with it.
                if (!string.IsNullOrEmpty(ne.PipSymbolKeyword) && !isValidKeywordId(ne.PipSymbolKeyword))
                {
                    ne.PipSymbolKeyword = "";
                    ne.PipSymbolMappings?.Clear();
                    changed = true;
                }
            }
            else if (element is ImageElementData ie)
            {
                if (PruneBlockColorKeywordRef(ref ie.TintColor, isValidKeywordId)) changed = true;
            }
            else if (element is SymbolElementData se)
            {
                if (PruneBlockColorKeywordRef(ref se.TintColor, isValidKeywordId)) changed = true;
                if (PruneBlockColorKeywordRef(ref se.SvgFillColor, isValidKeywordId)) changed = true;
                if (PruneBlockColorKeywordRef(ref se.SvgStrokeColor, isValidKeywordId)) changed = true;
            }
            return changed;
        }

        /// <summary>
        /// Clears the value id together with the keyword id so a colour never keeps a value of a
        /// keyword it no longer names.
        /// </summary>
        private static bool PruneBlockColorKeywordRef(ref BlockColor color, Func<string, bool> isValidKeywordId)
        {
            if (string.IsNullOrEmpty(color.KeywordId)) return false;
            if (isValidKeywordId(color.KeywordId)) return false;
            color.KeywordId = "";
            color.KeywordValueId = "";
            return true;
        }
    }

    /// <summary>
    /// <see cref="IBlockResolver"/> backed by a list of <see cref="CardElementData"/> blueprints •
    /// resolves a block reference (another element's <see cref="CardElementData.ElementId"/>)
    /// to its <see cref="BlockColor"/>. Duplicate ids resolve to the first match.
    /// </summary>
    public sealed class BlockListResolver : IBlockResolver
    {
        private readonly IReadOnlyList<CardElementData> _elements;

        public BlockListResolver(IEnumerable<CardElementData> elements)
        {
            // Copies the input once; later changes to the source collection are not seen, and a
            // null source resolves nothing.
            _elements = elements?.ToList() ?? new List<CardElementData>();
        }

        public BlockColor? TryGetBlockColor(string blockId, ColorSlot slot)
        {
            if (string.IsNullOrEmpty(blockId)) return null;
            for (int i = 0; i < _elements.Count; i++)
            {
                var e = _elements[i];
                // Ordinal match on ElementId; the first match returns even if a later duplicate
                // has a different colour.
                if (e == null || e.ElementId != blockId) continue;
                // The stroke slot reads CustomStroke whether or not HasCustomStroke is set; every
                // other slot reads the fill.
                return slot == ColorSlot.Stroke ? e.CustomStroke.color : e.CustomFillColor;
            }
            return null;
        }
    }

    /// <summary>
    /// Felt config (<see cref="LandingPadElementData.FeltConfigJson"/>) presets for board
    /// containers: a landing pad's Group Index + felt config make it one of six kinds — Pile,
    /// Discard, Pile+Discard (dual), Heap, River, Tableau.
    /// </summary>
    public static class BoardContainerPreset
    {
        /// <summary>Kind names in canonical order.</summary>
        public static readonly string[] Kinds = { "pile", "discard", "pile-discard", "heap", "river", "tableau" };

        /// <summary>Legacy Group Index for a kind. Pile shares 0 with the sticky runtime default.</summary>
        public static int Group(string kind) => kind switch
        {
            "discard" or "pile-discard" => 4,
            "heap" => 14,
            "river" => 21,
            "tableau" => 2,
            _ => 0,
        };

        /// <summary>Kind for a pad: the authored <c>boardContainerKind</c> key wins; legacy pads
        /// resolve by Group Index; anything unknown is a pile.</summary>
        public static string Kind(LandingPadElementData pad)
        {
            // A malformed config is ignored and the pad falls back to its Group Index, so a bad
            // config never throws here.
            try
            {
                using var doc = System.Text.Json.JsonDocument.Parse(pad.FeltConfigJson ?? "{}");
                // The key counts only if it is a string naming one of the six Kinds; any other
                // value falls through to the Group Index.
                if (doc.RootElement.ValueKind == System.Text.Json.JsonValueKind.Object &&
                    doc.RootElement.TryGetProperty("boardContainerKind", out var kind) &&
                    kind.ValueKind == System.Text.Json.JsonValueKind.String &&
                    Array.IndexOf(Kinds, kind.GetString()) >= 0)
                    return kind.GetString();
            }
            catch (System.Text.Json.JsonException) { }
            // Group 4 reads back as "discard", so a legacy pad with 4 and no key is never a
            // "pile-discard" even though both kinds write 4.
            return pad.GroupIndex switch
            {
                4 => "discard",
                14 => "heap",
                21 => "river",
                2 => "tableau",
                _ => "pile",
            };
        }

        /// <summary>True when the config express-names a kind (vs Group-Index derivation).</summary>
        public static bool IsAuthored(LandingPadElementData pad)
        {
            try
            {
                using var doc = System.Text.Json.JsonDocument.Parse(pad.FeltConfigJson ?? "{}");
                return doc.RootElement.ValueKind == System.Text.Json.JsonValueKind.Object &&
                    doc.RootElement.TryGetProperty("boardContainerKind", out var kind) &&
                    kind.ValueKind == System.Text.Json.JsonValueKind.String &&
                    Array.IndexOf(Kinds, kind.GetString()) >= 0;
            }
            catch (System.Text.Json.JsonException) { return false; }
        }

        /// <summary>Card slots the container offers: two for a pile/discard, the authored count
        /// (else five) for a river, one otherwise.</summary>
        public static int Slots(LandingPadElementData pad)
        {
            // Only a river reads the "slots" key; every other kind has a fixed count.
            if (Kind(pad) == "river")
            {
                // Authored count when present; else one row.
                try
                {
                    using var doc = System.Text.Json.JsonDocument.Parse(pad.FeltConfigJson ?? "{}");
                    // An authored count is clamped to 1..64, e.g. 0 gives 1 and 100 gives 64; a
                    // missing or non-integer value falls back to 5 below.
                    if (doc.RootElement.ValueKind == System.Text.Json.JsonValueKind.Object &&
                        doc.RootElement.TryGetProperty("slots", out var s) && s.ValueKind == System.Text.Json.JsonValueKind.Number && s.TryGetInt32(out int n))
                        return Math.Clamp(n, 1, 64);
                }
                catch (System.Text.Json.JsonException) { }
            }
            // A plain pile or discard gets one slot here; only the dual kind gets two.
            return Kind(pad) switch { "pile-discard" => 2, "river" => 5, _ => 1 };
        }

        /// <summary>
        /// Express-named <c>felt_config</c> JSON. Dual is pile on the "down" cell, discard on the
        /// "up" cell, two slots.
        /// </summary>
        public static string Config(string kind, int slots, int maximum, bool faceUp)
        {
            // Rejects unknown kinds so a config is never written that Kind would later read back
            // as a pile.
            if (Array.IndexOf(Kinds, kind) < 0) throw new ArgumentException("Unknown board container kind", nameof(kind));
            // Caller slots only matter for a river; the dual kind is always 2 and everything else
            // 1, e.g. a pile asked for 5 gets 1.
            slots = kind == "pile-discard" ? 2 : kind == "river" ? Math.Clamp(slots, 1, 64) : 1;
            var c = new Dictionary<string, object>
            {
                ["boardContainerKind"] = kind,
                ["type"]          = kind switch { "discard" => "discard", "river" or "tableau" or "pile-discard" => "line", _ => "pad" },
                ["containerKind"] = kind is "river" or "tableau" or "pile-discard" ? "structured" : "pad",
                ["layout"]        = kind == "tableau" ? "column" : (slots > 1 ? "row" : "single"),
                ["accepts"]       = "cards",
                ["slots"]         = slots,
                ["slotMax"]       = Math.Clamp(maximum, 1, 9999),
                ["stacking"]      = kind == "tableau",
                ["organic"]       = kind == "heap",
                ["dual"]          = kind == "pile-discard",
                ["faceUp"]        = faceUp,
                ["faceMode"]      = faceUp ? "up" : "down",
                ["faceLock"]      = false,
                ["color"]         = kind switch { "discard" => "#6b7684", "heap" => "#a89a86", "river" => "#8494a6", _ => "#9aa7b5" },
                ["cells"]         = kind == "pile-discard" ? new object[] { new { name = "Pile", faceUp = false, mode = "down" }, new { name = "Discard", faceUp = true, mode = "up" } } : null,
            };
            return System.Text.Json.JsonSerializer.Serialize(c);
        }

        /// <summary>
        /// Apply a kind to a pad in place: Group Index, cap, face-up control
        /// (FaceUpControlled=true) and the config.
        /// </summary>
        public static void Apply(LandingPadElementData pad, string kind, int slots = 5, int maximum = 999, bool faceUp = true)
        {
            // GroupIndex is set as well as the config so pads read through the legacy Group Index
            // path still resolve to a matching kind.
            pad.GroupIndex = Group(kind);
            // The pad keeps the raw maximum while the config stores it clamped to 1..9999, so the
            // two can differ for out-of-range input.
            pad.MaximumNumberOfCards = maximum;
            pad.FaceUpControlled = true;
            pad.FaceUpValue = faceUp;
            pad.FeltConfigJson = Config(kind, slots, maximum, faceUp);
        }
    }

    /// <summary>
    /// DORROVAN Pluggable Core Entities Model • shapeable games Definition (physical constraints and layout)
    /// Part of the inheritable BlockDefinition hierarchy.
    /// </summary>
    [Serializable]
    public class BoardDefinition : BlockDefinition
    {
        /// <summary>Default grid dimensions when a new board is created.</summary>
        public const int DefaultRows = 8;

        /// <summary>Default grid columns when a new board is created.</summary>
        public const int DefaultColumns = 8;

        /// <summary>Default square size for each board cell.</summary>
        public const float DefaultCellMm = 55f;

        /// <summary>Light square color • 6-digit HEX canvas notation (#F0D9B5).</summary>
        public const string DefaultLightCellHex = "#F0D9B5";

        /// <summary>Dark square color • 6-digit HEX canvas notation (#B58863).</summary>
        public const string DefaultDarkCellHex = "#B58863";

        /// <summary>Canvas mm X where both cell reference pads are parked (off every sensible game surface).</summary>
        private const float RefPadOffCanvasXMm = -200f;

        /// <summary>Default board margin around the grid, in mm.</summary>
        private const float DefaultMarginMm = 10f;

        /// <summary>
        /// Create a standard light/dark game board • two Landing Pad reference cells and
        /// a Grid whose cells take their look from the reference pads in a checkerboard pattern.
        /// </summary>
        public static BoardDefinition CreateDefault()
        {
            // Landing Pad reference cells • parked off-surface, hidden (the board only shows the Grid)
            var lightCell = MakeCellReferencePad("Light Cell", DefaultLightCellHex, RefPadOffCanvasXMm, 0f);
            // Parked at the same X, 82.5 mm below the light cell, so the two hidden reference pads
            // sit apart.
            var darkCell = MakeCellReferencePad("Dark Cell", DefaultDarkCellHex, RefPadOffCanvasXMm, 82.5f);

            var board = new GridElementData("Board", BlockType.Grid, 440f, 440f)
            {
                Rows = 8, Columns = 8,
                DefaultCardWidthMm = DefaultCellMm, DefaultCardHeightMm = DefaultCellMm,
                MarginPreset = GridElementData.GridSpacingPreset.Medium,
                PaddingPreset = GridElementData.GridSpacingPreset.None,
                LineMode = GridElementData.GridLineMode.Side,
                CellDistribution = GridElementData.CellDistributionMode.Checkerboard,
            };
            // Order matters: the first id is the light cell and the second the dark cell, fed to
            // the checkerboard distribution.
            board.CellReferenceBlockIds.Add(lightCell.ElementId);
            board.CellReferenceBlockIds.Add(darkCell.ElementId);

            // Worked number: 8 × 55 mm + 2 × 10 mm margin = 460 mm square, while the grid element
            // itself is created at 440 mm.
            float width = 8 * DefaultCellMm + 20f;   // 8 cells + margin 10 + padding 0 each side
            float height = 8 * DefaultCellMm + 20f;

            var def = new BoardDefinition
            {
                CardName = "New Board",
                SizeData = new CardSizeData(width, height, 0f, 0f),
                LayoutData = new CardLayoutData(),
                EditorData = new CardEditorData(),
            };
            // The grid is added before the reference pads it points at; the ids are already set,
            // so order here only affects element order.
            def.LayoutData.Elements.Add(board);
            def.LayoutData.Elements.Add(lightCell);
            def.LayoutData.Elements.Add(darkCell);
            return def;
        }

        /// <summary>One hidden cell reference pad • own square cell face
        /// matched to DefaultCellMm.</summary>
        private static LandingPadElementData MakeCellReferencePad(string name, string hex, float xMm, float yMm)
        {
            var color = BlockColor.FromColor(ParseHex(hex));
            return new LandingPadElementData(name, DefaultCellMm, DefaultCellMm)
            {
                IsVisible = false,
                HasCustomFillColor = true, CustomFillColor = color, FillColor = color,
                PositionX = LengthValue.FromMillimeters(xMm),
                PositionY = LengthValue.FromMillimeters(yMm),
                Anchor = CardAnchorPoint.TopLeft,
                Width = LengthValue.FromMillimeters(DefaultCellMm), Height = LengthValue.FromMillimeters(DefaultCellMm),
            };
        }

        /// <summary>Parse "#RRGGBB" (leading '#' optional) into an opaque DORROVANColor; white when invalid.</summary>
        private static DORROVANColor ParseHex(string hex)
        {
            string s = (hex ?? string.Empty).TrimStart('#');
            // Anything that is not exactly six digits after the '#' is stripped, such as "#FFF",
            // yields opaque white.
            if (s.Length != 6) return DORROVANColor.White;
            if (!TryParseChannel(s, 0, out float r)) return DORROVANColor.White;
            if (!TryParseChannel(s, 2, out float g)) return DORROVANColor.White;
            if (!TryParseChannel(s, 4, out float b)) return DORROVANColor.White;
            return new DORROVANColor(r, g, b, 1f);
        }

        private static bool TryParseChannel(string hex, int offset, out float channel)
        {
            // Invariant culture with hex digits; each two-digit channel maps to 0..1, e.g. "B5" =
            // 181 → 181/255 ≈ 0.71.
            if (byte.TryParse(hex.Substring(offset, 2), System.Globalization.NumberStyles.HexNumber,
                System.Globalization.CultureInfo.InvariantCulture, out var value))
            {
                channel = value / 255f;
                return true;
            }
            channel = 0f;
            return false;
        }
    } // End of BoardDefinition

    /// <summary>
    /// Shared check for "look right" card authoring • flags block bindings that silently resolve
    /// to NOTHING (and therefore RENDER NOTHING), so they can be fixed instead of
    /// shipping a card that looks wrong with no error.
    /// </summary>
    public static class CardBindingCheck
    {
        /// <summary>True when a keyword value is an imported asset path (has a path separator) vs a
        /// symbolic binding name.</summary>
        public static bool LooksLikeAssetPath(string raw) => !string.IsNullOrEmpty(raw) && raw.Contains('/');

        /// <summary>Findings for a card: one human sentence per block that resolves to nothing.</summary>
        public static List<string> Critique(CardDefinition def, KeywordManifest manifest)
        {
            var findings = new List<string>();
            // A null card yields an empty list, which Summarize treats as nothing to report.
            if (def == null) return findings;

            // All sides — every side's bindings resolve against the same manifest.
            foreach (var element in def.AllElementsAllSides())
            {
                if (element == null) continue;
                string name = string.IsNullOrEmpty(element.ElementName) ? "(unnamed)" : element.ElementName;
                // Only Number (with symbol pips), Symbol and Image blocks are checked; other
                // element kinds add no findings.
                switch (element as CardElementData)
                {
                    case NumberElementData number when number.PipType == PipType.Symbols:
                        // A Number block with symbol pips needs a base pip symbol; its keyword only
                        // selects among symbols and cannot supply the art itself.
                        if (string.IsNullOrEmpty(number.DefaultPipSymbolId))
                            findings.Add($"Number block '{name}' has PipType Symbols but NO base pip symbol " +
                                "(DefaultPipSymbolId is empty), so its rank renders as a numeral instead of " +
                                "pips — a Number block's keyword only selects AMONG symbols, it cannot supply " +
                                "the art. Import the pip art (ImportImagesToResources) and call " +
                                $"SetBlockPipSymbolByName('{name}', '<pip name>').");
                        // The pip keyword is checked even when a base symbol is present, since it
                        // may still point at unresolved values.
                        AppendUnresolvedKeyword(findings, manifest, number.PipSymbolKeyword, name, "pip symbol");
                        break;
                    case SymbolElementData symbol:
                        // A block with an asset but no keyword is fine; the keyword is only
                        // checked when one is bound.
                        if (string.IsNullOrEmpty(symbol.TextureGuid) && string.IsNullOrEmpty(symbol.KeywordId))
                            findings.Add($"Symbol block '{name}' has no asset and no keyword — it renders nothing. " +
                                $"SetBlockSymbolByName('{name}', '<asset name>') or bind a Symbol keyword.");
                        else if (!string.IsNullOrEmpty(symbol.KeywordId))
                            AppendUnresolvedKeyword(findings, manifest, symbol.KeywordId, name, "symbol");
                        break;
                    case ImageElementData image:
                        if (string.IsNullOrEmpty(image.TextureGuid) && string.IsNullOrEmpty(image.KeywordId))
                            findings.Add($"Image block '{name}' has no asset and no keyword — it renders nothing. " +
                                $"SetBlockImageByName('{name}', '<asset name>') or bind an Image keyword.");
                        else if (!string.IsNullOrEmpty(image.KeywordId))
                            AppendUnresolvedKeyword(findings, manifest, image.KeywordId, name, "image");
                        break;
                }
            }
            return findings;
        }

        /// <summary>One-paragraph summary for tool results, or null when the card is clean.</summary>
        public static string Summarize(CardDefinition def, KeywordManifest manifest)
        {
            var findings = Critique(def, manifest);
            if (findings.Count == 0) return null;
            var sb = new System.Text.StringBuilder();
            sb.Append($"BINDING CHECK — {findings.Count} block binding(s) resolve to NOTHING, so the cards will not look right: ");
            sb.Append(string.Join(" | ", findings));
            return sb.ToString();
        }

        private static void AppendUnresolvedKeyword(List<string> findings, KeywordManifest manifest,
            string keywordId, string blockName, string what)
        {
            // Without a manifest nothing can be resolved, so no keyword findings are produced at
            // all.
            if (manifest == null || string.IsNullOrEmpty(keywordId)) return;
            var keyword = manifest.GetKeyword(keywordId);
            if (keyword == null)
            {
                findings.Add($"Block '{blockName}' is bound to {what} keyword id '{keywordId}', " +
                    "which is not in the project's keyword manifest.");
                return;
            }
            // Only Image/Symbol values EXPECT assets; other values are legitimately symbolic.
            if (keyword.Type != ValueKind.Symbol && keyword.Type != ValueKind.Image) return;
            // A value counts as resolved only if it contains a '/'; null entries are skipped and
            // empty values are listed as "(empty)".
            var unresolved = (keyword.Values ?? new List<KeywordValue>())
                .Where(v => v != null && !LooksLikeAssetPath(v.Raw))
                .Select(v => string.IsNullOrEmpty(v.Raw) ? "(empty)" : v.Raw)
                .ToList();
            if (unresolved.Count == 0) return; // values hold real assets
            // At most six offending values are listed, with a "+N more" tail, e.g. 9 unresolved
            // shows 6 plus "(+3 more)".
            findings.Add($"Block '{blockName}' selects its {what} through keyword '{keyword.Name}', whose value(s) " +
                $"{string.Join(", ", unresolved.Take(6))}{(unresolved.Count > 6 ? $" (+{unresolved.Count - 6} more)" : "")} " +
                "never resolved to an imported asset — they render nothing. Import the art first (ImportImagesToResources), " +
                $"then re-add the values with AddKeywordValues('{keyword.Name}', …, valueKind:'{keyword.Type}', forceOverride:true).");
        }
    }
}
