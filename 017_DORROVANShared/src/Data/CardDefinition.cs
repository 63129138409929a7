using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;

namespace DORROVAN.Shared.Data
{
    /// <summary>
    /// Complete card definition with layout and metadata.
    /// </summary>
    [System.Serializable]
    public class CardDefinition : BlockDefinition, IMultiSidedBlockDefinition, IMultipleLayoutsBlockDefinition
    {
        /// <summary>
        /// ID of the game engine plugin to use for this card.
        /// </summary>
        public string GameEngineUid = "";

        /// <summary>
        /// Number of players this card is designed for.
        /// Defaults to 1 for pure table cards.
        /// </summary>
        public int NumberOfPlayers = 1;

        /// <summary>
        /// Whether to show the freeform table on the game canvas.
        /// </summary>
        public bool EnableFreeformTable = false;

        /// <summary>
        /// Whether to show the player hand overlay on the game canvas.
        /// </summary>
        public bool EnablePlayerHandOverlay = false;

        /// <summary>
        /// Layout and styling data for the back face.
        /// </summary>
        public CardLayoutData BackLayoutData = new CardLayoutData();

        /// <summary>
        /// Cross-side (shared) layout data — elements that exist on both faces.
        /// </summary>
        public CardLayoutData SharedLayoutDataField = new CardLayoutData();

        /// <summary>
        /// IMultiSidedBlockDefinition.GetLayoutData implementation for cards (2 sides).
        /// Returns LayoutData (front) for sideIndex 1 and BackLayoutData (back) for sideIndex 2.
        /// </summary>
        public CardLayoutData GetLayoutData(int sideIndex) =>
            sideIndex switch
            {
                1 => LayoutData,
                2 => BackLayoutData,
                _ => throw new System.ArgumentOutOfRangeException(nameof(sideIndex), $"CardDefinition supports side indices 1 (front) and 2 (back) only; got {sideIndex}")
            };

        int IMultiSidedBlockDefinition.SideCount => 2;

        MultiSideStorage IMultiSidedBlockDefinition.StorageMode => MultiSideStorage.MultipleLayouts;

        private static readonly IReadOnlyList<SideMetadata> _frontAndBackSideInfos = new[] {
            new SideMetadata("front", "side_front", "assets/icons/cards-front-icon.svg"),
            new SideMetadata("back", "side_back", "assets/icons/cards-back-icon.svg"),
        };

        IReadOnlyList<SideMetadata> IMultiSidedBlockDefinition.SideInfos => _frontAndBackSideInfos;

        CardLayoutData IMultipleLayoutsBlockDefinition.GetLayoutData(int sideIndex) => GetLayoutData(sideIndex);

        CardLayoutData IMultipleLayoutsBlockDefinition.SharedLayoutData => SharedLayoutDataField;

        /// <summary>
        /// Where an element lives: shared (both faces) or on a specific face.
        /// Returns Shared for null/empty elementId or missing elements.
        /// </summary>
        public ElementSideScope GetScope(string elementId)
        {
            if (string.IsNullOrEmpty(elementId))
                return ElementSideScope.Shared();

            // The front face is checked before the back. An ID present on both faces is reported
            // as front, and SetScope then moves only the front copy.
            if (LayoutData?.Elements != null && LayoutData.Elements.Any(e => e?.ElementId == elementId))
                return ElementSideScope.Face(1);

            if (BackLayoutData?.Elements != null && BackLayoutData.Elements.Any(e => e?.ElementId == elementId))
                return ElementSideScope.Face(2);

            return ElementSideScope.Shared();
        }

        /// <summary>
        /// Moves an element between the shared collection and a face collection.
        /// Caller is responsible for UnnamedBlockIds cleanup.
        /// </summary>
        public void SetScope(string elementId, ElementSideScope scope)
        {
            if (string.IsNullOrEmpty(elementId))
                return;

            // The current scope comes from GetScope, which reports Shared for any ID found on
            // neither face. An ID that exists nowhere is then looked up in the shared list, finds
            // nothing and returns below with no change.
            var currentScope = GetScope(elementId);
            if (currentScope.Equals(scope))
                return;

            CardElementData? element = null;

            if (currentScope.IsShared)
            {
                element = SharedLayoutDataField?.Elements?.FirstOrDefault(e => e?.ElementId == elementId);
                if (element != null)
                    SharedLayoutDataField.Elements.Remove(element);
            }
            else
            {
                // Any FaceIndex other than 1 or 2 throws from GetLayoutData.
                var sourceFace = GetLayoutData(currentScope.FaceIndex);
                element = sourceFace?.Elements?.FirstOrDefault(e => e?.ElementId == elementId);
                if (element != null)
                    sourceFace.Elements.Remove(element);
            }

            // When the element is not found, nothing has been removed, so returning here leaves
            // every collection unchanged.
            if (element == null)
                return;

            if (scope.IsShared)
            {
                (SharedLayoutDataField ??= new CardLayoutData()).Elements.Add(element);
            }
            else
            {
                var targetFace = GetLayoutData(scope.FaceIndex);
                targetFace.Elements.Add(element);
            }
        }

