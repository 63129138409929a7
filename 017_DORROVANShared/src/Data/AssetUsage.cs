/*
 * Finds every place in a library snapshot that refers to one asset path. FindUsages builds a
 * single RefMatcher and scans the keyword manifest, then card templates, then playfields, then
 * decks, appending to one list, so results come out in that order. Templates and playfields share
 * ScanDefinition, which checks deck references, symbol, image and label textures and every color
 * slot of every element. Decks are matched by template id, either as an envelope id or as a path,
 * plus an aggregated count of card values. Null entries are skipped throughout.
 */
using System.Collections.Generic;

namespace DORROVAN.Shared.Data
{
    /// <summary>
    /// One reference to the scanned asset. Kind says what kind of reference it is, Container which
    /// part of the library holds it, and Detail is display text built by the scan methods.
    /// </summary>
    public sealed class AssetUsage
    {
        public required AssetUsageKind Kind { get; init; }
        public required AssetUsageContainer Container { get; init; }
        /// <summary>
        /// Empty for keyword usages, which have no envelope; otherwise the envelope path of the
        /// template, playfield or deck.
        /// </summary>
        public required string ContainerPath { get; init; }
        public required string ContainerName { get; init; }
        public required string Detail { get; init; }
    }

    // A parsed library template and the envelope path it was read from.
    public sealed class ScannedDefinition
    {
        public required string EnvelopePath { get; init; }
        public required string Name { get; init; }
        public required BlockDefinition Definition { get; init; }
    }

    public sealed class ScannedDeck
    {
        public required string EnvelopePath { get; init; }
        public required string Name { get; init; }
        public required Models.DeckDefinition Deck { get; init; }
    }

    // Snapshot of the library to scan. Playfields are scanned the same way as card templates.
    public sealed class AssetUsageScanContext
    {
        /// <summary>
        /// May be null, in which case no keyword usages are reported.
        /// </summary>
        public KeywordManifest Keywords;
        /// <summary>
        /// When left empty, catalog-qualified references match on their relative path alone,
        /// whatever catalog they name.
        /// </summary>
        public string CatalogUid = "";
        public List<ScannedDefinition> CardTemplates = new();
        public List<ScannedDefinition> Playfields = new();
        public List<ScannedDeck> Decks = new();
    }

    public static class AssetUsageScanner
    {
        public static List<AssetUsage> FindUsages(AssetUsageScanContext ctx, string assetPath)
        {
            var results = new List<AssetUsage>();
            // A null context or empty path gives an empty list rather than null.
            if (ctx == null || string.IsNullOrEmpty(assetPath)) return results;

            // Build the matcher once and reuse it for every reference in the library.
            var matcher = new RefMatcher(ctx.CatalogUid, assetPath);

            // Keyword usages are scanned first and therefore come first in the results.
            ScanKeywordManifest(ctx.Keywords, matcher, results);

            foreach (var scanned in ctx.CardTemplates)
                if (scanned?.Definition != null)
                    ScanDefinition(scanned, AssetUsageContainer.CardTemplate, matcher, results);

            foreach (var scanned in ctx.Playfields)
                if (scanned?.Definition != null)
                    ScanDefinition(scanned, AssetUsageContainer.Playfield, matcher, results);

            foreach (var scanned in ctx.Decks)
                if (scanned?.Deck != null)
                    ScanDeck(scanned, matcher, results);

            return results;
        }

        private static void ScanKeywordManifest(KeywordManifest manifest, RefMatcher m, List<AssetUsage> results)
        {
            if (manifest?.Keywords == null) return;
            foreach (var entry in manifest.Keywords)
            {
                if (entry?.Values == null) continue;
                foreach (var value in entry.Values)
                {
                    // Values are matched on Raw; the label is only used for display, and it falls
                    // back to Raw when the label is empty.
                    if (value == null || !m.MatchesPath(value.Raw)) continue;
                    var shown = string.IsNullOrEmpty(value.Label) ? value.Raw : value.Label;
                    results.Add(new AssetUsage
                    {
                        Kind = AssetUsageKind.KeywordValue,
                        Container = AssetUsageContainer.Keywords,
                        ContainerPath = "",
                        ContainerName = entry.Name,
                        Detail = $"keyword '{entry.Name}' value '{shown}'"
                    });
                }
            }
        }

