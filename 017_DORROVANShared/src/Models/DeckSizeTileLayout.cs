#nullable enable

using System;
using DORROVAN.Shared.Data;

namespace DORROVAN.Shared.Models;

/// <summary>
/// True Deck Size tile math (art-trusts-the-problem).
///
/// Tile art size is the card's **real** size, physically true. The world has
/// one physical ruler and the art is scaled by it, never stretched:
///     artPx = mm * PhysicalPixelsPerMm
///
/// Two ceilings keep the tile within row height, and when either engages we
/// scale DOWN only (preserving aspect ratio):
///     Height ceiling  : ArtBoxPx       — a desktop row's card height
///     Width ceiling   : ArtBoxWidthPx  — the widest art a tile may take
///     scale = min(PhysicalPixelsPerMm, ArtBoxWidthPx / mm.W, ArtBoxPx / mm.H)
/// </summary>
public static class DeckSizeTileLayout
{
    /// <summary>Target face art height for tiles and fans — the height ceiling.</summary>
    public const float ArtBoxPx = 92f;

    /// <summary>
    /// Max art width — the width ceiling.
    /// </summary>
    public const float ArtBoxWidthPx = 100f;

    /// <summary>Art-px-per-mm ruler: a tarot-sized card's height maps to <see cref="ArtBoxPx"/>.</summary>
    public static readonly float PhysicalPixelsPerMm = ArtBoxPx / CardSizeData.CreateTarotSize().Height;

    /// <summary>CSS custom properties for the --cs-tile skin (not fan cards).</summary>
    public static string BoxStyle => FormattableString.Invariant($"--cs-tile-art-h: {ArtBoxPx:F0}px;");

    /// <summary>
    /// Single source of truth for the active uniform scale (true, or constrained by EITHER ceiling).
    /// finalArtPx = mm * Scale(w,h).
    /// </summary>
    public static float Scale(float widthMm, float heightMm)
    {
        // Starts from the true physical ruler; the ceilings below can only lower it, so art is
        // never scaled up past real size.
        float scale = PhysicalPixelsPerMm;
        // A zero or negative dimension skips its ceiling instead of dividing by it, so an unknown
        // side never constrains the scale.
        if (widthMm > 0f)
            scale = Math.Min(scale, ArtBoxWidthPx / widthMm);
        if (heightMm > 0f)
            scale = Math.Min(scale, ArtBoxPx / heightMm);
        return scale;
    }

    /// <summary>
    /// Art surface is the card's REAL size: artPx = mm * Scale(w,h). With both dimensions known the
    /// style uses native aspect-ratio; otherwise explicit width and height are emitted.
    /// </summary>
    public static string ArtStyle(float widthMm, float heightMm)
    {
        float scale = Scale(widthMm, heightMm);
        // With a dimension unknown, aspect-ratio cannot be formed; the unknown side is clamped to
        // 0 so the style never emits a negative size.
        if (widthMm <= 0f || heightMm <= 0f)
        {
            return FormattableString.Invariant(
                $"width: {Math.Max(widthMm, 0f) * scale:F1}px; height: {Math.Max(heightMm, 0f) * scale:F1}px;");
        }

        // Example: a 70 x 120 mm card with a scale of 0.5 gives "width: 35.0px; aspect-ratio: 70 /
        // 120;", and the browser derives the height.
        return FormattableString.Invariant(
            $"width: {widthMm * scale:F1}px; aspect-ratio: {widthMm:0.###} / {heightMm:0.###};");
    }
}
