using System;
using System.Collections.Generic;
using DORROVAN.Shared.Geometry;

namespace DORROVAN.Shared.Data.SFX
{
    /// <summary>
    /// How far a SFX effect stack extends past a crisp mark mask in each direction,
    /// in millimeters. Computed from the effects' own parameters, so it's
    /// resolution-independent and deterministic.
    /// </summary>
    public struct SFXOverflowMm
    {
        public float Top;
        public float Right;
        public float Bottom;
        public float Left;

        /// <summary>
        /// All four sides are zero, meaning no overflow.
        /// </summary>
        public static SFXOverflowMm Zero => default;

        public float MaxSide => MathF.Max(MathF.Max(Top, Right), MathF.Max(Bottom, Left));

        public static SFXOverflowMm Uniform(float mm) => new SFXOverflowMm
        {
            Top = mm,
            Right = mm,
            Bottom = mm,
            Left = mm
        };

        /// <summary>Per-side max — composite effect overflow is the union bbox, and a
        /// per-side max bound is a superset of the true union, so this is always safe.</summary>
        public static SFXOverflowMm PerSideMax(SFXOverflowMm a, SFXOverflowMm b) => new SFXOverflowMm
        {
            Top = MathF.Max(a.Top, b.Top),
            Right = MathF.Max(a.Right, b.Right),
            Bottom = MathF.Max(a.Bottom, b.Bottom),
            Left = MathF.Max(a.Left, b.Left)
        };
    }

    /// <summary>
    /// Computes overflow-past-crisp-mask bounds from effect parameters alone:
    /// shadow offset along its angle, blur radius (size/5 mm at the 5 ppmm reference),
    /// contour band and bevel band. Effects are combined by per-side max.
    /// </summary>
    public static class SFXOverflowCalculator
    {
        /// <summary>Reference density (px/mm) effect sizes are stored at.</summary>
        public const float ReferencePxPerMm = 5f;

        /// <summary>Multiplier applied to a drop shadow's blur radius to cover its fade tail.</summary>
        private const float BlurFadeMultiplier = 3.0f;

        /// <summary>Worst-case overflow past a crisp mask for all enabled effects — mm per
        /// side, combined by per-side max. <paramref name="lengthScale"/> scales every
        /// effect's reach.</summary>
        public static SFXOverflowMm Compute(IList<LayerEffectData>? effects, float lengthScale = 1f)
        {
            SFXOverflowMm result = SFXOverflowMm.Zero;
            if (effects == null) return result;

            foreach (var effect in effects)
            {
                // Disabled or null effects add nothing to the bound.
                if (effect == null || !effect.enabled) continue;
                SFXOverflowMm contribution = ContributionOf(effect, lengthScale);
                result = SFXOverflowMm.PerSideMax(result, contribution);
            }
            
            return result;
        }

        /// <summary>Worst-case overflow of the stroke rings alone: each stroke with a positive
        /// width reaches insetMm + width/2 on every side, combined by per-side max.</summary>
        public static SFXOverflowMm ComputeStrokeOverflow(IList<StrokeData>? strokes)
        {
            SFXOverflowMm overflow = SFXOverflowMm.Zero;
            if (strokes == null) return overflow;

            foreach (StrokeData stroke in strokes)
            {
                // The stroke width is added to the inset directly, with no px-to-mm division.
                if (stroke.width <= 0f) continue;
                float reach = stroke.insetMm + stroke.width / 2f;
                // A stroke inset far enough that its outer edge stays inside the shape adds no
                // overflow.
                if (reach <= 0f) continue;
                overflow = SFXOverflowMm.PerSideMax(overflow, SFXOverflowMm.Uniform(reach));
            }
            return overflow;
        }

        /// <summary>How far the element's primary custom stroke reaches past its shape, in mm.
        /// Silhouette shapes and rounded rectangles use the stroke's outer half-band directly;
        /// preset shapes ask the shape geometry for the outer reach.</summary>
        public static float ComputePrimaryStrokeOverflowMm(CardElementData element, float fontScaleMultiplier = 1f)
        {
            StrokeData stroke = element.CustomStroke;
            if (!element.HasCustomStroke || stroke.width <= 0f)
                return 0f;

            // The width is px at 5 ppmm, scaled by the font scale multiplier. For example 10 px
            // becomes 2 mm at a scale of 1.
            float widthMm = stroke.width / ReferencePxPerMm * fontScaleMultiplier;
            bool hasSilhouette = BlockShapeGeometry.SilhouettePathD100(element) != null;
            // A solid stroke on a plain rectangle adds no overflow.
            if (element.BlockShape == BlockShape.Rectangle && !hasSilhouette && stroke.type == StrokeType.Solid)
                return 0f;

            float positionBias;
            if (hasSilhouette)
            {
                positionBias = 0f;
            }
            else
            {
                positionBias = stroke.position switch
                {
                    StrokePosition.Outer => -0.5f,
                    StrokePosition.Inner => 0.5f,
                    _ => 0f,
                };
            }

            // A bias of −0.5 (outer) puts the whole width outside, 0.5 (inner) puts none outside,
            // and centered puts half outside.
            float outerReach = MathF.Max(0f, widthMm * (0.5f - positionBias));
            if (hasSilhouette || (element.BlockShape == BlockShape.Rectangle && element.CornerRadiusMm > 0f))
                return outerReach;

            return (float)PresetShapeGeometry.StrokeOuterReach(element.BlockShape, element.ShapeRegular, element.Width.Value, element.Height.Value, widthMm, positionBias);
        }

