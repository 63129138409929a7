using System;

namespace DORROVAN.Shared.SFX;

/// <summary>
/// Picks how big an SFX <c>tile.png</c> should be decoded for the current preview
/// zoom, and whether a larger rebake is needed.
///
/// The rebake target is a single device height, snapped to a fixed 200 px bucket
/// ladder (<c>200, 400, 600 … 2400</c>). A block is rebaked only when the target
/// exceeds the size it already has, so zooming back out never requests a smaller tile.
/// </summary>
public static class PreviewTextureResolution
{
    /// <summary>
    /// Tile size each block's render scale is snapped to, in device pixels. Every
    /// baked tile is a whole multiple of this, so the bake-request key is one of a
    /// small fixed set instead of a per-pixel value that differs for every card.
    /// </summary>
    public const int DeviceHeightBucketPx = 200;

    /// <summary>
    /// Largest device height an SFX tile is ever rebaked to. Caps the cost of
    /// extreme browser zoom levels.
    /// </summary>
    public const int MaxDeviceHeightPx = 2400;

    /// <summary>
    /// The device height an SFX block should be rebaked to, given how tall the card
    /// renders on screen. The value is snapped up to the next bucket and clamped to
    /// <c>DeviceHeightBucketPx … MaxDeviceHeightPx</c>; 0 when the display height is
    /// not positive.
    /// </summary>
    public static int TargetDeviceHeightPx(double displayHeightCssPx, double devicePixelRatio)
    {
        // NaN fails every comparison, so it is tested explicitly; a NaN or non-positive height
        // means nothing is on screen and no rebake target exists.
        if (displayHeightCssPx <= 0 || double.IsNaN(displayHeightCssPx)) return 0;
        // A missing, zero or NaN device pixel ratio falls back to 1 rather than collapsing the
        // target to zero.
        double dpr = devicePixelRatio > 0 && !double.IsNaN(devicePixelRatio) ? devicePixelRatio : 1d;
        // Snaps up to the bucket ladder: 310 CSS px at ratio 2 is 620 device px, ceil(3.1) = 4, so
        // 800.
        int deviceHeight = (int)Math.Ceiling(displayHeightCssPx * dpr / DeviceHeightBucketPx) * DeviceHeightBucketPx;
        // A tiny positive height would otherwise round up to the first bucket anyway; this keeps
        // the floor explicit at one bucket.
        if (deviceHeight < DeviceHeightBucketPx) deviceHeight = DeviceHeightBucketPx;
        // Anything above the cap, e.g. 3000 device px, is returned as 2400.
        return Math.Min(deviceHeight, MaxDeviceHeightPx);
    }

    /// <summary>
    /// A rebake is warranted only when the on-screen need exceeds the size the tile
    /// already has — never to shrink. A block that is already at least as large
    /// as the target never requests and never rebakes.
    /// </summary>
    public static bool ShouldRebake(int targetDeviceHeightPx, int atlasCellHeightPx)
        => targetDeviceHeightPx > 0 && targetDeviceHeightPx > atlasCellHeightPx;

    /// <summary>
    /// The bake request DPI that makes the renderer produce <paramref name="targetDeviceHeightPx"/>
    /// device pixels for a block of physical height <paramref name="cardHeightMm"/>
    /// (<c>heightMm * dpi / 25.4</c>). Returns 0 when the height is not positive.
    /// </summary>
    public static float DpiFor(int targetDeviceHeightPx, float cardHeightMm)
        => !(cardHeightMm > 0) ? 0f : targetDeviceHeightPx * 25.4f / cardHeightMm;
}
