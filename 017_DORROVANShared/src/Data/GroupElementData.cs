/*
 * Defines the element data for a group zone: the shared card element fields plus three integer
 * placement indices. Both constructors set the block type to Group and apply a dashed default
 * outline with rounded corners. TrySetProperty deserializes the three index names from JSON and
 * passes any other name to the base class. CreateClone copies the base fields, the indices and the
 * highlight settings into a new instance.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace DORROVAN.Shared.Data
{
    /// <summary>
    /// Represents a group layout zone. Uses block framework shapes plus cached nested card content.
    /// </summary>
    [Serializable]
    public class GroupElementData : CardElementData
    {
        public int SiteIndex = -1;       // Row stride: HW slot index is 1 + SiteIndex * CardWidth + LocalX (0..HolderCardWidth-1).
        public int GroupIndex = -1;      // Column index in that grid (with SiteIndex); both -1 = legacy column-major slot (STRIDED checker).
        public int SequenceIndex;        // 0 sentinel = unassigned; 1..N = explicit sequence within parent page

        /// <summary>
        /// Set a property value by name, falling back to the base implementation.
        /// Extends base with GroupElementData-specific SiteIndex/GroupIndex/SequenceIndex handling.
        /// </summary>
        public override bool TrySetProperty(string propertyName, string valueJson, JsonSerializerSettings jsonSettings)
        {
            // Each recognized name returns true once assigned. JSON that is not a valid int makes
            // JsonConvert throw rather than return false.
            switch (propertyName)
            {
                case "SiteIndex": SiteIndex = JsonConvert.DeserializeObject<int>(valueJson, jsonSettings); return true;
                case "GroupIndex": GroupIndex = JsonConvert.DeserializeObject<int>(valueJson, jsonSettings); return true;
                case "SequenceIndex": SequenceIndex = JsonConvert.DeserializeObject<int>(valueJson, jsonSettings); return true;
                default:
                    return base.TrySetProperty(propertyName, valueJson, jsonSettings);
            }
        }

        /// <summary>
        /// CreateClone builds through this constructor, so a clone first gets the default outline.
        /// The initializer then overwrites BlockType, the stroke fields and CornerRadiusMm with the
        /// source's values.
        /// </summary>
        public GroupElementData()
        {
            BlockType = BlockType.Group;
            ApplyDefaultOutline();
        }

        /// <summary>
        /// The base constructor takes the name and size, 20 by 20 unless given. The block type and
        /// outline are set afterwards, so they replace whatever the base assigned.
        /// </summary>
        public GroupElementData(string name, float width = 20f, float height = 20f) : base(name, width, height)
        {
            BlockType = BlockType.Group;
            ApplyDefaultOutline();
        }

        private void ApplyDefaultOutline()
        {
            HasCustomStroke = true;
            IsNoColorStroke = false;
            CustomStroke = new StrokeData
            {
                color = (BlockColor)new DORROVANColor(0.2f, 0.8f, 0.3f, 0.9f),
                width = 0.5f,
                opacity = 1.0f,
                borderRadius = 0f,
                type = StrokeType.Dashed,
                position = StrokePosition.Center,
                insetMm = 0f,
                dashLengthMm = 6.0f,
                dashCyclePercent = 33f
            };
            // Corner rounding is set on the element, not on the stroke, whose borderRadius stays
            // 0.
            CornerRadiusMm = 10f;
        }

        /// <summary>
        /// A null cloneName keeps the source name. ExtraStrokes gets a new list, CustomShape is
        /// cloned only when present, and a null Rendering becomes a fresh one before cloning. A
        /// null HighlightStrokes becomes an empty list, so the clone never has null there.
        /// </summary>
        public override CardElementData CreateClone(string cloneName = null)
        {
            return new GroupElementData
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

                // Group properties
                SiteIndex = SiteIndex,
                GroupIndex = GroupIndex,
                SequenceIndex = SequenceIndex,

                HighlightFillColor = HighlightFillColor,
                HighlightStrokeColor = HighlightStrokeColor,
                HighlightStrokeWidthMm = HighlightStrokeWidthMm,
                HighlightStrokes = new List<StrokeData>(HighlightStrokes ?? new List<StrokeData>()),
            };
        }
    }
}