        IEnumerable<CardElementData> IMultiSidedBlockDefinition.GetElementsForScope(ElementSideScope scope)
        {
            if (scope.IsShared)
                return SharedLayoutDataField?.Elements ?? Enumerable.Empty<CardElementData>();

            // Face indices other than 1 and 2 throw instead of yielding an empty sequence. Only
            // the shared scope tolerates a missing layout.
            return GetLayoutData(scope.FaceIndex).Elements ?? Enumerable.Empty<CardElementData>();
        }

        /// <summary>
        /// Enumerates all elements across LayoutData, BackLayoutData, and SharedLayoutData.
        /// </summary>
        public IEnumerable<CardElementData> AllElementsAllSides()
        {
            // This is lazy iteration, so it reflects the collections at the time of enumeration.
            // Changing them during enumeration throws.
            if (LayoutData?.Elements != null)
                foreach (var e in LayoutData.Elements) yield return e;
            if (BackLayoutData?.Elements != null)
                foreach (var e in BackLayoutData.Elements) yield return e;
            if (SharedLayoutDataField?.Elements != null)
                foreach (var e in SharedLayoutDataField.Elements) yield return e;
        }

        /// <summary>
        /// True if any PluginInfo value has a non-null, non-builtin entry with source files (user-defined plugin).
        /// </summary>
        [JsonIgnore]
        public bool HasCustomPluginSource
        {
            get
            {
                // This throws when PluginInfo is null, for example after loading JSON that set it
                // to null.
                return PluginInfo.Values.Any(e => e != null && !e.IsBuiltin &&
                    e.SourceFiles != null && e.SourceFiles.Count > 0);
            }
        }

        /// <summary>
        /// True when HasCustomPluginSource is true and CardModelVersion is less than CurrentCardModelVersion.
        /// </summary>
        [JsonIgnore]
        public bool IsCardModelOutdated => HasCustomPluginSource && CardModelVersion < 1;

        /// <summary>
        /// Current version of the card model schema.
        /// </summary>
        public const int CurrentCardModelVersion = 1;

        /// <summary>
        /// Version of the card definition model. Used to detect outdated editor source.
        /// </summary>
        public int CardModelVersion = 0;

        /// <summary>
        /// Maps plugin type IDs (e.g., "attribute_value", "keyword") to plugin info entries with version tracking.
        /// </summary>
        public Dictionary<string, PluginInfoEntry> PluginInfo = new Dictionary<string, PluginInfoEntry>();

        /// <summary>
        /// Ambient crossing light direction: angle in degrees around the vertical axis.
        /// </summary>
        public float LightAngleDeg = 135f;

        /// <summary>
        /// Ambient crossing light direction: altitude in degrees above the card plane.
        /// </summary>
        public float LightAltitudeDeg = 55f;

        /// <summary>
        /// Ambient light: strength of non-directional lighting floor.
        /// </summary>
        public float Ambient = 0.7f;

        /// <summary>
        /// Ambient light: strength of directional shadows and highlights.
        /// </summary>
        public float ShadowDarkness = 0.25f;

        /// <summary>
        /// Ambient light: fuzziness of shadow/highlight edges.
        /// </summary>
        public float ShadowSoftness = 0.2f;

        /// <summary>
        /// List of attribute defaults and possible values.
        /// Used by generic blocks to populate placeholder names and autocomplete options.
        /// </summary>
        public List<AttributeDefault> AttributeDefaults = new List<AttributeDefault>();

        /// <summary>
        /// Per-card sets of attribute values. Each AttributeValueSets entry represents
        /// a named attribute with a list of possible values tied to that attribute.
        /// </summary>
        public List<CardAttributeValueSet> AttributeValueSets = new List<CardAttributeValueSet>();

        /// <summary>
        /// Gets the semantic name for a specific attribute-value pair.
        /// Returns null if no semantic mapping exists.
        /// </summary>
        /// <param name="attribute">The attribute name (e.g., "Rarity")</param>
        /// <param name="value">The attribute value (e.g., "LEG")</param>
        /// <returns>The semantic name (e.g., "LEGENDARY") or null if not mapped</returns>
        public string? GetValueSemanticName(string attribute, string value)
        {
            // Matching is exact and case-sensitive. When several mappings share the same pair, the
            // first one wins.
            return ValueSemanticNames.FirstOrDefault(v => v.Attribute == attribute && v.Value == value)?.SemanticName;
        }

