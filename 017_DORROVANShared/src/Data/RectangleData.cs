using System;

namespace DORROVAN.Shared.Data
{
    /// <summary>
    /// Rectangle shape: position = center, size = Width x Height in normalized card units.
    /// </summary>
    [Serializable]
    public class RectangleData : ShapeData
    {
        /// <summary>Width in normalized card units (0-1 = portion of card width).</summary>
        public float Width = 0.01f;
        /// <summary>Height in normalized card units (0-1 = portion of card height).</summary>
        public float Height = 0.01f;
        /// <summary>Rotation in degrees, applied about the rectangle's center. Default 0 = axis aligned.</summary>
        public float Rotation;

        /// <summary>
        /// These values repeat the field initializers, so a new rectangle is 1% of the card on each
        /// side and not rotated.
        /// </summary>
        public RectangleData()
        {
            Width = 0.01f;
            Height = 0.01f;
            Rotation = 0f;
        }

        /// <summary>
        /// Copies every field; a field added later must be copied here as well or clones lose it.
        /// </summary>
        public override ShapeData Clone()
        {
            var c = new RectangleData();
            CopyBaseFieldsTo(c);
            c.Width = Width;
            c.Height = Height;
            c.Rotation = Rotation;
            return c;
        }
    }
}