        /// <summary>Tile padding in px: effect overflow plus the larger of ring overflow and
        /// primary stroke reach, rounded up, plus one px when there is a primary stroke.</summary>
        public static int TilePadPx(SFXOverflowMm effects, SFXOverflowMm rings, float primaryStrokeMm, float pxPerMm)
        {
            float ringReach = MathF.Max(rings.MaxSide, primaryStrokeMm);
            // Example: effects 2 mm, rings 1 mm, stroke 1.5 mm at 5 px/mm gives ceil(3.5 × 5) =
            // 18, plus 1 = 19 px.
            return (int)Math.Ceiling((double)((effects.MaxSide + ringReach) * pxPerMm)) + (primaryStrokeMm > 0f ? 1 : 0);
        }
        
        private static SFXOverflowMm ContributionOf(LayerEffectData effect, float lengthScale)
        {
            return effect switch
            {
                DropShadowData ds => ComputeOffsetShadow(
                    distancePx: ds.distance,
                    angleDeg: ds.angle,
                    blurSizePx: ds.size,
                    lengthScale: lengthScale),
                OuterGlowData og => SFXOverflowMm.Uniform(og.size / ReferencePxPerMm * lengthScale * 1.5f),
                ContourData c when c.position == ContourData.StrokePosition.Outside
                    => SFXOverflowMm.Uniform((c.size + c.widthCorrection) / ReferencePxPerMm * lengthScale),
                ContourData c when c.position == ContourData.StrokePosition.Center
                    => SFXOverflowMm.Uniform((c.size + c.widthCorrection) / 10f * lengthScale),
                BevelEmbossData be => ComputeBevel(be, lengthScale),
                _ => SFXOverflowMm.Zero,
            };
        }

        /// <summary>Bevel reach: band size by style (Outer Bevel and Pillow Emboss = size,
        /// Emboss = size/2, others 0) plus a blur tail combining smoothing and the aspect's
        /// softness.</summary>
        private static SFXOverflowMm ComputeBevel(BevelEmbossData be, float lengthScale)
        {
            float bandSize = be.style switch
            {
                BevelEmbossData.BevelStyle.OuterBevel => be.size,
                BevelEmbossData.BevelStyle.PillowEmboss => be.size,
                BevelEmbossData.BevelStyle.Emboss => be.size * 0.5f,
                _ => 0f,
            };
            if (bandSize <= 0f) return SFXOverflowMm.Zero;

            float aaSoftness = be.aspect switch
            {
                BevelEmbossData.BevelAspect.Smooth => be.size * 0.5f,
                BevelEmbossData.BevelAspect.ChiselSoft => be.size * 0.25f,
                _ => 0f,
            };
            // Smoothing and softness are combined as a root sum of squares, the way independent
            // blurs widen.
            float blurTail = MathF.Sqrt(be.smoothing * be.smoothing + aaSoftness * aaSoftness);
            return SFXOverflowMm.Uniform((bandSize + blurTail) / ReferencePxPerMm * lengthScale);
        }

        private static SFXOverflowMm ComputeOffsetShadow(float distancePx, float angleDeg, float blurSizePx, float lengthScale)
        {
            float f = blurSizePx / ReferencePxPerMm;

            // X is negated so the shadow falls away from the light angle; for example 90° with
            // distance 10 px moves the shadow 2 mm down and none sideways.
            float ax = -MathF.Cos(angleDeg * MathF.PI / 180f) * distancePx / ReferencePxPerMm * lengthScale * 1f;
            float ay = +MathF.Sin(angleDeg * MathF.PI / 180f) * distancePx / ReferencePxPerMm * lengthScale * 1f;

            // A size of 10 px gives a 2 mm blur radius and a 6 mm tail on every side.
            float alongFilterTail = f * BlurFadeMultiplier * lengthScale;

            return new SFXOverflowMm
            {
                Top = MathF.Max(0f, -ay + alongFilterTail),
                Right = MathF.Max(0f, +ax + alongFilterTail),
                Bottom = MathF.Max(0f, +ay + alongFilterTail),
                Left = MathF.Max(0f, -ax + alongFilterTail)
            };
        }
    }
}