        /// <summary>
        /// Gets all attribute value semantic mappings.
        /// </summary>
        public IReadOnlyList<ValueSemanticName> GetAllValueSemanticNames()
        {
            // This returns the live list rather than a copy, so callers that cast it back to List
            // can change it.
            return ValueSemanticNames;
        }

        /// <summary>
        /// IDs of named blocks explicitly tagged by the card designer to be included
        /// in the GetBlock:<blockName>: response.
        /// </summary>
        public List<string> TaggedBlockIds = new List<string>();

        /// <summary>
        /// IDs of color sets tagged by the card designer to be included in the
        /// GetColorSet:<setName>: response.
        /// </summary>
        public List<string> TaggedColorSetIds = new List<string>();

        /// <summary>
        /// Value semantic name mappings for attribute values.
        /// E.g., Attribute "Rarity" = "LEG" maps to "LEGENDARY".
        /// </summary>
        public List<ValueSemanticName> ValueSemanticNames = new List<ValueSemanticName>();

        /// <summary>
        /// Element IDs of blocks that the card author has explicitly forfeited their name claim for.
        /// Pruned by PruneStaleBlockIds when the IDs are no longer present in the layout.
        /// </summary>
        public List<string> UnnamedBlockIds = new List<string>();

        /// <summary>
        /// IDs of keywords explicitly tagged by the card author to be included in the
        /// GetKeyword:<keywordName>: response. The tagging state is stored per-card here.
        /// </summary>
        public List<string> TaggedKeywordIds = new List<string>();

        /// <summary>
        /// Returns whether a named block is tagged for GetBlock:<blockName> responses.
        /// </summary>
        public bool IsBlockTagged(string elementId) => TaggedBlockIds.Contains(elementId);

        /// <summary>
        /// Sets whether a named block is included in GetBlock:<blockName> responses.
        /// </summary>
        public void SetBlockTagged(string elementId, bool tagged)
        {
            // The Contains check keeps the list free of duplicates on tag. Untagging removes just
            // one occurrence, so a duplicate loaded from saved data would stay.
            if (tagged && !TaggedBlockIds.Contains(elementId))
                TaggedBlockIds.Add(elementId);
            else if (!tagged)
                TaggedBlockIds.Remove(elementId);
        }

        /// <summary>
        /// Returns all element IDs currently tagged for GetBlock:<blockName> responses.
        /// </summary>
        public IReadOnlyList<string> GetTaggedBlockIds() => TaggedBlockIds;

        /// <summary>
        /// Returns all CardElementData instances matching TaggedBlockIds, in layout order.
        /// Elements whose IDs are in TaggedBlockIds but are not present in the current
        /// layout (e.g. after deletion without untagging) are silently omitted.
        /// </summary>
        public List<CardElementData> GetAllTaggedElements()
        {
            var result = new List<CardElementData>();
            // Results come in layout order, with front elements before back ones; the order of
            // TaggedBlockIds plays no part. Shared elements are never returned, even when tagged.
            if (LayoutData?.Elements != null)
                result.AddRange(LayoutData.Elements.Where(e => IsBlockTagged(e.ElementId)));
            if (BackLayoutData?.Elements != null)
                result.AddRange(BackLayoutData.Elements.Where(e => IsBlockTagged(e.ElementId)));
            // SharedLayoutData is not included
            return result;
        }

        /// <summary>
        /// Prunes IDs from `TaggedBlockIds` and `UnnamedBlockIds` that no longer correspond to any
        /// block in the current layout.
        /// </summary>
        public void PruneStaleBlockIds()
        {
            // Only front and back IDs count as valid. A tagged or unnamed ID whose element has
            // moved to the shared layout is pruned as stale.
            var validIds = new HashSet<string>();
            if (LayoutData?.Elements != null)
                foreach (var e in LayoutData.Elements) validIds.Add(e.ElementId);
            if (BackLayoutData?.Elements != null)
                foreach (var e in BackLayoutData.Elements) validIds.Add(e.ElementId);

            // Prune only if we found at least one element — an empty layout means the design
            // hasn't been loaded yet and we should not wipe the lists.
            if (validIds.Count > 0)
            {
                TaggedBlockIds.RemoveAll(id => !validIds.Contains(id));
                UnnamedBlockIds.RemoveAll(id => !validIds.Contains(id));
            }
        }

