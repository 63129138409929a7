/*
 * Maps each blend mode to a localized display name by looking up a fixed key through
 * Localizer.Get. Every listed mode has its own key, and any other value falls back to the enum's
 * own name.
 */
using DORROVAN.Shared.Localization;

namespace DORROVAN.Shared.Data.SFX
{
    /// <summary>Stable display names for blend modes (all UI should use these).</summary>
    public static class BlendModeExtensions
    {
        /// <summary>
        /// An unlisted value, such as an undefined number cast to BlendMode, reaches the discard
        /// arm and shows ToString output instead of a localized string.
        /// </summary>
        public static string DisplayName(this BlendMode mode) => mode switch
        {
            BlendMode.Normal => Localizer.Get("sfx_blend_normal"),
            BlendMode.Multiply => Localizer.Get("sfx_blend_multiply"),
            BlendMode.Darken => Localizer.Get("sfx_blend_darken"),
            BlendMode.Lighten => Localizer.Get("sfx_blend_lighten"),
            BlendMode.Overlay => Localizer.Get("sfx_blend_overlay"),
            BlendMode.Screen => Localizer.Get("sfx_blend_screen"),
            BlendMode.Color => Localizer.Get("sfx_blend_color"),
            BlendMode.Luminosity => Localizer.Get("sfx_blend_luminosity"),
            BlendMode.SoftLight => Localizer.Get("sfx_blend_soft_light"),
            BlendMode.Difference => Localizer.Get("sfx_blend_difference"),
            _ => mode.ToString(),
        };
    }
}
