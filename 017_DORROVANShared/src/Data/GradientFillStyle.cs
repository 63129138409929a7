namespace DORROVAN.Shared.Data;

/// <summary>
/// The 5 DORROVANStudio gradient fill styles. Shared across Direction, StockPan, and Flipbook widgets.
/// Replaces the legacy int 0-4 mapping in ColorEntryPreview and stores a typed value directly in JSON.
/// </summary>
public enum GradientFillStyle
{
    /// <summary>Standard left-to-right (or vertical) gradient.</summary>
    Linear = 0,

    /// <summary>Radial gradient from a configurable spawn point (SpawnAngle + SpawnSpread).</summary>
    Radial = 1,

    /// <summary>Conical/angular sweep around a center point.</summary>
    Angle = 2,

    /// <summary>Mirrored linear gradient — ramps forward then reverses.</summary>
    Reflected = 3,

    /// <summary>4-sided radial over-dome producing a horizontal tent.</summary>
    Diamond = 4
}
