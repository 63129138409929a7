using System.Collections.Generic;
using Newtonsoft.Json;

namespace DORROVAN.Shared.Data
{
    /// <summary>
    /// Text block containing text with font and alignment properties
    /// </summary>
    [System.Serializable]
    public class TextElementData : CardElementData, ITextualElementData
    {
        /// <summary>
        /// Text content
        /// </summary>
        public string TextContent = "Text";

        /// <summary>
        /// Font name (empty = use editor default)
        /// </summary>
        public string FontName = string.Empty;

        /// <summary>
        /// Font size
        /// </summary>
        public float FontSize = 12f;

        /// <summary>
        /// Font line height.
        /// </summary>
        public float LineHeight = 14.4f;

        /// <summary>
        /// Text color
        /// </summary>
        public BlockColor FontColor = DORROVANColor.Black;

        /// <summary>
        /// Text alignment within the element's bounds
        /// </summary>
        public TextAlignment Alignment = TextAlignment.MiddleCenter;

        /// <summary>
        /// Enable automatic font size reduction to fit text within element boundaries
        /// </summary>
        public bool AutoFit = true;

        /// <summary>
        /// Text formatting properties
        /// </summary>
        public bool IsBold = false;
        /// <summary>
        /// Style flags, each synced and cloned on its own; none of them is overridable.
        /// </summary>
        public bool IsItalic = false;
        public bool IsUnderline = false;
        public bool IsStrikethrough = false;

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
        /// Content rotation in degrees (applies to text only) - ONLY for custom content control mode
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

        // === ABSOLUTE PIXEL POSITIONING (Pip Only) ===
        /// <summary>
        /// Toggle for absolute pixel positioning mode (Pip-specific).
        /// When true: Position/size in exact pixel values relative to top-left of card.
        /// When false: Use aligned float (-1.0 to +1.0) positioning.
        /// Absolute mode enables positions larger than elements themselves.
        /// </summary>
        public bool UseAbsoluteContentPositioning = false;

        /// <summary>
        /// Percentage offsets are not set or synced by this class; CreateClone copies them.
        /// </summary>
        public float ContentLeftPercent = 0;
        public float ContentTopPercent = 0;

        /// <summary>
        /// Explicit interface members forward to the public fields, so both access paths share the
        /// same storage.
        /// </summary>
        string ITextualElementData.TextContent { get => TextContent; set => TextContent = value; }
        string ITextualElementData.FontName { get => FontName; set => FontName = value; }
        float ITextualElementData.FontSize { get => FontSize; set => FontSize = value; }
        float ITextualElementData.LineHeight { get => LineHeight; set => LineHeight = value; }
        BlockColor ITextualElementData.FontColor { get => FontColor; set => FontColor = value; }
        TextAlignment ITextualElementData.Alignment { get => Alignment; set => Alignment = value; }
        bool ITextualElementData.AutoFit { get => AutoFit; set => AutoFit = value; }
        bool ITextualElementData.IsBold { get => IsBold; set => IsBold = value; }
        bool ITextualElementData.IsItalic { get => IsItalic; set => IsItalic = value; }
        bool ITextualElementData.IsUnderline { get => IsUnderline; set => IsUnderline = value; }
        bool ITextualElementData.IsStrikethrough { get => IsStrikethrough; set => IsStrikethrough = value; }

        /// <summary>
        /// TextContent is assigned again after the base constructor, so "Text" is the value
        /// whatever the base does.
        /// </summary>
        public TextElementData() : base()
        {
            BlockType = BlockType.Text;
            TextContent = "Text";
        }

        /// <summary>
        /// Default 20 x 10 size is passed to the base as Width and Height.
        /// </summary>
        public TextElementData(string name, float width = 20f, float height = 10f) : base(name, width, height)
        {
            BlockType = BlockType.Text;
            TextContent = "Text";
        }

        /// <summary>
        /// Text style and content follow the parent; content positioning is left out, so it is only
        /// overridable and never pushed from the parent.
        /// </summary>
        public override List<string> GetSynchronizedProperties()
        {
            return new List<string>
            {
                nameof(TextContent), nameof(FontName), nameof(FontSize), nameof(LineHeight), nameof(FontColor),
                nameof(Alignment), nameof(AutoFit), nameof(IsBold), nameof(IsItalic), nameof(IsUnderline), nameof(IsStrikethrough)
            };
        }