        /// <summary>
        /// Returns whether a keyword is tagged for GetKeyword:<keywordName> responses.
        /// </summary>
        public bool IsKeywordTagged(string keywordId) => TaggedKeywordIds.Contains(keywordId);

        /// <summary>
        /// Sets whether a keyword is included in GetKeyword:<keywordName> responses.
        /// </summary>
        public void SetKeywordTagged(string keywordId, bool tagged)
        {
            if (tagged && !TaggedKeywordIds.Contains(keywordId))
                TaggedKeywordIds.Add(keywordId);
            else if (!tagged)
                TaggedKeywordIds.Remove(keywordId);
        }

        /// <summary>
        /// Returns all IDs currently tagged for GetKeyword:<keywordName> responses.
        /// </summary>
        public IReadOnlyList<string> GetTaggedKeywordIds() => TaggedKeywordIds;

        /// <summary>
        /// Returns whether a color set is tagged for GetColorSet:<colorSetName> responses.
        /// </summary>
        public bool IsColorSetTagged(string colorSetId) => TaggedColorSetIds.Contains(colorSetId);

        /// <summary>
        /// Sets whether a color set is included in GetColorSet:<colorSetName> responses.
        /// </summary>
        public void SetColorSetTagged(string colorSetId, bool tagged)
        {
            if (tagged && !TaggedColorSetIds.Contains(colorSetId))
                TaggedColorSetIds.Add(colorSetId);
            else if (!tagged)
                TaggedColorSetIds.Remove(colorSetId);
        }

        /// <summary>
        /// Returns all IDs currently tagged for GetColorSet:<colorSetName> responses.
        /// </summary>
        public IReadOnlyList<string> GetTaggedColorSetIds() => TaggedColorSetIds;

        /// <summary>
        /// Prunes color-set IDs from `TaggedColorSetIds` that are empty or not accepted
        /// by isValidId. Returns true if any stale data was pruned.
        /// </summary>
        public bool PruneStaleColorSetIds(Func<string, bool> isValidId)
        {
            // A null list returns false instead of throwing, which covers data that deserialized
            // without this field.
            if (TaggedColorSetIds == null || TaggedColorSetIds.Count == 0)
                return false;

            // RemoveAll returns the number of removed IDs, so true means at least one ID was
            // dropped. Null or empty IDs are removed without calling isValidId.
            return TaggedColorSetIds.RemoveAll(id => string.IsNullOrEmpty(id) || !isValidId(id)) > 0;
        }

        /// <summary>
        /// Prunes keyword IDs from `TaggedKeywordIds` that are empty or not accepted
        /// by isValidId (e.g. not present in the currently-loaded keyword manifest).
        /// Returns true if any stale data was pruned.
        /// </summary>
        public bool PruneStaleKeywordIds(Func<string, bool> isValidId)
        {
            if (TaggedKeywordIds == null || TaggedKeywordIds.Count == 0)
                return false;

            return TaggedKeywordIds.RemoveAll(id => string.IsNullOrEmpty(id) || !isValidId(id)) > 0;
        }

        /// <summary>
        /// Restores keyword binding fields (KeywordId, KeywordValueId) on all BlockColor fields
        /// from the template element data. Restores bindings from the provided template
        /// when the card's own data has empty keyword bindings.
        /// </summary>
        public void RestoreBlockColorBindingsFromTemplate(CardDefinition template)
        {
            // Returns with no change when either the card or the template has no front element
            // list.
            if (template == null || template.LayoutData?.Elements == null || LayoutData?.Elements == null)
                return;

            // When template IDs repeat, the last template element with that ID is the one used.
            var templateById = new Dictionary<string, CardElementData>();
            foreach (var tElem in template.LayoutData.Elements)
            {
                if (tElem != null && !string.IsNullOrEmpty(tElem.ElementId))
                    templateById[tElem.ElementId] = tElem;
            }

            // Only front-face elements are matched against the template by ElementId. Back and
            // shared elements are never restored by this method.
            foreach (var elem in LayoutData.Elements)
            {
                if (elem == null || string.IsNullOrEmpty(elem.ElementId))
                    continue;
                if (!templateById.TryGetValue(elem.ElementId, out var tElem))
                    continue;

                // CustomFillColor (border/fill)
                elem.CustomFillColor = RestoreSingleBinding(elem.CustomFillColor, tElem.CustomFillColor);

                // CustomStroke.color
                if (elem.HasCustomStroke && tElem.HasCustomStroke)
                {
                    // CustomStroke is copied out, changed and assigned back, so the restored color
                    // reaches the element only through the reassignment below.
                    var stroke = elem.CustomStroke;
                    stroke.color = RestoreSingleBinding(stroke.color, tElem.CustomStroke.color);
                    // Dropping this assignment would lose the restored stroke binding, because the
                    // change was made on a local copy.
                    elem.CustomStroke = stroke;
                }

                // Type-specific fields
                if (elem is TextElementData ctxt && tElem is TextElementData ttxt)
                    ctxt.FontColor = RestoreSingleBinding(ctxt.FontColor, ttxt.FontColor);

                if (elem is NumberElementData cnum && tElem is NumberElementData tnum)
                    cnum.NumberColor = RestoreSingleBinding(cnum.NumberColor, tnum.NumberColor);

                if (elem is ImageElementData cimg && tElem is ImageElementData timg)
                    cimg.TintColor = RestoreSingleBinding(cimg.TintColor, timg.TintColor);

                if (elem is SymbolElementData csym && tElem is SymbolElementData tsym)
                {
                    csym.TintColor = RestoreSingleBinding(csym.TintColor, tsym.TintColor);
                    csym.SvgFillColor = RestoreSingleBinding(csym.SvgFillColor, tsym.SvgFillColor);
                    csym.SvgStrokeColor = RestoreSingleBinding(csym.SvgStrokeColor, tsym.SvgStrokeColor);
                }
            }
        }

