namespace DORROVAN.Shared.Data.SFX;

public enum EffectType
{
    /// <summary>
    /// DropShadow is zero, so an unset effect type reads as DropShadow.
    /// </summary>
    DropShadow,
    InnerShadow,
    OuterGlow,
    InnerGlow,
    BevelEmboss,
    Contour,
    ColorOverlay,
    GradientOverlay,
    PatternOverlay,
}