        private static void ScanDefinition(ScannedDefinition def, AssetUsageContainer container, RefMatcher m, List<AssetUsage> results)
        {
            void Add(AssetUsageKind kind, string detail) => results.Add(new AssetUsage
            {
                Kind = kind,
                Container = container,
                ContainerPath = def.EnvelopePath,
                ContainerName = def.Name,
                Detail = detail
            });

            // A single element can add several usages, for example one for its image texture and
            // one for a color slot texture.
            foreach (var el in def.Definition.EnumerateAllElements())
            {
                var name = string.IsNullOrEmpty(el.ElementName) ? el.BlockType.ToString() : el.ElementName;

                // Matching either the definition or the release envelope path adds just one deck
                // reference usage.
                if (el is DeckElementData deck
                    && (m.MatchesPath(deck.DeckDefinitionEnvelopePath) || m.MatchesPath(deck.DeckReleaseEnvelopePath)))
                {
                    Add(AssetUsageKind.DeckReference, $"deck reference '{name}'");
                }
                // Because of the else-if, an element that is a SymbolElementData never reaches the
                // image branch, so it is reported at most once as a symbol or an image.
                if (el is SymbolElementData symbol)
                {
                    if (m.MatchesPath(symbol.TextureGuid)) Add(AssetUsageKind.SymbolElement, $"element '{name}' (symbol)");
                }
                else if (el is ImageElementData image && m.MatchesPath(image.TextureGuid))
                {
                    Add(AssetUsageKind.ImageElement, $"element '{name}' (image)");
                }
                // The label check is a separate if, so it runs whatever the outcome of the symbol
                // and image checks.
                if (el is LabelElementData lab && m.MatchesPath(lab.ImageAssetGuid))
                {
                    Add(AssetUsageKind.LabelImage, $"element '{name}' (label image)");
                }
                // Each slot whose texture matches adds its own usage. If the main stroke and one
                // extra stroke both match, two "stroke of element" entries are added.
                foreach (var (slot, color) in EnumerateColors(el))
                {
                    if (m.MatchesPath(color.TextureGuid)) Add(AssetUsageKind.ColorTexture, $"{slot} of element '{name}'");
                }
            }
        }

        // Every color slot of an element, with a display name for the slot.
        private static System.Collections.Generic.IEnumerable<(string slot, BlockColor color)> EnumerateColors(CardElementData el)
        {
            // Fill and the main stroke are yielded for every element, and every extra stroke is
            // also labelled "stroke".
            yield return ("fill", el.CustomFillColor);
            yield return ("stroke", el.CustomStroke.color);
            if (el.ExtraStrokes != null) foreach (var s in el.ExtraStrokes) yield return ("stroke", s.color);
            // The first matching case wins. An element type not listed here yields only the common
            // fill and stroke slots.
            switch (el)
            {
                case TextElementData t: yield return ("font color", t.FontColor); break;
                case NumberElementData n:
                    yield return ("number color", n.NumberColor);
                    yield return ("SVG fill", n.SvgFillColor);
                    yield return ("SVG stroke", n.SvgStrokeColor);
                    break;
                case LabelElementData l: yield return ("font color", l.FontColor); break;
                case SymbolElementData s:
                    yield return ("tint", s.TintColor);
                    yield return ("SVG fill", s.SvgFillColor);
                    yield return ("SVG stroke", s.SvgStrokeColor);
                    break;
                case ImageElementData i: yield return ("tint", i.TintColor); break;
            }
        }

