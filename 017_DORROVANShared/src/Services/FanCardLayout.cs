using DORROVAN.Shared.Data;

namespace DORROVAN.Shared.Services;

/// <summary>
/// A single card's source image + crop rectangle for atlas composition.
/// </summary>
public class AtlasSlice
{
    /// <summary>
    /// Columns with CardWidthPx and CardHeightPx locate the crop cell in the atlas grid, where
    /// CardIndex selects the row and column.
    /// </summary>
    public int Columns;
    public int CardWidthPx;
    public int CardHeightPx;
    /// <summary>Flat 0-based index in composition order (instanceCopies-first).</summary>
    public int CardIndex;
}

/// <summary>
/// A card's decoded bitmap + its atlas slice. Shared across platforms.
/// </summary>
public class FanCardInput
{
    /// <summary>
    /// Raw image bytes; SizeData supplies the aspect when sizing the drawn card.
    /// </summary>
    public byte[] ImageBytes;
    public AtlasSlice Slice;
    public CardSizeData SizeData;
    public bool HasTransparentBackground;
}

/// <summary>
/// Fan-thumbnail layout constants.
///
/// Constants align with the deck-detail fan rendering spec: 63x88mm display cards,
/// 11° center-to-center spacing. Output atlas is 400x400 with per-card scaling
/// so the longest card dimension is 281.6px.
/// </summary>
public static class FanThumbnailLayout
{
    // Atlas output size (px)
    public const int OutputSize = 400;

    // Fan center at 50%, 50% (center of atlas)
    public const float FanCenterXPercent = 50f;
    /// <summary>
    /// Both centre percentages are 50, so the fan sits at pixel 200, 200 of the 400 px atlas.
    /// </summary>
    public const float FanCenterYPercent = 50f;

    // Rotation anchor within each card (percent of card width / height)
    public const float PivotXPercent = 25f;
    /// <summary>
    /// Pivot is at the bottom edge, a quarter of the way across, so cards swing from below the
    /// lower left.
    /// </summary>
    public const float PivotYPercent = 100f;

    // Fan angles (degrees)
    public const float CenterAngle = 0f;
    /// <summary>
    /// Also the spacing used for ghost slots, so changing it alters both fans.
    /// </summary>
    public const float AnglePerCard = 11f;

    // Card styling
    public const float CornerRadiusMultiplier = 0.05f;  // 5% of card width
    /// <summary>
    /// BorderWidth and BorderAlpha apply to filled cards; ghost slots use their own values.
    /// </summary>
    public const float BorderWidth = 0.5f;
    public const float BorderAlpha = 0.5f;

    // Render-time size cap for the longest card dimension.
    public const float MaxCardDimensionPx = 281.6f;

    // Display-card default aspect (63 x 88 mm). Used when a deck row
    // doesn't carry a real size, matching the card-instance editor's
    // DEFAULT_CARD_SIZE_MM fallback.
    public const float DefaultAspectWidth = 63f;
    /// <summary>
    /// 63 by 88 gives a default card of about 201.6 by 281.6 px.
    /// </summary>
    public const float DefaultAspectHeight = 88f;

    /// <summary>
    /// Compute per-card bitmap dimensions for the given card aspect.
    /// Longest dimension is capped at MaxCardDimensionPx (281.6); short dimension scales
    /// by the aspect ratio. Non-positive dimensions fall back to the default aspect.
    /// </summary>
    public static float GetCardWidth(float cardAspectWidthMm, float cardAspectHeightMm)
        => GetCardSize(cardAspectWidthMm, cardAspectHeightMm).Width;

    /// <summary>
    /// Recomputes the whole size; call GetCardSize once when both sides are needed.
    /// </summary>
    public static float GetCardHeight(float cardAspectWidthMm, float cardAspectHeightMm)
        => GetCardSize(cardAspectWidthMm, cardAspectHeightMm).Height;

