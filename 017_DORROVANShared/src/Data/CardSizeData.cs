/*
 * Holds a card's physical size and corner setup in millimetres, with preset factory methods and a
 * clone. Every preset and CreateCustomSize go through the constructor, which copies one corner
 * radius into the uniform field and all four per-corner fields. CreateFromType maps a CardSizeType
 * onto those presets. EffectiveCornerRadiiMm then reads either the rectangle corner fields or the
 * Shape* fields, depending on ShapeKind, so callers get one answer without checking the flags
 * themselves.
 */
using DORROVAN.Shared.Data;
using DORROVAN.Shared.Models;
using DORROVAN.Shared.Serialization.Converters;
using Newtonsoft.Json;
using System;

namespace DORROVAN.Shared.Data
{
    /// <summary>
    /// Card size and layout configuration data
    /// </summary>
    [Serializable]
    public class CardSizeData
    {
        public string Info = null;
        [JsonConverter(typeof(ShapeDataConverter))]
        public ShapeData OutlineShape = null;

        /// <summary>
        /// The Shape* fields are what EffectiveCornerRadiiMm reads whenever ShapeKind is not
        /// Rectangle.
        /// </summary>
        public CardShapeKind ShapeKind = CardShapeKind.Rectangle;
        public float ShapeExtensionMm = 0f;
        public float ShapeCornerRadiusMm = 0f;
        /// <summary>
        /// When non-null, this array wins over ShapeCornerRadiusMm for non-rectangle shapes. It is
        /// returned as the same instance, so writing to the returned array changes this object.
        /// </summary>
        public float[] ShapeCornerRadiiMm = null;
        public bool ShapeRotated = false;

        public float Width = 63f;
        public float Height = 88f;
        public float Thickness = 0.3f;
        public bool UseUniformCorners = true;
        public float UniformCornerRadius = 3f;

        /// <summary>
        /// Per-corner radii are reported only for a Rectangle with UseUniformCorners false;
        /// otherwise UniformCornerRadius is reported.
        /// </summary>
        public float TopLeftCornerRadius = 3f;
        public float TopRightCornerRadius = 3f;
        public float BottomRightCornerRadius = 3f;
        public float BottomLeftCornerRadius = 3f;

        public int ShapePolygonSides = 5;

        public CardSizeData(float width = 63f, float height = 88f, float thickness = 0.3f, float cornerRadius = 3f)
        {
            Width = width;
            Height = height;
            Thickness = thickness;
            UniformCornerRadius = cornerRadius;
            // All four corners start equal to the uniform radius, so turning UseUniformCorners off
            // later reports the same four values until one is changed.
            TopLeftCornerRadius = TopRightCornerRadius = BottomRightCornerRadius = BottomLeftCornerRadius = cornerRadius;
        }

        public static CardSizeData CreatePokerSize() =>
            new CardSizeData(63f, 88f, 0.3f, 3f) { Info = "Poker (63x88mm)" };
        public static CardSizeData CreateBridgeSize() =>
            new CardSizeData(57.2f, 88.9f, 0.3f, 2.5f) { Info = "Bridge (57.2x88.9mm)" };
        public static CardSizeData CreateTarotSize() =>
            new CardSizeData(69.9f, 120.7f, 0.3f, 2.5f) { Info = "Tarot (69.9x120.7mm)" };
        public static CardSizeData CreateSquare70x70Size() =>
            new CardSizeData(70f, 70f, 0.3f, 2.5f) { Info = "Square (70x70mm)" };
        public static CardSizeData CreateMiniEUSize() =>
            new CardSizeData(44.5f, 63.5f, 0.3f, 2.5f) { Info = "Mini EU (44.5x63.5mm)" };
        public static CardSizeData CreateMiniUSSize() =>
            new CardSizeData(48f, 65f, 0.3f, 2.5f) { Info = "Mini US (48x65mm)" };
        public static CardSizeData CreateCustomSize(float w, float h, float t = 0.3f, float r = 3f) =>
            new CardSizeData(w, h, t, r) { Info = $"Custom ({w}x{h}mm)" };

        public static CardSizeData CreateFromType(CardSizeType sizeType)
        {
            // Any value without its own case falls back to 63x88 with thickness 0.3 and radius 3,
            // labelled "Custom (63x88mm)".
            return sizeType switch
            {
                CardSizeType.Poker => CreatePokerSize(),
                CardSizeType.Bridge => CreateBridgeSize(),
                CardSizeType.Tarot => CreateTarotSize(),
                CardSizeType.Square70x70 => CreateSquare70x70Size(),
                CardSizeType.MiniEU => CreateMiniEUSize(),
                CardSizeType.MiniUS => CreateMiniUSSize(),
                _ => CreateCustomSize(63f, 88f)
            };
        }

        /// <summary>
        /// Exactly one tuple item is non-null. A uniform rectangle gives (UniformCornerRadius,
        /// null), and a per-corner rectangle gives (null, [TL, TR, BR, BL]). Any other shape gives
        /// the ShapeCornerRadiiMm array if it is set, else ShapeCornerRadiusMm.
        /// </summary>
        public (float? uniformRadiusMm, float[] perCornerRadiiMm) EffectiveCornerRadiiMm()
        {
            if (ShapeKind == CardShapeKind.Rectangle)
            {
                if (!UseUniformCorners)
                {
                    return (null, new float[]
                    {
                TopLeftCornerRadius,
                TopRightCornerRadius,
                BottomRightCornerRadius,
                BottomLeftCornerRadius
                    });
                }

                return (UniformCornerRadius, null);
            }

            if (ShapeCornerRadiiMm != null)
                return (null, ShapeCornerRadiiMm);

            return (ShapeCornerRadiusMm, null);
        }

        /// <summary>
        /// The constructor first spreads UniformCornerRadius over all four corners, and the
        /// initializer then overwrites them with this instance's values. The radius array and
        /// OutlineShape are cloned, not shared.
        /// </summary>
        public CardSizeData Clone() => new CardSizeData(Width, Height, Thickness, UniformCornerRadius)
        {
            UseUniformCorners = this.UseUniformCorners,
            TopLeftCornerRadius = this.TopLeftCornerRadius,
            TopRightCornerRadius = this.TopRightCornerRadius,
            BottomRightCornerRadius = this.BottomRightCornerRadius,
            BottomLeftCornerRadius = this.BottomLeftCornerRadius,
            Info = this.Info,
            ShapeKind = this.ShapeKind,
            ShapeExtensionMm = this.ShapeExtensionMm,
            ShapeRotated = this.ShapeRotated,
            ShapeCornerRadiusMm = this.ShapeCornerRadiusMm,
            ShapePolygonSides = this.ShapePolygonSides,
            ShapeCornerRadiiMm = (float[])this.ShapeCornerRadiiMm?.Clone(),
            OutlineShape = this.OutlineShape?.Clone()
        };
    }
}