        private static void ScanDeck(ScannedDeck d, RefMatcher m, List<AssetUsage> results)
        {
            var deck = d.Deck;
            // Template ids may be envelope ids or asset paths; match either.
            void Add(AssetUsageKind kind, string detail) => results.Add(new AssetUsage
            {
                Kind = kind,
                Container = AssetUsageContainer.Deck,
                ContainerPath = d.EnvelopePath,
                ContainerName = d.Name,
                Detail = detail
            });

            // A card back id is tried as an envelope id first and then as an asset path.
            if (m.MatchesEnvelopeId(deck.CardBackTemplateId) || m.MatchesPath(deck.CardBackTemplateId))
                Add(AssetUsageKind.DeckCardBack, "card back template");

            if (deck.Templates != null)
                foreach (var entry in deck.Templates)
                    if (entry != null && (m.MatchesEnvelopeId(entry.TemplateId) || m.MatchesPath(entry.TemplateId)))
                        Add(AssetUsageKind.DeckTemplate, $"template entry '{entry.TemplateName}'");

            // Counts card instances, not values. The inner break stops at an instance's first
            // matching value, so three matching values in one instance count once, and two such
            // instances give "2 card value(s)".
            int staleValues = 0;
            if (deck.GenerationGroups != null)
            {
                foreach (var group in deck.GenerationGroups)
                {
                    if (group == null) continue;
                    // The group's template is checked before its instances, so it is still
                    // reported when CardInstances is null.
                    if (m.MatchesEnvelopeId(group.TemplateId) || m.MatchesPath(group.TemplateId))
                        Add(AssetUsageKind.DeckTemplate, $"group '{group.Name}'");
                    if (group.CardInstances == null) continue;
                    foreach (var instance in group.CardInstances)
                    {
                        if (instance?.CurrentCardValues == null) continue;
                        foreach (var cv in instance.CurrentCardValues)
                        {
                            if (cv != null && m.MatchesPath(cv.Raw)) { staleValues++; break; }
                        }
                    }
                }
            }
            // All matching instances in the deck produce a single aggregated usage, added after
            // any template and group entries.
            if (staleValues > 0)
                Add(AssetUsageKind.DeckCardValues, $"{staleValues} card value(s)");
        }

        // Matches a reference either as an asset path (optionally catalog-qualified) or as an envelope id.
        private readonly struct RefMatcher
        {
            private readonly string _catalogUid;
            private readonly string _assetPath;
            private readonly string _envelopeId;

            public RefMatcher(string catalogUid, string assetPath)
            {
                // A null catalog becomes empty, which MatchesPath reads as "accept any catalog".
                _catalogUid = catalogUid ?? "";
                _assetPath = assetPath;
                // The envelope id is extracted once here so it is not recomputed for each
                // reference.
                _envelopeId = EnvelopePaths.ExtractEnvelopeId(assetPath);
            }

            /// <summary>
            /// Tries an exact case-insensitive match with the asset path first. Otherwise the
            /// reference must parse as an asset id whose relative path equals the asset path and
            /// whose catalog matches, unless no catalog was given.
            /// </summary>
            public bool MatchesPath(string reference)
            {
                if (string.IsNullOrEmpty(reference)) return false;
                if (string.Equals(reference, _assetPath, System.StringComparison.OrdinalIgnoreCase)) return true;

                // A catalog-qualified asset path: the catalog must match too, since another library can own a path
                // with the same name.
                return EnvelopePaths.ParseAssetId(reference, out var catalogUid, out var relativePath)
                    && string.Equals(relativePath, _assetPath, System.StringComparison.OrdinalIgnoreCase)
                    && (_catalogUid.Length == 0 || string.Equals(catalogUid, _catalogUid, System.StringComparison.OrdinalIgnoreCase));
            }

            /// <summary>
            /// Gives false when no envelope id could be extracted from the asset path, so such
            /// assets can only match through MatchesPath.
            /// </summary>
            public bool MatchesEnvelopeId(string id)
                => !string.IsNullOrEmpty(id) && _envelopeId.Length > 0
                   && string.Equals(id, _envelopeId, System.StringComparison.OrdinalIgnoreCase);
        }
    }
}