        /// <summary>
        /// Fills a color's keyword binding only when the card's own binding is empty and the
        /// template has one; a non-empty card binding is never overwritten. Only KeywordId and
        /// KeywordValueId are copied, so the card keeps its own Color and TextureGuid. Because
        /// BlockColor is handled as a value here, the caller must assign the returned copy back to
        /// the field.
        /// </summary>
        private static BlockColor RestoreSingleBinding(BlockColor card, BlockColor template)
        {
            // Only restore bindings when the card has empty bindings but template has them.
            bool cardHasKeyword = !string.IsNullOrEmpty(card.KeywordId);
            bool tplHasKeyword = !string.IsNullOrEmpty(template.KeywordId);
            if (!cardHasKeyword && tplHasKeyword)
            {
                card.KeywordId = template.KeywordId;
                card.KeywordValueId = template.KeywordValueId;
            }
            return card;
        }

        /// <summary>
        /// Synchronizes attribute defaults by scanning the layout for bindings.
        /// </summary>
        public void SynchronizeAttributeDefaults(Func<string, string?>? keywordNameResolver = null)
        {
            // With no front element list the method returns before clearing, so existing defaults
            // stay as they are. Only front-face elements are scanned, never back or shared ones.
            if (LayoutData?.Elements == null)
                return;

            // Clear previous scan results to ensure clean synchronization
            var explicitDefaults = AttributeDefaults.Where(a => a.IsExplicitlyDeclared).ToList();
            AttributeDefaults.Clear();
            AttributeDefaults.AddRange(explicitDefaults);

            foreach (var element in LayoutData.Elements)
            {
                if (!string.IsNullOrEmpty(element.KeywordId))
                {
                    // The resolver may return null for an unknown keyword. That null is passed on
                    // as the attribute name and is not filtered out.
                    var attributeName = keywordNameResolver != null
                        ? keywordNameResolver(element.KeywordId)
                        : element.KeywordId;

                    // Element types not matched below still produce a Text default with an empty
                    // value.
                    var kind = ValueKind.Text;
                    var defaultValue = "";

                    if (element is TextElementData textData)
                    {
                        kind = ValueKind.Text;
                        defaultValue = textData.TextContent ?? "";
                    }
                    else if (element is NumberElementData numberData)
                    {
                        kind = ValueKind.Number;
                        // An unbound number falls back to "1", which matches
                        // GetDefaultValueForKind for Number.
                        defaultValue = numberData.NumberContent ?? "1";
                    }
                    else if (element is ImageElementData imageData)
                    {
                        kind = ValueKind.Image;
                        defaultValue = imageData.TextureGuid ?? "";
                    }
                    else if (element is SymbolElementData symbolData)
                    {
                        kind = ValueKind.Symbol;
                        defaultValue = symbolData.TextureGuid ?? "";
                    }

                    AddOrUpdateAttributeDefault(attributeName, kind, defaultValue);
                }

                // Scan every BlockColor field on each element
                ScanBlockColorFields(element, keywordNameResolver);

                // Scan PipSymbolKeyword for NumberElementData
                if (element is NumberElementData numberElement && !string.IsNullOrEmpty(numberElement.PipSymbolKeyword))
                {
                    var attributeName = numberElement.PipSymbolKeyword;
                    var defaultValue = numberElement.DefaultPipSymbolId ?? string.Empty;
                    AddOrUpdateAttributeDefault(attributeName, ValueKind.Symbol, defaultValue);
                }
            }
        }

