using System.Collections.Generic;
using DORROVAN.Shared.Data;
using Newtonsoft.Json;

namespace DORROVAN.Shared.Data
{
    /// <summary>
    /// Symbol block - SVG image elements
    /// </summary>
    [System.Serializable]
    public class SymbolElementData : CardElementData
    {
        /// <summary>
        /// Asset key for the symbol.
        /// </summary>
        public string TextureGuid = string.Empty;

        /// <summary>
        /// Display name for the symbol asset
        /// </summary>
        public string AssetDisplayName = string.Empty;

        /// <summary>
        /// Base tint color for the image.
        /// For User Symbols: defines initial fill color at 100% opacity
        /// For Internal Symbols: works as multiply filter
        /// </summary>
        public BlockColor TintColor = DORROVANColor.White;

        /// <summary>
        /// SVG path fill color (for user symbols)
        /// </summary>
        public BlockColor SvgFillColor = DORROVANColor.White;

        /// <summary>
        /// Original SVG fill color (for user symbols).
        /// Used as runtime base for blending with background.
        /// Default is white - the "untinted" state for multiply operations.
        /// </summary>
        public BlockColor OriginalSvgFillColor = DORROVANColor.White;

        /// <summary>
        /// Custom SVG fill color override (user symbols only)
        /// </summary>
        public bool UseCustomSvgFillColor = false;

        /// <summary>
        /// SVG path stroke color (for user symbols)
        /// </summary>
        public BlockColor SvgStrokeColor = DORROVANColor.Black;

        /// <summary>
        /// SVG path stroke width in mm (for user symbols)
        /// </summary>
        public float SvgStrokeWidth = 0f;

        /// <summary>
        /// Custom SVG stroke override (user symbols only)
        /// </summary>
        public bool UseCustomSvgStroke = false;

        // === CONTENT CONTROL ===
        /// <summary>
        /// Toggle for custom content control mode.
        /// When true: Custom control (mm-based size, alignment-relative positioning)
        /// When false: Automatic mode (percentage-based, edge-relative positioning)
        /// </summary>
        public bool UseCustomContentPositioning = false;

        /// <summary>
        /// Left position in mm - ONLY for custom content control mode
        /// </summary>
        public float ContentLeftMm = 0f;

        /// <summary>
        /// Top position in mm - ONLY for custom content control mode
        /// </summary>
        public float ContentTopMm = 0f;

        /// <summary>
        /// Content width in mm - ONLY for custom content control mode
        /// </summary>
        public float ContentWidthMm = 100f;

        /// <summary>
        /// Content height in mm - ONLY for custom content control mode
        /// </summary>
        public float ContentHeightMm = 100f;

        /// <summary>
        /// Content rotation in degrees (applies to image/symbol only) - ONLY for custom content control mode
        /// </summary>
        public float ContentRotationDegrees = 0f;

        /// <summary>
        /// Content horizontal flip (mirror left-right)
        /// </summary>
        public bool ContentFlippedHorizontal = false;

        /// <summary>
        /// Content vertical flip (mirror up-down)
        /// </summary>
        public bool ContentFlippedVertical = false;

        /// <summary>
        /// Content scale mode - ONLY for custom content control mode
        /// Defines how content scales relative to container size changes
        /// </summary>
        public int ContentScaleMode = 0;

        /// <summary>
        /// Content scale reference - ONLY for custom content control mode
        /// Defines reference dimension for dynamic scaling (width vs height)
        /// </summary>
        public int ContentScaleReference = 0;

        // === PERCENTAGE-BASED CONTENT POSITIONING (Automatic Mode) ===
        /// <summary>
        /// Content width as percentage of container width (automatic mode only)
        /// 100% = fits to full container width, <100% = padding on sides
        /// </summary>
        public float ContentWidthPercent = 100.0f;

        /// <summary>
        /// Content height as percentage of container height (automatic mode only)
        /// 100% = fits to full container height, <100% = padding top/bottom
        /// </summary>
        public float ContentHeightPercent = 100.0f;

