using System;

namespace DORROVAN.Shared.Data.SFX
{
    /// <summary>
    /// Shared slider-limit math for the structural layer-style knobs (bevel / contour size
    /// and soften), used by both the editor and the validator.
    /// </summary>
    public static class SfxBevelRanges
    {
        /// <summary>Largest distance, in render px, the engine can reach.</summary>
        public const float EdtReachPx = 250f;

        /// <summary>Size fallback cap in mm, replacing the container-relative maximum when no
        /// block dimensions are available.</summary>
        public const float FallbackMaxSizeMm = 10f;

        /// <summary>Minimum soften cap in mm. 1.6 mm = 8 render px at 5 ppmm.</summary>
        public const float PhotoshopMaxSoftenMm = 1.6f;

        /// <summary>Smallest maximum a size slider is ever given, in mm.</summary>
        public const float MinUsableMaxMm = 1f;

        /// <summary>Size cap: half the short block side (or the fallback cap when unknown),
        /// limited by <see cref="EngineMaxDistanceMm"/>, at least 1 mm and never below the
        /// current value so a stale large setting stays settable.</summary>
        public static float MaxSizeMm(float blockShortSideMm, float peakRenderPxPerMm, float currentSizeMm)
        {
            // Example with a 30 mm short side and 50 px/mm: min(15, 250/50 = 5) = 5, then max with
            // 1 mm and the current value.
            return Math.Max(Math.Max(Math.Min(blockShortSideMm > 0f ? blockShortSideMm * 0.5f : FallbackMaxSizeMm, EngineMaxDistanceMm(peakRenderPxPerMm)), 1f), currentSizeMm);
        }

        /// <summary>Soften cap: max(size, <see cref="PhotoshopMaxSoftenMm"/>), limited by
        /// <see cref="EngineMaxSoftenMm"/> when the PPMM is known, never below
        /// <see cref="PhotoshopMaxSoftenMm"/> and never below the current value.</summary>
        public static float MaxSoftenMm(float sizeMm, float peakRenderPxPerMm, float currentSoftenMm)
        {
            // Below 1.6 mm of size the soften cap still allows 1.6 mm.
            float sizeBound = Math.Max(sizeMm, PhotoshopMaxSoftenMm);
            float softenMax = peakRenderPxPerMm > 0f
                ? Math.Min(sizeBound, EngineMaxSoftenMm(sizeMm, peakRenderPxPerMm))
                : sizeBound;
            // The engine limit can lower the cap below 1.6 mm, but the 1.6 mm floor and the
            // current value are applied last and win.
            return Math.Max(Math.Max(softenMax, PhotoshopMaxSoftenMm), currentSoftenMm);
        }

        /// <summary>Largest soften (mm) the engine can reach at the peak PPMM: with
        /// er = <see cref="EngineMaxDistanceMm"/> − size, the largest soft satisfying
        /// soft² ≤ er² − size²/4; 0 when there is no room left.</summary>
        public static float EngineMaxSoftenMm(float sizeMm, float peakRenderPxPerMm)
        {
            float size = Math.Max(0f, sizeMm);
            // Example at 50 px/mm and size 2 mm: er = 5 − 2 = 3, soft = √(9 − 1) ≈ 2.83 mm.
            float er = EngineMaxDistanceMm(peakRenderPxPerMm) - size;
            if (er <= 0f)
            {
                return 0f;
            }
            // Computed in double so squaring large or unbounded distances does not overflow float.
            double r = (double)er * er - (double)size * size * 0.25;
            return r > 0 ? (float)Math.Sqrt(r) : 0f;
        }

        /// <summary>Distance cap in mm at the peak PPMM: <see cref="EdtReachPx"/> / peakRenderPxPerMm,
        /// or unbounded when the PPMM is not positive.</summary>
        public static float EngineMaxDistanceMm(float peakRenderPxPerMm)
        {
            // A PPMM of zero or less means unknown, so no engine limit applies.
            return peakRenderPxPerMm > 0f ? EdtReachPx / peakRenderPxPerMm : float.MaxValue;
        }
    }
}