    /// <summary>
    /// Example: 63 by 88 mm gives a scale of 281.6 / 88 = 3.2, so 201.6 by 281.6 px. A 88 by 63
    /// landscape card gives 281.6 by 201.6.
    /// </summary>
    public static (float Width, float Height) GetCardSize(float cardAspectWidthMm, float cardAspectHeightMm)
    {
        // Zero or negative input would divide by zero or flip the size, so either bad side swaps
        // in the full default aspect, not just the bad one.
        if (cardAspectWidthMm <= 0 || cardAspectHeightMm <= 0)
        {
            cardAspectWidthMm = DefaultAspectWidth;
            cardAspectHeightMm = DefaultAspectHeight;
        }

        // Scaling on the longer side keeps both dimensions within 281.6 px for portrait or
        // landscape cards.
        float longestDim = Math.Max(cardAspectWidthMm, cardAspectHeightMm);
        float scale = MaxCardDimensionPx / longestDim;
        return (cardAspectWidthMm * scale, cardAspectHeightMm * scale);
    }

    /// <summary>
    /// Corner radius in atlas pixels, scaled to the deck's card width.
    /// </summary>
    public static float GetCornerRadius(float cardAspectWidthMm, float cardAspectHeightMm)
        => CornerRadiusMultiplier * GetCardWidth(cardAspectWidthMm, cardAspectHeightMm);

    /// <summary>Default-aspect shortcut for call sites that don't have deck sizing on hand.</summary>
    public static float CardWidth => GetCardWidth(DefaultAspectWidth, DefaultAspectHeight);
    /// <summary>
    /// Evaluated on every read; results are not cached.
    /// </summary>
    public static float CardHeight => GetCardHeight(DefaultAspectWidth, DefaultAspectHeight);
    /// <summary>
    /// Default radius is 0.05 × 201.6 = 10.08 px.
    /// </summary>
    public static float CornerRadius => GetCornerRadius(DefaultAspectWidth, DefaultAspectHeight);

    /// <summary>
    /// Angle for card at the given index when fanning out. Cards are evenly distributed
    /// around CenterAngle with AnglePerCard spacing between neighbors.
    /// </summary>
    public static float GetCardAngle(int index, int cardCount)
    {
        // Zero and one card both take a fixed -5° tilt, the same value as SingleCardTilt; index is
        // ignored.
        if (cardCount <= 1)
            return -5f;

        // Spread centered on CenterAngle: e.g. 3 cards → -11, 0, +11.
        float totalSpan = (cardCount - 1) * AnglePerCard;
        // Example: 4 cards span 33°, giving -16.5, -5.5, 5.5, 16.5. Index is not range-checked.
        return -totalSpan / 2f + index * AnglePerCard;
    }

    // ─── Empty-atlas rendering ───
    // When a deck has no instanceCopies, the server still bakes an atlas
    // so the thumbnail endpoint returns 200. Default fan: 5 ghost outlines
    // with the same rotation/pivot/position math as a full atlas, but drawn
    // as stroked rounded-rects with no image fill.

    public const int GhostSlotCount = 5;
    /// <summary>
    /// Ghost border is fainter and wider than the card border so empty slots read as outlines.
    /// </summary>
    public const float GhostBorderAlpha = 0.2f;
    public const float GhostBorderWidth = 1f;

    /// <summary>
    /// Ghost slot angle. Keeps the fan center at 0° with a 44° span
    /// (11° × 4) across the 5 slots, giving AnglePerCard (11°) spacing.
    /// </summary>
    public static float GetGhostSlotAngle(int index)
    {
        // Hard-coded to match GhostSlotCount 5 and AnglePerCard 11; change it if either changes.
        // Slots come out at -22, -11, 0, 11, 22.
        const float ghostSpan = 44f; // 11° × (GhostSlotCount - 1)
        return -ghostSpan / 2f + index * AnglePerCard;
    }

    /// <summary>
    /// Tilt used when the fan holds a single card.
    /// </summary>
    public const float SingleCardTilt = -5f;
}