        // === SYMBOL DISPLAY SIZING ===
        /// <summary>
        /// Determines if the symbol uses its natural display size (based on its original dimensions and DPI)
        /// When true, the symbol will render at its intended physical size regardless of card dimensions
        /// When false, the symbol will be stretched to fit the element's Width and Height
        /// Default is true for proper authored appearance
        /// </summary>
        public bool UseDisplaySize = true;

        /// <summary>
        /// Natural width in millimeters (from bitmap size + DPI)
        /// </summary>
        public float NaturalWidthMm = 0f;

        /// <summary>
        /// Natural height in millimeters (from bitmap size + DPI)
        /// </summary>
        public float NaturalHeightMm = 0f;

        /// <summary>
        /// Source DPI for the original symbol (default 300 for typical high-quality assets)
        /// </summary>
        public float SourceDPI = 300f;

        // === NATURAL SIZE PIXELS FOR PIP ASSETS ===
        /// <summary>
        /// Natural width in pixels (original asset resolution) - for Pip symbols with fixed scaling
        /// </summary>
        public int NaturalWidthPixels = 0;

        /// <summary>
        /// Natural height in pixels (original asset resolution) - for Pip symbols with fixed scaling
        /// </summary>
        public int NaturalHeightPixels = 0;

        // === ABSOLUTE PIXEL POSITIONING (Pip Only) ===
        /// <summary>
        /// Toggle for absolute pixel positioning mode (Pip-specific).
        /// When true: Position/size in exact pixel values relative to top-left of card.
        /// When false: Use aligned float (-1.0 to +1.0) positioning.
        /// Absolute mode enables positions larger than elements themselves.
        /// </summary>
        public bool UseAbsoluteContentPositioning = false;

        /// <summary>
        /// Percentage-based left/top offsets, with no case in TrySetProperty and no entry in the
        /// synchronized or overridable lists here; CreateClone copies them.
        /// </summary>
        public float ContentLeftPercent = 0;
        public float ContentTopPercent = 0;

        /// <summary>
        /// Pixel-based left/top offsets for absolute mode; like the percent offsets, CreateClone
        /// copies them.
        /// </summary>
        public float ContentLeftPixels = 0;
        public float ContentTopPixels = 0;

        /// <summary>
        /// Pixel-based content size for absolute mode; these are also copied on a clone.
        /// </summary>
        public float ContentWidthPixels = 0;
        public float ContentHeightPixels = 0;

        /// <summary>
        /// Parameterless constructor for deserialization and object initializers; BlockType is set
        /// after the base constructor runs, so the base default never sticks.
        /// </summary>
        public SymbolElementData() : base()
        {
            BlockType = BlockType.Symbol;
        }

        /// <summary>
        /// Default 15 x 15 is forwarded to the base constructor as the element's Width and Height.
        /// </summary>
        public SymbolElementData(string name, float width = 15f, float height = 15f) : base(name, width, height)
        {
            BlockType = BlockType.Symbol;
        }