        /// <summary>
        /// Entries are matched on both name and Kind. The same keyword used as Text and as Color
        /// therefore produces two separate entries.
        /// </summary>
        private void AddOrUpdateAttributeDefault(string attributeName, ValueKind kind, string defaultValue)
        {
            var existing = AttributeDefaults.Find(a => a.AttributeName == attributeName && a.Kind == kind);

            if (existing == null)
            {
                AttributeDefaults.Add(new AttributeDefault
                {
                    AttributeName = attributeName,
                    Kind = kind,
                    DefaultValue = defaultValue,
                    PossibleValues = new List<string>(),
                    IsExplicitlyDeclared = false
                });
            }
            else if (existing.IsExplicitlyDeclared)
            {
                existing.DefaultValue = defaultValue;
            }
        }

        private void ScanBlockColorFields(CardElementData element, Func<string, string?>? keywordNameResolver = null)
        {
            if (element == null)
                return;

            // Scan CustomFillColor (applies to all element types)
            ScanSingleBlockColor(element.CustomFillColor, keywordNameResolver);

            // Scan CustomStroke.Color (applies to all element types)
            if (element.HasCustomStroke)
            {
                ScanSingleBlockColor(element.CustomStroke.color, keywordNameResolver);
            }

            // Scan type-specific BlockColor fields
            if (element is TextElementData textElement)
            {
                ScanSingleBlockColor(textElement.FontColor, keywordNameResolver);
            }
            else if (element is NumberElementData numberElement)
            {
                ScanSingleBlockColor(numberElement.NumberColor, keywordNameResolver);
            }
            else if (element is ImageElementData imageElement)
            {
                ScanSingleBlockColor(imageElement.TintColor, keywordNameResolver);
            }
            else if (element is SymbolElementData symbolElement)
            {
                ScanSingleBlockColor(symbolElement.TintColor, keywordNameResolver);
                ScanSingleBlockColor(symbolElement.SvgFillColor, keywordNameResolver);
                ScanSingleBlockColor(symbolElement.SvgStrokeColor, keywordNameResolver);
            }
        }

        private void ScanSingleBlockColor(BlockColor blockColor, Func<string, string?>? keywordNameResolver = null)
        {
            // Only colors bound to a keyword become attribute defaults. Unbound colors are
            // ignored.
            if (!string.IsNullOrEmpty(blockColor.KeywordId))
            {
                // The serialized BlockColor JSON object is used as the default value.
                var defaultValue = SerializeBlockColor(blockColor);

                // For colors the attribute name is always the raw KeywordId; keywordNameResolver
                // is accepted but never applied here. Text-style bindings above can be renamed
                // while color bindings cannot.
                AddOrUpdateAttributeDefault(blockColor.KeywordId, ValueKind.Color, defaultValue);
            }
        }

        /// <summary>
        /// KeywordId is blanked and KeywordValueId is left unset, so the stored default holds only
        /// the color and texture. Two colors that differ only in their binding serialize to the
        /// same string.
        /// </summary>
        private string SerializeBlockColor(BlockColor blockColor)
        {
            // Serializes the color and texture without the keyword binding.
            return Newtonsoft.Json.JsonConvert.SerializeObject(new BlockColor
            {
                Color = blockColor.Color,
                KeywordId = "",
                TextureGuid = blockColor.TextureGuid ?? ""
            });
        }

        public static string? GetElementValue(CardElementData element)
        {
            if (element == null)
                return null;

            // Unlike SynchronizeAttributeDefaults, an empty NumberContent gives "" here and not
            // "1". Unknown element types also give "".
            return element is TextElementData textElement ? textElement.TextContent ?? "" :
                   element is NumberElementData numberElement ? numberElement.NumberContent ?? "" :
                   element is ImageElementData imageElement ? imageElement.TextureGuid ?? "" :
                   element is SymbolElementData symbolElement ? symbolElement.TextureGuid ?? "" :
                   "";
        }

        public static ValueKind BlockTypeToValueKind(BlockType blockType)
        {
            return blockType switch
            {
                BlockType.Text => ValueKind.Text,
                BlockType.Number => ValueKind.Number,
                BlockType.Image => ValueKind.Image,
                BlockType.Symbol => ValueKind.Symbol,
                _ => ValueKind.Text
            };
        }
    }

    /// <summary>
    /// Represents an attribute with a default value and possible value options.
    /// Used to populate placeholder names and autocomplete options.
    /// </summary>
    [System.Serializable]
    public class AttributeDefault
    {
        /// <summary>
        /// Name of the attribute (e.g., "Rarity", "Power", "Source").
        /// </summary>
        public string AttributeName = string.Empty;