        /// <summary>
        /// Unlike the symbol class, these positioning names are overridable but not synchronized.
        /// </summary>
        public override List<string> GetOverridableProperties()
        {
            // Start with base class overridable properties (common to all derived element types)
            var overridable = base.GetOverridableProperties();

            // Add text-specific overridable content positioning properties
            overridable.AddRange(new[]
            {
                nameof(ContentRotationDegrees),
                nameof(ContentFlippedHorizontal),
                nameof(ContentFlippedVertical),
                nameof(UseCustomContentPositioning),
                nameof(ContentLeftMm),
                nameof(ContentTopMm),
                nameof(ContentWidthMm),
                nameof(ContentHeightMm)
            });

            return overridable;
        }

        /// <summary>
        /// Base fields are synced first; text fields are copied only from a text parent, and
        /// unknown names are ignored.
        /// </summary>
        public override void SynchronizeProperty(CardElementData parent, string propertyName)
        {
            base.SynchronizeProperty(parent, propertyName);

            // A parent of another element type leaves every text field as it is.
            if (parent is TextElementData parentText)
            {
                switch (propertyName)
                {
                    case nameof(TextContent):
                        TextContent = parentText.TextContent;
                        break;
                    case nameof(FontName):
                        FontName = parentText.FontName;
                        break;
                    case nameof(FontSize):
                        FontSize = parentText.FontSize;
                        break;
                    case nameof(LineHeight):
                        LineHeight = parentText.LineHeight;
                        break;
                    case nameof(FontColor):
                        FontColor = parentText.FontColor;
                        break;
                    case nameof(Alignment):
                        Alignment = parentText.Alignment;
                        break;
                    case nameof(AutoFit):
                        AutoFit = parentText.AutoFit;
                        break;
                    case nameof(IsBold):
                        IsBold = parentText.IsBold;
                        break;
                    case nameof(IsItalic):
                        IsItalic = parentText.IsItalic;
                        break;
                    case nameof(IsUnderline):
                        IsUnderline = parentText.IsUnderline;
                        break;
                    case nameof(IsStrikethrough):
                        IsStrikethrough = parentText.IsStrikethrough;
                        break;
                }
            }
        }

        /// <summary>
        /// Copies base and text fields by hand; ExtraStrokes, CustomShape and Rendering get their
        /// own copies. ElementId is not assigned here.
        /// </summary>
        public override CardElementData CreateClone(string cloneName = null)
        {
            var clone = new TextElementData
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
                TextContent = this.TextContent,
                FontName = this.FontName,
                FontSize = this.FontSize,
                LineHeight = this.LineHeight,
                FontColor = this.FontColor,
                Alignment = this.Alignment,
                AutoFit = this.AutoFit,
                IsBold = this.IsBold,
                IsItalic = this.IsItalic,
                IsUnderline = this.IsUnderline,
                IsStrikethrough = this.IsStrikethrough,
                UseCustomContentPositioning = this.UseCustomContentPositioning,
                UseAbsoluteContentPositioning = this.UseAbsoluteContentPositioning,
                ContentLeftPercent = this.ContentLeftPercent,
                ContentTopPercent = this.ContentTopPercent,
                ContentWidthPercent = this.ContentWidthPercent,
                ContentHeightPercent = this.ContentHeightPercent,
                ContentLeftMm = this.ContentLeftMm,
                ContentTopMm = this.ContentTopMm,
                ContentWidthMm = this.ContentWidthMm,
                ContentHeightMm = this.ContentHeightMm,
                ContentRotationDegrees = this.ContentRotationDegrees,
                ContentFlippedHorizontal = this.ContentFlippedHorizontal,
                ContentFlippedVertical = this.ContentFlippedVertical
            };

            // A new base or text field has to be added to the initializer above, or the clone
            // loses it.
            return clone;
        }

        /// <summary>
        /// Update text-specific GUID references during card duplication
        /// </summary>
        /// <param name="guidTranslations">Dictionary of original GUID to new GUID mappings</param>
        /// <param name="sourceCatalogUid">UID of the original catalog</param>
        /// <param name="targetCatalogUid">UID of the new/target catalog</param>
        /// <returns>True if any references were updated</returns>
        public override bool UpdateReferencesForDuplication(IDictionary<string, string> guidTranslations,
                                                          string sourceCatalogUid, string targetCatalogUid)
        {
            // Base references are translated first; the font color result is then ORed into
            // hasUpdates.
            bool hasUpdates = base.UpdateReferencesForDuplication(guidTranslations, sourceCatalogUid, targetCatalogUid);

            // Update FontColor bytes if it contains GUID references (somewhat unlikely but for compatibility)
            var fontColor = this.FontColor;
            // The color is written back only when its update reports a change.
            if (fontColor.UpdateReferencesForDuplication(guidTranslations, sourceCatalogUid, targetCatalogUid))
            {
                this.FontColor = fontColor;
                hasUpdates = true;
            }

            return hasUpdates;
        }
    }
}