        /// <summary>
        /// Try to set a property value using JSON deserialization (Symbol-specific properties only)
        /// </summary>
        /// <param name="propertyName">The property name to set</param>
        /// <param name="valueJson">The JSON-encoded value</param>
        /// <param name="jsonSettings">JSON serializer settings</param>
        /// <returns>True if property was set successfully, false otherwise</returns>
        public override bool TrySetProperty(string propertyName, string valueJson, Newtonsoft.Json.JsonSerializerSettings jsonSettings)
        {
            // Only a subset of symbol fields is handled here; any name not listed, including the
            // SVG fill and stroke fields and the display-size fields, falls through to the base
            // class and may return false there.
            switch (propertyName)
            {
                case nameof(TextureGuid):
                    // A JSON null deserializes to null, so it is normalized to an empty string to
                    // keep the field non-null.
                    TextureGuid = JsonConvert.DeserializeObject<string>(valueJson, jsonSettings) ?? string.Empty;
                    return true;

                case nameof(AssetDisplayName):
                    AssetDisplayName = JsonConvert.DeserializeObject<string>(valueJson, jsonSettings) ?? string.Empty;
                    return true;

                case nameof(TintColor):
                    // Unlike the string cases there is no null fallback here, so a JSON null
                    // yields whatever default BlockColor deserialization gives.
                    TintColor = JsonConvert.DeserializeObject<BlockColor>(valueJson, jsonSettings);
                    return true;

                case nameof(UseCustomContentPositioning):
                    UseCustomContentPositioning = JsonConvert.DeserializeObject<bool>(valueJson, jsonSettings);
                    return true;

                case nameof(ContentLeftMm):
                    ContentLeftMm = JsonConvert.DeserializeObject<float>(valueJson, jsonSettings);
                    return true;

                case nameof(ContentTopMm):
                    ContentTopMm = JsonConvert.DeserializeObject<float>(valueJson, jsonSettings);
                    return true;

                case nameof(ContentWidthMm):
                    ContentWidthMm = JsonConvert.DeserializeObject<float>(valueJson, jsonSettings);
                    return true;

                case nameof(ContentHeightMm):
                    ContentHeightMm = JsonConvert.DeserializeObject<float>(valueJson, jsonSettings);
                    return true;

                case nameof(ContentRotationDegrees):
                    ContentRotationDegrees = JsonConvert.DeserializeObject<float>(valueJson, jsonSettings);
                    return true;

                case nameof(ContentFlippedHorizontal):
                    ContentFlippedHorizontal = JsonConvert.DeserializeObject<bool>(valueJson, jsonSettings);
                    return true;

                case nameof(ContentFlippedVertical):
                    ContentFlippedVertical = JsonConvert.DeserializeObject<bool>(valueJson, jsonSettings);
                    return true;

                case nameof(ContentScaleMode):
                    ContentScaleMode = JsonConvert.DeserializeObject<int>(valueJson, jsonSettings);
                    return true;

                case nameof(ContentScaleReference):
                    ContentScaleReference = JsonConvert.DeserializeObject<int>(valueJson, jsonSettings);
                    return true;

                default:
                    return base.TrySetProperty(propertyName, valueJson, jsonSettings);
            }
        }

        /// <summary>
        /// Names whose values a child element copies from its parent template; each entry needs a
        /// matching case in SynchronizeProperty, or it is silently left unchanged.
        /// </summary>
        public override List<string> GetSynchronizedProperties()
        {
            return new List<string>
            {
                nameof(TextureGuid),
                nameof(AssetDisplayName),
                nameof(TintColor),
                nameof(SvgFillColor),
                nameof(OriginalSvgFillColor),
                nameof(UseCustomSvgFillColor),
                nameof(SvgStrokeColor),
                nameof(SvgStrokeWidth),
                nameof(UseCustomSvgStroke),
                nameof(ContentScaleMode),
                nameof(ContentScaleReference),
                nameof(UseDisplaySize),
                nameof(NaturalWidthMm),
                nameof(NaturalHeightMm),
                nameof(SourceDPI),
                nameof(NaturalWidthPixels),
                nameof(NaturalHeightPixels),
                // Keep normal positioning synchronized
                nameof(UseCustomContentPositioning),
                nameof(ContentLeftMm),
                nameof(ContentTopMm),
                nameof(ContentWidthMm),
                nameof(ContentHeightMm),
            };
        }

        /// <summary>
        /// Names a child may override locally; the positioning names appear in both this list and
        /// the synchronized list, so they follow the parent until overridden.
        /// </summary>
        public override List<string> GetOverridableProperties()
        {
            // Start with base class overridable properties (common to all derived element types)
            var overridable = base.GetOverridableProperties();

            // Add symbol-specific overridable content positioning properties
            overridable.AddRange(new[]
            {
                nameof(ContentRotationDegrees),
                nameof(ContentFlippedHorizontal),
                nameof(ContentFlippedVertical),

                // Normal positioning overrides are element-level like text elements.
                nameof(UseCustomContentPositioning),
                nameof(ContentLeftMm),
                nameof(ContentTopMm),
                nameof(ContentWidthMm),
                nameof(ContentHeightMm),
            });

            return overridable;
        }