        /// <summary>
        /// Default value for this attribute.
        /// </summary>
        public string DefaultValue = string.Empty;

        /// <summary>
        /// List of possible values for this attribute.
        /// Used for autocomplete options.
        /// </summary>
        public List<string> PossibleValues = new List<string>();

        /// <summary>
        /// Kind of attribute value this describes.
        /// </summary>
        public ValueKind Kind;

        /// <summary>
        /// Index of this value in the binding's possible values array.
        /// </summary>
        public int ValueIndex = 0;

        /// <summary>
        /// True when this default was explicitly declared,
        /// False when it was auto-detected from element bindings during SynchronizeAttributeDefaults.
        /// Explicit defaults are preserved across synchronization passes.
        /// </summary>
        public bool IsExplicitlyDeclared = false;

        /// <summary>
        /// Returns the default value for a given ValueKind.
        /// Text defaults to "Text", Number defaults to "1", others default to empty.
        /// </summary>
        public static string GetDefaultValueForKind(ValueKind kind)
        {
            return kind switch
            {
                ValueKind.Text => "Text",
                ValueKind.Number => "1",
                _ => ""
            };
        }
    }

    /// <summary>
    /// Represents a set of attribute values for a single attribute name.
    /// </summary>
    [System.Serializable]
    public class CardAttributeValueSet
    {
        /// <summary>
        /// Name of the attribute (e.g., "Rarity", "Power", "Source").
        /// </summary>
        public string Attribute = string.Empty;

        /// <summary>
        /// List of possible values for this attribute.
        /// <seealso cref="EnabledStates"/> tracks whether each value is enabled or disabled.
        /// </summary>
        public List<string> Values = new List<string>();

        /// <summary>
        /// Enabled state for each value in <see cref="Values"/> (same index order).
        /// Treated as all-enabled when fewer entries than values.
        /// </summary>
        public List<bool> EnabledStates = new List<bool>();

        /// <summary>
        /// Kind of attribute value this describes.
        /// </summary>
        public ValueKind Kind;

        /// <summary>
        /// Raw input string with delimiter separators (e.g., "red;blue;green").
        /// </summary>
        public string RawInput = string.Empty;

        /// <summary>
        /// Gets the value at a specific index.
        /// Returns null if index is out of range.
        /// </summary>
        public string? GetValueAt(int index)
        {
            // Out-of-range indexes return null instead of throwing.
            if (index < 0 || index >= Values.Count)
                return null;
            return Values[index];
        }

        /// <summary>
        /// Returns whether a value at a specific index is enabled.
        /// Defaults to true when EnabledStates is shorter or empty.
        /// </summary>
        public bool IsValueEnabled(int index)
        {
            // A missing state counts as enabled. For example, with 3 values and EnabledStates
            // [false], index 0 is disabled while indexes 1 and 2 are enabled.
            if (index < 0 || index >= EnabledStates.Count)
                return true;
            return EnabledStates[index];
        }
    }

    /// <summary>
    /// Represents a value semantic name mapping for attribute-value pairs.
    /// E.g., Attribute "Rarity" = "LEG" maps to "LEGENDARY".
    /// </summary>
    [System.Serializable]
    public class ValueSemanticName
    {
        /// <summary>
        /// Name of the attribute (e.g., "Rarity").
        /// </summary>
        public string Attribute = string.Empty;

        /// <summary>
        /// Value of the attribute (e.g., "LEG").
        /// </summary>
        public string Value = string.Empty;

        /// <summary>
        /// Semantic name to use for this attribute-value pair (e.g., "LEGENDARY").
        /// </summary>
        public string SemanticName = string.Empty;
    }

    [Serializable]
    public class LayerData
    {
        public LayerData()
        {
            // Every new layer gets a fresh GUID. Deserialization then overwrites it with the saved
            // LayerId.
            LayerId = Guid.NewGuid().ToString();
        }

        /// <summary>
        /// A null elementId is stored as empty, but layerName is stored as given and may be null.
        /// </summary>
        public LayerData(string elementId, string layerName)
        {
            LayerId = Guid.NewGuid().ToString();
            ElementId = elementId ?? string.Empty;
            LayerName = layerName;
        }

        public string LayerId = string.Empty;
        public string ElementId = string.Empty;
        public string LayerName = string.Empty;
        public bool IsLocked;
        public bool HasCustomName;
        private bool _isVisible = true;
        public bool IsVisible
        {
            get => _isVisible;
            set => _isVisible = value;
        }

        public string ParentGroupId = "";

