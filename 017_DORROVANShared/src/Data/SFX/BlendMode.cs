namespace DORROVAN.Shared.Data.SFX;

public enum BlendMode
{
    /// <summary>
    /// Normal is zero, so an unset blend mode reads as Normal.
    /// </summary>
    Normal,
    Multiply,
    Darken,
    Lighten,
    Overlay,
    Screen,
    Color,
    Luminosity,
    SoftLight,
    Difference,
}