        /// <summary>
        /// The base class syncs shared fields first; symbol fields are copied only when the parent
        /// is also a symbol, so a parent of another type leaves them untouched.
        /// </summary>
        public override void SynchronizeProperty(CardElementData parent, string propertyName)
        {
            base.SynchronizeProperty(parent, propertyName);

            // An unknown property name matches no case and is ignored rather than reported.
            if (parent is SymbolElementData parentSymbol)
            {
                switch (propertyName)
                {
                    case nameof(TextureGuid):
                        TextureGuid = parentSymbol.TextureGuid;
                        break;
                    case nameof(AssetDisplayName):
                        AssetDisplayName = parentSymbol.AssetDisplayName;
                        break;
                    case nameof(TintColor):
                        TintColor = parentSymbol.TintColor;
                        break;
                    case nameof(SvgFillColor):
                        SvgFillColor = parentSymbol.SvgFillColor;
                        break;
                    case nameof(OriginalSvgFillColor):
                        OriginalSvgFillColor = parentSymbol.OriginalSvgFillColor;
                        break;
                    case nameof(UseCustomSvgFillColor):
                        UseCustomSvgFillColor = parentSymbol.UseCustomSvgFillColor;
                        break;
                    case nameof(SvgStrokeColor):
                        SvgStrokeColor = parentSymbol.SvgStrokeColor;
                        break;
                    case nameof(SvgStrokeWidth):
                        SvgStrokeWidth = parentSymbol.SvgStrokeWidth;
                        break;
                    case nameof(UseCustomSvgStroke):
                        UseCustomSvgStroke = parentSymbol.UseCustomSvgStroke;
                        break;
                    case nameof(ContentScaleMode):
                        ContentScaleMode = parentSymbol.ContentScaleMode;
                        break;
                    case nameof(ContentScaleReference):
                        ContentScaleReference = parentSymbol.ContentScaleReference;
                        break;
                    case nameof(UseDisplaySize):
                        UseDisplaySize = parentSymbol.UseDisplaySize;
                        break;
                    case nameof(NaturalWidthMm):
                        NaturalWidthMm = parentSymbol.NaturalWidthMm;
                        break;
                    case nameof(NaturalHeightMm):
                        NaturalHeightMm = parentSymbol.NaturalHeightMm;
                        break;
                    case nameof(SourceDPI):
                        SourceDPI = parentSymbol.SourceDPI;
                        break;
                    case nameof(NaturalWidthPixels):
                        NaturalWidthPixels = parentSymbol.NaturalWidthPixels;
                        break;
                    case nameof(NaturalHeightPixels):
                        NaturalHeightPixels = parentSymbol.NaturalHeightPixels;
                        break;
                    // Keep normal positioning synchronized
                    case nameof(UseCustomContentPositioning):
                        UseCustomContentPositioning = parentSymbol.UseCustomContentPositioning;
                        break;
                    case nameof(ContentLeftMm):
                        ContentLeftMm = parentSymbol.ContentLeftMm;
                        break;
                    case nameof(ContentTopMm):
                        ContentTopMm = parentSymbol.ContentTopMm;
                        break;
                    case nameof(ContentWidthMm):
                        ContentWidthMm = parentSymbol.ContentWidthMm;
                        break;
                    case nameof(ContentHeightMm):
                        ContentHeightMm = parentSymbol.ContentHeightMm;
                        break;
                }
            }
        }

        /// <summary>
        /// Get the natural size of the symbol in millimeters
        /// </summary>
        public DORROVANVector2 GetNaturalSizeMillimeters()
        {
            // Returns 0 x 0 until UpdateDisplaySize has stored a valid bitmap size.
            return new DORROVANVector2(NaturalWidthMm, NaturalHeightMm);
        }

        /// <summary>
        /// Raw stored pixel counts; these are not scaled by SourceDPI.
        /// </summary>
        public DORROVANVector2 GetNaturalSizePixels()
        {
            return new DORROVANVector2(NaturalWidthPixels, NaturalHeightPixels);
        }

        /// <summary>
        /// Get the display size in pixels (natural size or element size based on UseDisplaySize flag).
        /// </summary>
        public DORROVANVector2 GetDisplaySize(float pixelsPerMm)
        {
            // Natural size is used only when both dimensions are positive; otherwise falls back to
            // the element box even if UseDisplaySize is true. Example: 20 mm natural width at 10
            // px/mm gives 200 px.
            if (UseDisplaySize && NaturalWidthMm > 0 && NaturalHeightMm > 0)
            {
                return new DORROVANVector2(NaturalWidthMm * pixelsPerMm, NaturalHeightMm * pixelsPerMm);
            }

            // Convert element dimensions to pixels
            float elementWidthMm = Width.Value;
            // Width and Height values are taken as millimetres without checking their unit.
            float elementHeightMm = Height.Value;

            return new DORROVANVector2(elementWidthMm * pixelsPerMm, elementHeightMm * pixelsPerMm);
        }

