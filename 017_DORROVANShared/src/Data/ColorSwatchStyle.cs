namespace DORROVAN.Shared.Data
{
    /// <summary>
    /// Shared swatch background rule for palette UIs. HTML emitters call
    /// <see cref="For"/> instead of hand-coding <c>background:#xxx</c>.
    /// </summary>
    public static class ColorSwatchStyle
    {
        public const string FallbackHex = "#ffffff";

        /// <summary>
        /// Returns the inner <c>&lt;span&gt;</c> background-only style.
        /// Gradients use only the data: URL; flat rows use <paramref name="hex"/>.
        /// </summary>
        public static string For(ColorEntryKind kind, string hex, string gradientDataUrl)
        {
            // A gradient without a data URL falls through to the flat hex background instead of
            // producing an empty url().
            if (kind == ColorEntryKind.Gradient && !string.IsNullOrEmpty(gradientDataUrl))
            {
                // Stretches the image to the whole span so the gradient is not tiled or cropped.
                return "background-image:url(" + gradientDataUrl + "); background-size:100% 100%; background-repeat:no-repeat;";
            }

            // An empty or null hex paints white so the swatch never renders with no background.
            return "background:" + (string.IsNullOrEmpty(hex) ? FallbackHex : hex) + ";";
        }

        /// <summary>Gradient rows omit the hex caption.</summary>
        public static bool ShowsHexCaption(ColorEntryKind kind)
        {
            return kind != ColorEntryKind.Gradient;
        }
    }
}
