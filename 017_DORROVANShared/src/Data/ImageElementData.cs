/*
 * Holds data for an image element: a texture reference, a tint, content layout fields in
 * millimetres, percent and pixel forms, and the image's natural size. TrySetProperty assigns part
 * of these fields by name. SynchronizeProperty copies the names listed by
 * GetSynchronizedProperties from an image parent, and GetOverridableProperties adds content layout
 * names to the base list. UpdateNaturalSizing converts pixels and DPI to millimetres, and
 * GetDisplaySize uses those values when UseDisplaySize is on. UpdateReferencesForDuplication
 * remaps the texture key and tint for a target catalog.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace DORROVAN.Shared.Data
{
    /// <summary>
    /// High-performance image element with direct texture storage and callback-free rendering
    /// </summary>
    [Serializable]
    public class ImageElementData : CardElementData
    {
        public string TextureGuid = string.Empty;   // GUID reference instead of embedded base64
        public string AssetDisplayName = string.Empty; // Tooltip text — set from asset name at article application time
        /// <summary>
        /// The tint starts as white cast to BlockColor, and duplication may remap it.
        /// </summary>
        public BlockColor TintColor = (BlockColor)DORROVANColor.White;
        
        // Content layout fields
        public bool UseCustomContentPositioning = false;
        /// <summary>
        /// These four fields start as a box at 0,0 that is 100 by 100. TrySetProperty,
        /// SynchronizeProperty and CreateClone all handle them.
        /// </summary>
        public float ContentLeftMm = 0f;
        public float ContentTopMm = 0f;
        public float ContentWidthMm = 100f;
        public float ContentHeightMm = 100f;
        public float ContentRotationDegrees = 0f;
        public bool ContentFlippedHorizontal = false;
        public bool ContentFlippedVertical = false;
        public int ContentScaleMode = 0;          // ContentScaleModes as int to avoid compile dependency
        public int ContentScaleReference = 0;     // T=0, R=1, TP=2, RP=3, ST=4, SR=5

        // Natural sizing fields for proper aspect ratio and print scaling
        public bool UseDisplaySize = true;        // true = display at natural size, false = scale to fit container
        /// <summary>
        /// UpdateNaturalSizing sets these five fields together. GetDisplaySize and
        /// HasValidDisplaySize read only the two millimetre values.
        /// </summary>
        public float NaturalWidthMm = 0f;          // Natural width in millimeters
        public float NaturalHeightMm = 0f;         // Natural height in millimeters
        /// <summary>
        /// This default matches the sourceDPI default of UpdateNaturalSizing.
        /// </summary>
        public float SourceDPI = 300f;             // Source image DPI for calculations
        public int NaturalWidthPixels = 0;         // Natural width in pixels
        public int NaturalHeightPixels = 0;        // Natural height in pixels
        
        // Content area fields as percentage of containing block (DORROVAN coordinate system)
        public float ContentLeftPercent = 0f;      // Left offset as % of container width (0-100)
        public float ContentTopPercent = 0f;       // Top offset as % of container height (0-100)
        public float ContentWidthPercent = 100f;   // Width as % of container width (0-100)
        public float ContentHeightPercent = 100f;  // Height as % of container height (0-100)
        
        // Content area fields as pixels for Godot coordinate system
        public float ContentLeftPixels = 0f;       // Left offset in pixels (Godot coordinate system)
        public float ContentTopPixels = 0f;        // Top offset in pixels (Godot coordinate system)
        public float ContentWidthPixels = 0f;       // Width in pixels (Godot coordinate system)
        public float ContentHeightPixels = 0f;      // Height in pixels (Godot coordinate system)
        public bool UseAbsoluteContentPositioning = false; // Flag for new absolute pixel positioning

        /// <summary>
        /// CreateClone starts from this constructor and then copies BlockType from the source.
        /// </summary>
        public ImageElementData()
        {
            BlockType = BlockType.Image;
        }

        public ImageElementData(string name, float width = 20f, float height = 20f) : base(name, width, height)
        {
            BlockType = BlockType.Image;
        }

        /// <summary>
        /// Set a property value by name, falling back to the base implementation.
        /// Extends base with ImageElementData-specific texture and content properties.
        /// </summary>
        public override bool TrySetProperty(string propertyName, string valueJson, JsonSerializerSettings jsonSettings)
        {
            // For the two string properties, a JSON null is stored as an empty string.
            // UseDisplaySize and the natural-size names have no case here, so they fall through to
            // the base class.
            switch (propertyName)
            {
                // Image content properties
                case "TextureGuid": TextureGuid = JsonConvert.DeserializeObject<string>(valueJson, jsonSettings) ?? string.Empty; return true;
                case "AssetDisplayName": AssetDisplayName = JsonConvert.DeserializeObject<string>(valueJson, jsonSettings) ?? string.Empty; return true;
                case "TintColor": TintColor = JsonConvert.DeserializeObject<BlockColor>(valueJson, jsonSettings); return true;
                case "UseCustomContentPositioning": UseCustomContentPositioning = JsonConvert.DeserializeObject<bool>(valueJson, jsonSettings); return true;
                case "ContentLeftMm": ContentLeftMm = JsonConvert.DeserializeObject<float>(valueJson, jsonSettings); return true;
                case "ContentTopMm": ContentTopMm = JsonConvert.DeserializeObject<float>(valueJson, jsonSettings); return true;
                case "ContentWidthMm": ContentWidthMm = JsonConvert.DeserializeObject<float>(valueJson, jsonSettings); return true;
                case "ContentHeightMm": ContentHeightMm = JsonConvert.DeserializeObject<float>(valueJson, jsonSettings); return true;
                case "ContentRotationDegrees": ContentRotationDegrees = JsonConvert.DeserializeObject<float>(valueJson, jsonSettings); return true;
                case "ContentFlippedHorizontal": ContentFlippedHorizontal = JsonConvert.DeserializeObject<bool>(valueJson, jsonSettings); return true;
                case "ContentFlippedVertical": ContentFlippedVertical = JsonConvert.DeserializeObject<bool>(valueJson, jsonSettings); return true;
                case "ContentScaleMode": ContentScaleMode = JsonConvert.DeserializeObject<int>(valueJson, jsonSettings); return true;
                case "ContentScaleReference": ContentScaleReference = JsonConvert.DeserializeObject<int>(valueJson, jsonSettings); return true;
                
                default:
                    return base.TrySetProperty(propertyName, valueJson, jsonSettings);
            }
        }

        /// <summary>
        /// Returns a new list of 16 names each call, without including base names. It matches the
        /// cases SynchronizeProperty handles one for one. Rotation and flips are left out.
        /// </summary>
        public override List<string> GetSynchronizedProperties()
        {
            return
            [
                "TextureGuid",
                "AssetDisplayName",
                "TintColor",
                "ContentScaleMode",
                "ContentScaleReference",
                "UseDisplaySize",
                "NaturalWidthMm",
                "NaturalHeightMm",
                "SourceDPI",
                "NaturalWidthPixels",
                "NaturalHeightPixels",
                "UseCustomContentPositioning",
                "ContentLeftMm",
                "ContentTopMm",
                "ContentWidthMm",
                "ContentHeightMm",
            ];
        }

        /// <summary>
        /// Appends eight names to the base list. Rotation and the two flips appear only here. The
        /// positioning flag and the millimetre box also appear in the synchronized list.
        /// </summary>
        public override List<string> GetOverridableProperties()
        {
            var propertyList = base.GetOverridableProperties();
            propertyList.AddRange(["ContentRotationDegrees",
                "ContentFlippedHorizontal",
                "ContentFlippedVertical",
                "UseCustomContentPositioning",
                "ContentLeftMm",
                "ContentTopMm",
                "ContentWidthMm",
                "ContentHeightMm",
            ]);
            return propertyList;
        }

        /// <summary>
        /// The base copy runs first for every name. A non-image parent stops after that, and a name
        /// with no case below changes nothing here.
        /// </summary>
        public override void SynchronizeProperty(CardElementData parent, string propertyName)
        {
            base.SynchronizeProperty(parent, propertyName);
            if (parent is not ImageElementData imageParent)
                return;
            
            switch (propertyName)
            {
                case "TextureGuid":
                    TextureGuid = imageParent.TextureGuid;
                    break;
                case "AssetDisplayName":
                    AssetDisplayName = imageParent.AssetDisplayName;
                    break;
                case "TintColor":
                    TintColor = imageParent.TintColor;
                    break;
                case "ContentScaleMode":
                    ContentScaleMode = imageParent.ContentScaleMode;
                    break;
                case "ContentScaleReference":
                    ContentScaleReference = imageParent.ContentScaleReference;
                    break;
                case "UseDisplaySize":
                    UseDisplaySize = imageParent.UseDisplaySize;
                    break;
                case "NaturalWidthMm":
                    NaturalWidthMm = imageParent.NaturalWidthMm;
                    break;
                case "NaturalHeightMm":
                    NaturalHeightMm = imageParent.NaturalHeightMm;
                    break;
                case "SourceDPI":
                    SourceDPI = imageParent.SourceDPI;
                    break;
                case "NaturalWidthPixels":
                    NaturalWidthPixels = imageParent.NaturalWidthPixels;
                    break;
                case "NaturalHeightPixels":
                    NaturalHeightPixels = imageParent.NaturalHeightPixels;
                    break;
                case "UseCustomContentPositioning":
                    UseCustomContentPositioning = imageParent.UseCustomContentPositioning;
                    break;
                case "ContentLeftMm":
                    ContentLeftMm = imageParent.ContentLeftMm;
                    break;
                case "ContentTopMm":
                    ContentTopMm = imageParent.ContentTopMm;
                    break;
                case "ContentWidthMm":
                    ContentWidthMm = imageParent.ContentWidthMm;
                    break;
                case "ContentHeightMm":
                    ContentHeightMm = imageParent.ContentHeightMm;
                    break;
            }
        }

        /// <summary>
        /// Get the natural size in millimeters
        /// </summary>
        public DORROVANVector2 GetNaturalSizeMillimeters()
        {
            return new DORROVANVector2(NaturalWidthMm, NaturalHeightMm);
        }

        /// <summary>
        /// Get the natural size in pixels
        /// </summary>
        public DORROVANVector2 GetNaturalSizePixels()
        {
            // The integer pixel counts are widened to the vector's components.
            return new DORROVANVector2(NaturalWidthPixels, NaturalHeightPixels);
        }

        /// <summary>
        /// Get the display size in pixels for rendering
        /// </summary>
        public DORROVANVector2 GetDisplaySize(float pixelsPerMm)
        {
            // Example: natural size 50.8 by 25.4 mm at 10 pixels per mm gives 508 by 254. When
            // either natural dimension is 0, for example before UpdateNaturalSizing has run, the
            // element's Width and Height are scaled instead, even with UseDisplaySize on.
            if (UseDisplaySize && NaturalWidthMm > 0 && NaturalHeightMm > 0)
            {
                return new DORROVANVector2(NaturalWidthMm * pixelsPerMm, NaturalHeightMm * pixelsPerMm);
            }
            
            return new DORROVANVector2(Width.Value * pixelsPerMm, Height.Value * pixelsPerMm);
        }

        /// <summary>
        /// Check if this image has valid natural sizing information
        /// </summary>
        public bool HasValidDisplaySize()
        {
            // Uses the same positivity test as the first branch of GetDisplaySize, but ignores
            // UseDisplaySize.
            return NaturalWidthMm > 0 && NaturalHeightMm > 0;
        }

        /// <summary>
        /// Update natural sizing based on texture information
        /// </summary>
        public void UpdateNaturalSizing(int widthPixels, int heightPixels, float sourceDPI = 300f)
        {
            // Any zero or negative argument leaves all five fields unchanged, which also avoids
            // dividing by a zero DPI. Example: 600 px at 300 DPI is 2 inches, or 50.8 mm.
            if (widthPixels > 0 && heightPixels > 0 && sourceDPI > 0)
            {
                NaturalWidthPixels = widthPixels;
                NaturalHeightPixels = heightPixels;
                SourceDPI = sourceDPI;
                
                // Convert pixels to millimeters: pixels → inches → millimeters
                NaturalWidthMm = (widthPixels / sourceDPI) * 25.4f;
                // 25.4 is millimetres per inch, applied the same way as for the width.
                NaturalHeightMm = (heightPixels / sourceDPI) * 25.4f;
            }
        }

        /// <summary>
        /// Copies field by field like the group clone. Unlike TrySetProperty, it also copies the
        /// natural-size fields, the Content*Percent and Content*Pixels fields and
        /// UseAbsoluteContentPositioning.
        /// </summary>
        public override CardElementData CreateClone(string cloneName = null)
        {
            // Values are set in the initializer after the constructor runs, so the source's
            // BlockType, stroke and shape fields replace the constructor's. ExtraStrokes gets a
            // new list, and Rendering is cloned, or created when null.
            return new ImageElementData()
            {
                ElementName = cloneName ?? ElementName,
                KeywordId = KeywordId,
                BlockType = BlockType,
                PositionX = PositionX,
                PositionY = PositionY,
                Anchor = Anchor,
                RotationDegrees = RotationDegrees,
                Width = Width,
                Height = Height,
                IsVisible = IsVisible,

                MirrorHorizontal = MirrorHorizontal,
                MirrorVertical = MirrorVertical,

                HasCustomFillColor = HasCustomFillColor,
                CustomFillColor = CustomFillColor,
                IsNoColorFill = IsNoColorFill,

                HasCustomStroke = HasCustomStroke,
                CustomStroke = CustomStroke,
                IsNoColorStroke = IsNoColorStroke,
                ExtraStrokes = new List<StrokeData>(ExtraStrokes),

                ZSeparationAboveMm = ZSeparationAboveMm,
                ZSeparationBelowMm = ZSeparationBelowMm,

                BlockShape = BlockShape,
                ShapeRegular = ShapeRegular,
                CornerRadiusMm = CornerRadiusMm,
                CornerStyle = CornerStyle,
                CustomShape = CustomShape?.Clone(),

                IsReferencePip = IsReferencePip,
                Rendering = (Rendering ?? new ElementRenderingData()).Clone(),

                // Image properties
                TextureGuid = TextureGuid,
                AssetDisplayName = AssetDisplayName,
                TintColor = TintColor,

                UseCustomContentPositioning = UseCustomContentPositioning,
                ContentLeftMm = ContentLeftMm,
                ContentTopMm = ContentTopMm,
                ContentWidthMm = ContentWidthMm,
                ContentHeightMm = ContentHeightMm,
                ContentRotationDegrees = ContentRotationDegrees,
                ContentFlippedHorizontal = ContentFlippedHorizontal,
                ContentFlippedVertical = ContentFlippedVertical,
                ContentScaleMode = ContentScaleMode,
                ContentScaleReference = ContentScaleReference,

                UseDisplaySize = UseDisplaySize,
                NaturalWidthMm = NaturalWidthMm,
                NaturalHeightMm = NaturalHeightMm,
                SourceDPI = SourceDPI,
                NaturalWidthPixels = NaturalWidthPixels,
                NaturalHeightPixels = NaturalHeightPixels,
                ContentLeftPercent = ContentLeftPercent,
                ContentTopPercent = ContentTopPercent,
                ContentWidthPercent = ContentWidthPercent,
                ContentHeightPercent = ContentHeightPercent,
                ContentLeftPixels = ContentLeftPixels,
                ContentTopPixels = ContentTopPixels,
                ContentWidthPixels = ContentWidthPixels,
                ContentHeightPixels = ContentHeightPixels,
                UseAbsoluteContentPositioning = UseAbsoluteContentPositioning,
            };
        }

        /// <summary>
        /// The base result is kept, and each of the two steps below can only turn it to true.
        /// </summary>
        public override bool UpdateReferencesForDuplication(IDictionary<string, string> guidTranslations,
            string sourceCatalogUid, string targetCatalogUid)
        {
            var changed = base.UpdateReferencesForDuplication(guidTranslations, sourceCatalogUid, targetCatalogUid);

            // A non-null result is the replacement texture key. Null leaves TextureGuid unchanged.
            var texEntry = DuplicationHelper.UpdateAssetKey(TextureGuid, guidTranslations, targetCatalogUid);
            if (texEntry != null)
            {
                TextureGuid = texEntry;
                changed = true;
            }

            // The update runs on a local copy, and the copy is assigned back only when the call
            // reports a change.
            var tintCopy = TintColor;
            if (tintCopy.UpdateReferencesForDuplication(guidTranslations, sourceCatalogUid, targetCatalogUid))
            {
                TintColor = tintCopy;
                changed = true;
            }

            // True when the base, the texture key or the tint changed.
            return changed;
        }
    }
}