        /// <summary>
        /// Check if the symbol has valid display size information
        /// </summary>
        public bool HasValidDisplaySize()
        {
            // Does not look at UseDisplaySize; it reports only whether the natural size has been
            // measured.
            return NaturalWidthMm > 0 && NaturalHeightMm > 0;
        }

        /// <summary>
        /// Update the display size based on new bitmap dimensions and DPI
        /// </summary>
        /// <param name="widthPixels">Width of the bitmap in pixels</param>
        /// <param name="heightPixels">Height of the bitmap in pixels</param>
        /// <param name="sourceDPI">Source DPI of the original asset</param>
        public void UpdateDisplaySize(int widthPixels, int heightPixels, float sourceDPI = 300f)
        {
            // Zero or negative dimensions leave every stored size field unchanged.
            if (widthPixels > 0 && heightPixels > 0)
            {
                // Store natural pixel dimensions
                NaturalWidthPixels = widthPixels;
                NaturalHeightPixels = heightPixels;
                // A non-positive DPI falls back to 300, which also keeps the division below from
                // producing infinity.
                SourceDPI = sourceDPI > 0 ? sourceDPI : 300f;

                // Calculate new millimeter dimensions: pixels / source_dpi * 25.4mm_per_inch
                float newWidthMm = (float)widthPixels / SourceDPI * 25.4f;
                // Example: 600 px at 300 DPI is 600 / 300 * 25.4 = 50.8 mm.
                float newHeightMm = (float)heightPixels / SourceDPI * 25.4f;

                NaturalWidthMm = newWidthMm;
                NaturalHeightMm = newHeightMm;
            }
        }

        /// <summary>
        /// Field-by-field copy; ExtraStrokes gets a new list and CustomShape and Rendering are
        /// cloned, so edits to those on the clone do not reach this element. ElementId is not
        /// assigned here.
        /// </summary>
        public override CardElementData CreateClone(string cloneName = null)
        {
            var clone = new SymbolElementData
            {
                ElementName = cloneName ?? this.ElementName,
                KeywordId = this.KeywordId,
                BlockType = this.BlockType,
                PositionX = this.PositionX,
                PositionY = this.PositionY,
                Anchor = this.Anchor,
                RotationDegrees = this.RotationDegrees,
                Width = this.Width,
                Height = this.Height,
                IsVisible = this.IsVisible,
                MirrorHorizontal = this.MirrorHorizontal,
                MirrorVertical = this.MirrorVertical,
                HasCustomFillColor = this.HasCustomFillColor,
                CustomFillColor = this.CustomFillColor,
                IsNoColorFill = this.IsNoColorFill,
                HasCustomStroke = this.HasCustomStroke,
                CustomStroke = this.CustomStroke,
                IsNoColorStroke = this.IsNoColorStroke,
                ExtraStrokes = new List<StrokeData>(this.ExtraStrokes),
                ZSeparationAboveMm = this.ZSeparationAboveMm,
                ZSeparationBelowMm = this.ZSeparationBelowMm,
                BlockShape = this.BlockShape,
                ShapeRegular = this.ShapeRegular,
                CornerRadiusMm = this.CornerRadiusMm,
                CornerStyle = this.CornerStyle,
                CustomShape = this.CustomShape?.Clone(),
                IsReferencePip = this.IsReferencePip,
                Rendering = (Rendering ?? new ElementRenderingData()).Clone(), // Deep-copy resolved render data.
                TextureGuid = this.TextureGuid,
                AssetDisplayName = this.AssetDisplayName,
                TintColor = this.TintColor,
                SvgFillColor = this.SvgFillColor,
                OriginalSvgFillColor = this.OriginalSvgFillColor,
                UseCustomSvgFillColor = this.UseCustomSvgFillColor,
                SvgStrokeColor = this.SvgStrokeColor,
                SvgStrokeWidth = this.SvgStrokeWidth,
                UseCustomSvgStroke = this.UseCustomSvgStroke,
                UseCustomContentPositioning = this.UseCustomContentPositioning,
                ContentLeftMm = this.ContentLeftMm,
                ContentTopMm = this.ContentTopMm,
                ContentWidthMm = this.ContentWidthMm,
                ContentHeightMm = this.ContentHeightMm,
                ContentRotationDegrees = this.ContentRotationDegrees,
                ContentFlippedHorizontal = this.ContentFlippedHorizontal,
                ContentFlippedVertical = this.ContentFlippedVertical,
                ContentScaleMode = this.ContentScaleMode,
                ContentScaleReference = this.ContentScaleReference,
                UseDisplaySize = this.UseDisplaySize,
                NaturalWidthMm = this.NaturalWidthMm,
                NaturalHeightMm = this.NaturalHeightMm,
                SourceDPI = this.SourceDPI,
                NaturalWidthPixels = this.NaturalWidthPixels,
                NaturalHeightPixels = this.NaturalHeightPixels,
                ContentWidthPercent = this.ContentWidthPercent,
                ContentHeightPercent = this.ContentHeightPercent,
                UseAbsoluteContentPositioning = this.UseAbsoluteContentPositioning,
                ContentLeftPercent = this.ContentLeftPercent,
                ContentTopPercent = this.ContentTopPercent,
                ContentLeftPixels = this.ContentLeftPixels,
                ContentTopPixels = this.ContentTopPixels,
                ContentWidthPixels = this.ContentWidthPixels,
                ContentHeightPixels = this.ContentHeightPixels,
            };

            // Any symbol field not listed in the initializer keeps its default on the clone.
            return clone;
        }

