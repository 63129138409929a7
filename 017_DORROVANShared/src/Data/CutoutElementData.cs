/*
 * Defines the cutout block element. Both constructors fix its BlockType to Cutout, and it carries
 * an opaque RestoreElementJson string. Its synchronized-property list names only BlockType.
 * CreateClone builds a field-by-field copy through the parameterless constructor and gives the
 * clone its own stroke list, custom shape and rendering data.
 */
using System;
using System.Collections.Generic;

namespace DORROVAN.Shared.Data
{
    /// <summary>
    /// Cutout block element.
    /// </summary>
    [Serializable]
    public class CutoutElementData : CardElementData
    {
        /// <summary>
        /// Opaque JSON snapshot of an element to restore; kept as a string so no
        /// type reference to the element class is needed.
        /// </summary>
        public string RestoreElementJson = null;

        /// <summary>
        /// A new list is built on each call, so a caller can change it without affecting later
        /// calls.
        /// </summary>
        public override List<string> GetSynchronizedProperties()
        {
            return new List<string> { "BlockType" };
        }

        public CutoutElementData()
        {
            BlockType = BlockType.Cutout;
        }

        public CutoutElementData(string name, float width = 20f, float height = 20f)
            : base(name, width, height)
        {
            BlockType = BlockType.Cutout;
        }

        /// <summary>
        /// A null cloneName keeps the source name. ElementId is not copied, so the clone keeps
        /// whatever the parameterless constructor assigns. BlockType is taken from this element
        /// rather than left at Cutout. A null Rendering is replaced by a fresh default before it is
        /// cloned.
        /// </summary>
        public override CardElementData CreateClone(string cloneName = null)
        {
            return new CutoutElementData
            {
                RestoreElementJson = RestoreElementJson,
                ElementName = cloneName ?? ElementName,
                KeywordId = KeywordId,
                BlockType = this.BlockType,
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
                BlockShape = this.BlockShape,
                ShapeRegular = this.ShapeRegular,
                CornerRadiusMm = this.CornerRadiusMm,
                CornerStyle = this.CornerStyle,
                CustomShape = CustomShape?.Clone(),
                IsReferencePip = this.IsReferencePip,
                Rendering = (Rendering ?? new ElementRenderingData()).Clone(),
            };
        }
    }
}
