using DORROVAN.Shared.Data;

namespace DORROVAN.Shared.Scene.Logic;

/// <summary>Mesh-fit text metrics, in millimetres — an axis-aligned bounding box around origin.</summary>
public readonly struct TextMetricsMm
{
    /// <summary>
    /// Both dimensions are in millimetres and describe an axis-aligned box around the origin.
    /// </summary>
    public readonly float WidthMm;
    public readonly float HeightMm;

    public TextMetricsMm(float widthMm, float heightMm)
    {
        WidthMm = widthMm;
        HeightMm = heightMm;
    }
}

/// <summary>
/// Pure sizing logic for labels with an auto-size mode (see <see cref="AxisAutoSize"/>). No engine references — testable headless.
/// </summary>
public static class LabelAutoSizeLogic
{
    /// <summary>Minimum non-zero auto-size, in millimetres; guards against degenerate near-empty text extents.</summary>
    public const float MinAutosizeMm = 20f;

    /// <summary>The label's native padding fraction — the shared ratio behind both auto-size padding and fixed-box text inset.</summary>
    public static float PaddingFraction(LabelPadding padding) => padding switch
    {
        LabelPadding.Small => 0.15f,
        LabelPadding.Medium => 0.25f,
        LabelPadding.Large => 0.4f,
        _ => 0f
    };

    /// <summary>Inset, in millimetres, pulling text inward from a fixed-size box's borders — the padding fraction of the font size, plus part of the corner radius when the corners are rounded.</summary>
    public static float FixedBoxTextInsetMm(LabelPadding padding, float fontSizeMm, float cornerRadiusMm)
    {
        // The inset scales with the font, e.g. Medium at a 10 mm font gives 2.5 mm, plus 0.4 × the
        // corner radius when the corners are rounded.
        float inset = PaddingFraction(padding) * fontSizeMm;
        if (cornerRadiusMm > 0f)
        {
            inset += cornerRadiusMm * 0.4f;
        }

        return inset;
    }

    /// <summary>Computes the resulting box size (centered at origin) and the recentering drift for a label, given its font-scaled text metrics and autosize modes, using the current size as the design size.</summary>
    public static LabelBox ComputeBox(TextMetricsMm metrics, AxisAutoSize hMode, AxisAutoSize vMode, float paddingFraction, CardAnchorPoint anchor, float currentWidthMm, float currentHeightMm)
    {
        return ComputeBox(metrics, hMode, vMode, paddingFraction, anchor, currentWidthMm, currentHeightMm, currentWidthMm, currentHeightMm);
    }

    /// <summary>As <see cref="ComputeBox(TextMetricsMm, AxisAutoSize, AxisAutoSize, float, CardAnchorPoint, float, float)"/>, but each axis is sized against a separate design box, while the drift is measured from the current size.</summary>
    public static LabelBox ComputeBox(TextMetricsMm metrics, AxisAutoSize hMode, AxisAutoSize vMode, float paddingFraction, CardAnchorPoint anchor, float designWidthMm, float designHeightMm, float currentWidthMm, float currentHeightMm)
    {
        float width = AxisSize(hMode, metrics.WidthMm, paddingFraction, designWidthMm);
        float height = AxisSize(vMode, metrics.HeightMm, paddingFraction, designHeightMm);
        return new LabelBox
        {
            WidthMm = width,
            HeightMm = height,
            OffsetXMm = (currentWidthMm - width) * AnchorFracX(anchor),
            OffsetYMm = (currentHeightMm - height) * AnchorFracY(anchor),
        };
    }

    private static float AxisSize(AxisAutoSize mode, float textMm, float paddingFraction, float currentMm)
    {
        // Off keeps the design size exactly, with no minimum and no padding added.
        if (mode == AxisAutoSize.Off)
        {
            return currentMm;
        }

        // Text narrower than 20 mm is treated as 20 mm. With both Grow and Shrink the size becomes
        // exactly the fit.
        float fit = MathF.Max(textMm, MinAutosizeMm);
        // Padding is proportional to the fitted text rather than the final size, e.g. a 50 mm fit
        // at 0.25 adds 12.5 mm.
        fit += fit * paddingFraction;
        float size = currentMm;
        if ((mode & AxisAutoSize.Grow) != 0)
        {
            size = MathF.Max(size, fit);
        }
        if ((mode & AxisAutoSize.Shrink) != 0)
        {
            size = MathF.Min(size, fit);
        }

        size = MathF.Max(size, MinAutosizeMm);
        return size;
    }

    // X for left/center/right anchors; any unrecognized anchor reads as center.
    private static float AnchorFracX(CardAnchorPoint anchor) => anchor switch
    {
        CardAnchorPoint.TopLeft or CardAnchorPoint.MiddleLeft or CardAnchorPoint.BottomLeft => 0f,
        CardAnchorPoint.TopRight or CardAnchorPoint.MiddleRight or CardAnchorPoint.BottomRight => 1f,
        _ => 0.5f
    };

    // Y for top/middle/bottom anchors; any unrecognized anchor reads as middle.
    private static float AnchorFracY(CardAnchorPoint anchor) => anchor switch
    {
        CardAnchorPoint.TopLeft or CardAnchorPoint.TopCenter or CardAnchorPoint.TopRight => 0f,
        CardAnchorPoint.BottomLeft or CardAnchorPoint.BottomCenter or CardAnchorPoint.BottomRight => 1f,
        _ => 0.5f
    };
}
