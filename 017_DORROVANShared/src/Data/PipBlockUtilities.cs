using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;

namespace DORROVAN.Shared.Data;

/// <summary>
/// Shared resolved-layout pipeline for pip-rendering elements. Used during design-time
/// size resolution so a card's footprint accounts for the active pip layout before
/// drawing. <see cref="ExpandPipPlacements"/> spreads placements across the
/// occupied bounding box so symbols don't pile into one spot.
/// </summary>
public static class PipBlockUtilities
{
    /// <summary>
    /// Looks up placements for the given layout + value and computes the per-symbol slot
    /// size that would render that layout at that scale. Falls back to a default centered
    /// placement when the layout has no placements for this value. Returns false when no
    /// placements resolve or the computed slot size is not positive.
    /// </summary>
    public static bool ResolvePipLayout(
        string layoutId,
        string normalizedValue,
        NumberElementData? numberData,
        float blockWidthMm,
        float blockHeightMm,
        [MaybeNullWhen(false)] out List<PipPlacement> placements,
        out float slotWidthNormalized,
        out float slotHeightNormalized)
    {
        // Outs are cleared first so every false return leaves placements null and both slot sizes
        // zero.
        placements = null;
        slotWidthNormalized = 0f;
        slotHeightNormalized = 0f;

        if (string.IsNullOrEmpty(normalizedValue))
            return false;

        if (blockWidthMm <= 0f || blockHeightMm <= 0f)
            return false;

        // The additive path needs the per-number pip settings, so a null numberData falls back to
        // the plain lookup even for an additive layout.
        if (NumberPipLayouts.UsesAdditiveLayout(layoutId) && numberData != null)
        {
            NumberPipLayouts.TryGetPlacements(
                layoutId,
                normalizedValue,
                numberData.PipMaxSymbolsPerLine,
                numberData.PipPadding,
                numberData.PipSymbolScale,
                blockWidthMm,
                blockHeightMm,
                numberData.PipHorizontalAlign,
                numberData.PipVerticalAlign,
                out placements);
        }
        else
        {
            NumberPipLayouts.TryGetPlacements(layoutId, normalizedValue, out placements);
        }

        // An empty result from either lookup is replaced by the default centered placement rather
        // than failing.
        if (placements == null || placements.Count == 0)
        {
            // Default centered placement, matching the legacy single-symbol path.
            placements = NumberPipLayouts.GetDefaultCenteredPlacements();
        }

        if (placements == null || placements.Count == 0)
            return false;

        // With no numberData the scale passed on is 0.
        float scale = numberData?.PipSymbolScale ?? 0f;
        NumberPipSlotSizeUtility.CalculateSlotSizeForLayout(
            placements,
            layoutId,
            normalizedValue,
            scale,
            blockWidthMm,
            blockHeightMm,
            out slotWidthNormalized,
            out slotHeightNormalized);

        // A non-positive slot in either axis would give a zero or negative footprint, so it counts
        // as unresolved.
        if (slotWidthNormalized <= 0f || slotHeightNormalized <= 0f)
            return false;

        return true;
    }

    public static List<PipPlacement> ExpandPipPlacements(
        List<PipPlacement> placements,
        float slotWidthNormalized,
        float slotHeightNormalized,
        bool usesAdditiveLayout)
    {
        ArgumentNullException.ThrowIfNull(placements);

        // Empty input and additive layouts return the same list instance, not a copy; callers must
        // not assume a new list.
        if (placements.Count == 0)
            return placements;

        if (usesAdditiveLayout)
            return placements;

        float minX = float.MaxValue;
        float maxX = float.MinValue;
        float minY = float.MaxValue;
        float maxY = float.MinValue;

        for (int i = 0; i < placements.Count; i++)
        {
            PipPlacement placement = placements[i];

            if (placement.XNormalized < minX) minX = placement.XNormalized;
            if (placement.XNormalized > maxX) maxX = placement.XNormalized;
            if (placement.YNormalized < minY) minY = placement.YNormalized;
            if (placement.YNormalized > maxY) maxY = placement.YNormalized;
        }

        // Half a slot is kept clear at each edge so a symbol centered on the extreme row or column
        // stays inside the block. Example: slot width 0.2 maps X into 0.1..0.9.
        float slotEvenX = slotWidthNormalized * 0.5f;
        float slotEvenY = slotHeightNormalized * 0.5f;
        float twoSlotDistanceX = slotEvenX;
        float twoSlotDistanceY = slotEvenY;
        float minAdjustedX = twoSlotDistanceX;
        float maxAdjustedX = 1f - twoSlotDistanceX;
        float minAdjustedY = twoSlotDistanceY;
        float maxAdjustedY = 1f - twoSlotDistanceY;

        // Without the tolerance, float noise between nominally equal coordinates would count as
        // variation and stretch the span by a near-zero divisor.
        const float tolerance = 0.0001f;
        bool xVaries = maxX > minX + tolerance;
        bool yVaries = maxY > minY + tolerance;

        var expanded = new List<PipPlacement>(placements.Count);
        for (int i = 0; i < placements.Count; i++)
        {
            PipPlacement placement = placements[i];

            // A single column collapses to 0.5, which also avoids dividing by maxX - minX when it
            // is zero.
            float adjustedX = xVaries
                ? Lerp(minAdjustedX, maxAdjustedX, (placement.XNormalized - minX) / (maxX - minX))
                : 0.5f;

            float adjustedY = yVaries
                ? Lerp(minAdjustedY, maxAdjustedY, (placement.YNormalized - minY) / (maxY - minY))
                : 0.5f;

            // Rotation and scale are carried over unchanged; only the position is remapped.
            expanded.Add(new PipPlacement(
                adjustedX,
                adjustedY,
                placement.RotationDegrees,
                placement.Scale));
        }

        return expanded;
    }

    private static float Lerp(float a, float b, float t)
    {
        return a + (b - a) * t;
    }
}