        /// <summary>
        /// True when the user has deliberately (re)parented this layer into a group.
        /// Prevents synchronization passes from re-deriving its group.
        /// </summary>
        public bool HasManualGroupAssignment;
        public int LayerOrder;

        // Color properties
        public DORROVANColor LayerColor = DORROVANColor.White;
        public bool LayerColorAuthored; // Whether color was explicitly set or inferred
        public string LayerNotes = "";
        
        // Advanced properties
        public DORROVAN.Shared.Data.SFX.BlendMode LayerBlendMode;
        
        /// <summary>
        /// Range: 0..1
        /// </summary>
        public float LayerOpacity = 1f;

        /// <summary>
        /// The copy keeps the same LayerId, so a clone that is added alongside its source ends up
        /// with a duplicate ID.
        /// </summary>
        public LayerData Clone()
        {
            return new LayerData
            {
                LayerId = LayerId,
                ElementId = ElementId,
                LayerName = LayerName,
                _isVisible = _isVisible,
                IsLocked = IsLocked,
                HasCustomName = HasCustomName,

                ParentGroupId = ParentGroupId,
                HasManualGroupAssignment = HasManualGroupAssignment,
                LayerOrder = LayerOrder,
                LayerColor = LayerColor,
                LayerColorAuthored = LayerColorAuthored,
                LayerNotes = LayerNotes,
                LayerBlendMode = LayerBlendMode,
                LayerOpacity = LayerOpacity
            };
        }
    }

    [Serializable]
    public class LayerGroupData
    {
        /// <summary>
        /// This constant is not checked against GetNestingDepth anywhere in this class.
        /// </summary>
        public const int MAX_NESTING_DEPTH = 5;

        /// <summary>
        /// Gets the nesting depth of this group by walking up ParentGroupId chain.
        /// Prevents infinite loops with a visited set.
        /// </summary>
        public int GetNestingDepth(CardEditorData editorData)
        {
            int depth = 0;
            var visited = new HashSet<string>();
            string currentParentId = ParentGroupId;
            // The HashSet stops the walk the first time a group ID repeats, so a parent cycle
            // still ends. For example, A→B→A gives a depth of 2.
            while (!string.IsNullOrEmpty(currentParentId) && visited.Add(currentParentId))
            {
                depth++;
                // A missing parent counts toward depth and then ends the walk. A dangling
                // ParentGroupId therefore still gives a depth of 1.
                var parent = editorData.FindGroupById(currentParentId);
                currentParentId = parent?.ParentGroupId ?? string.Empty;
            }
            return depth;
        }

        public LayerGroupData()
        {
            GroupId = Guid.NewGuid().ToString();
        }

        public LayerGroupData(string groupName)
        {
            GroupId = Guid.NewGuid().ToString();
            GroupName = groupName;
        }

        public string GroupId = string.Empty;
        public string GroupName = string.Empty;
        public string ParentGroupId = "";
        public bool IsExpanded = true;
        public bool IsVisible = true;
        public bool IsLocked;
        public int GroupOrder;
        public bool HasCustomName;

        // Color properties
        public DORROVANColor GroupColor = DORROVANColor.White;
        public string GroupNotes = "";
        
        // Advanced properties
        public DORROVAN.Shared.Data.SFX.BlendMode GroupBlendMode;
        
        /// <summary>
        /// Range: 0..1
        /// </summary>
        public float GroupOpacity = 1f;
        
        // SFX effects list
        public List<DORROVAN.Shared.Data.SFX.LayerEffectData> GroupEffects = new List<DORROVAN.Shared.Data.SFX.LayerEffectData>();
        
        /// <summary>
        /// True for permanent system groups.
        /// </summary>
        public bool IsSystem;

        public LayerGroupData Clone()
        {
            // Like LayerData, the clone keeps the same GroupId.
            var cloned = new LayerGroupData
            {
                GroupId = GroupId,
                GroupName = GroupName,
                ParentGroupId = ParentGroupId,
                IsExpanded = IsExpanded,
                IsVisible = IsVisible,
                IsLocked = IsLocked,
                GroupOrder = GroupOrder,
                GroupColor = GroupColor,
                GroupNotes = GroupNotes,
                HasCustomName = HasCustomName,
                GroupBlendMode = GroupBlendMode,
                GroupOpacity = GroupOpacity,
                IsSystem = IsSystem,
                GroupEffects = new List<DORROVAN.Shared.Data.SFX.LayerEffectData>()
            };
            
            // Clone effects list
            if (this.GroupEffects != null)
            {
                foreach (var fx in this.GroupEffects)
                {
                    // A null entry in GroupEffects throws here.
                    cloned.GroupEffects.Add(fx.Clone());
                }
            }
            return cloned;
        }
    }
}
