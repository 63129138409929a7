/*
 * A card element that carries no specific block type. Its constructors set BlockType to Undefined,
 * and it reports BlockType as its only synchronized property. Cloning copies the base element
 * fields into a new instance.
 */
using System;
using System.Collections.Generic;

namespace DORROVAN.Shared.Data
{
    [Serializable]
    public class UndefinedElementData : CardElementData
    {
        /// <summary>
        /// Returns only the property name "BlockType".
        /// </summary>
        public override List<string> GetSynchronizedProperties()
        {
            return new List<string>
            {
                "BlockType"
            };
        }

        public UndefinedElementData() 
        { 
            BlockType = BlockType.Undefined;
        }
        /// <summary>
        /// BlockType is set after the base constructor runs, so it is Undefined whatever the base
        /// sets.
        /// </summary>
        public UndefinedElementData(string name, float width = 20, float height = 20) : base(name, width, height)
        {
            BlockType = BlockType.Undefined;
        }

        /// <summary>
        /// Copies each field listed here. ExtraStrokes gets a new list, and CustomShape and
        /// Rendering are cloned, with a missing Rendering replaced by a fresh default. ElementId is
        /// not set here, so FromFolderChildren copies it back itself.
        /// </summary>
        public override CardElementData CreateClone(string cloneName = null)
        {
            return new UndefinedElementData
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
                MirrorVertical    = MirrorVertical,
                HasCustomFillColor = HasCustomFillColor,
                CustomFillColor    = CustomFillColor,
                IsNoColorFill      = IsNoColorFill,
                HasCustomStroke    = HasCustomStroke,
                CustomStroke       = CustomStroke,
                IsNoColorStroke    = IsNoColorStroke,
                ExtraStrokes       = new System.Collections.Generic.List<StrokeData>(ExtraStrokes),
                ZSeparationAboveMm = ZSeparationAboveMm,
                ZSeparationBelowMm = ZSeparationBelowMm,
                BlockShape         = BlockShape,
                ShapeRegular       = ShapeRegular,
                CornerRadiusMm     = CornerRadiusMm,
                CornerStyle        = CornerStyle,
                CustomShape        = CustomShape?.Clone(),
                IsReferencePip     = IsReferencePip,
                Rendering          = (Rendering ?? new ElementRenderingData()).Clone(),
            };
        }
    }
}