        /// <summary>
        /// Update symbol-specific GUID references during card duplication
        /// </summary>
        /// <param name="guidTranslations">Dictionary of original GUID to new GUID mappings</param>
        /// <param name="sourceCatalogUid">UID of the original catalog</param>
        /// <param name="targetCatalogUid">UID of the new/target catalog</param>
        /// <returns>True if any references were updated</returns>
        public override bool UpdateReferencesForDuplication(IDictionary<string, string> guidTranslations,
                                                          string sourceCatalogUid, string targetCatalogUid)
        {
            // Base references are translated first; hasUpdates then ORs in each symbol-specific
            // change.
            bool hasUpdates = base.UpdateReferencesForDuplication(guidTranslations, sourceCatalogUid, targetCatalogUid);

            // Update TextureGuid
            var updatedTextureGuid = DuplicationHelper.UpdateAssetKey(
                this.TextureGuid, guidTranslations, targetCatalogUid);
            // A null result means the key was not translated, so the existing key is kept.
            if (updatedTextureGuid != null)
            {
                this.TextureGuid = updatedTextureGuid;
                hasUpdates = true;
            }

            // Update nested color objects
            var tintColor = this.TintColor;
            // BlockColor is updated through a local copy and written back, which is needed if it
            // is a value type; the write happens only when something changed.
            if (tintColor.UpdateReferencesForDuplication(guidTranslations, sourceCatalogUid, targetCatalogUid))
            {
                this.TintColor = tintColor;
                hasUpdates = true;
            }

            // OriginalSvgFillColor is not passed through translation here, only tint, fill and
            // stroke.
            var svgFillColor = this.SvgFillColor;
            if (svgFillColor.UpdateReferencesForDuplication(guidTranslations, sourceCatalogUid, targetCatalogUid))
            {
                this.SvgFillColor = svgFillColor;
                hasUpdates = true;
            }

            // Same copy, update and write-back pattern as the tint color.
            var svgStrokeColor = this.SvgStrokeColor;
            if (svgStrokeColor.UpdateReferencesForDuplication(guidTranslations, sourceCatalogUid, targetCatalogUid))
            {
                this.SvgStrokeColor = svgStrokeColor;
                hasUpdates = true;
            }

            // True if the base or any of the texture, tint, fill or stroke references changed.
            return hasUpdates;
        }
    }
}
