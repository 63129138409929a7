/*
 * Float RGBA color struct, with each channel meant to run from 0 to 1. It writes CSS rgba() and
 * hex strings, parses hex strings back, and provides fixed named colors. Equality compares
 * channels within a small tolerance rather than exactly, and the == and != operators share that
 * same check.
 */
using System;
using System.Globalization;

namespace DORROVAN.Shared.Data
{
    /// <summary>
    /// Cross-platform color structure.
    /// Implemented as a struct with float RGBA values (0.0-1.0 range).
    /// </summary>
    [Serializable]
    public struct DORROVANColor : IEquatable<DORROVANColor>
    {
        public float r; // Red component (0.0-1.0)
        public float g; // Green component (0.0-1.0)
        public float b; // Blue component (0.0-1.0)
        public float a; // Alpha component (0.0-1.0)

        #region Constructors

        /// <summary>
        /// Alpha defaults to 1, so a three-argument call gives an opaque color.
        /// </summary>
        public DORROVANColor(float r, float g, float b, float a = 1.0f)
        {
            this.r = r;
            this.g = g;
            this.b = b;
            this.a = a;
        }

        #endregion

        #region Common Colors

        public static readonly DORROVANColor White = new DORROVANColor(1f, 1f, 1f, 1f);
        public static readonly DORROVANColor Black = new DORROVANColor(0f, 0f, 0f, 1f);
        public static readonly DORROVANColor Clear = new DORROVANColor(0f, 0f, 0f, 0f);
        public static readonly DORROVANColor Red = new DORROVANColor(1f, 0f, 0f, 1f);
        public static readonly DORROVANColor Green = new DORROVANColor(0f, 1f, 0f, 1f);
        public static readonly DORROVANColor Blue = new DORROVANColor(0f, 0f, 1f, 1f);
        public static readonly DORROVANColor Cyan = new DORROVANColor(0f, 1f, 1f, 1f);
        public static readonly DORROVANColor Gray = new DORROVANColor(0.5f, 0.5f, 0.5f, 1f);

        #endregion

        #region Utility Methods

        /// <summary>
        /// Converts to CSS rgba() format string.
        /// </summary>
        public string ToCssRgba()
        {
            // Channels are scaled to 0–255 and truncated, not rounded. For example, r = 0.5 gives
            // 127.5, which becomes 127.
            int red = (int)(r * 255);
            int green = (int)(g * 255);
            int blue = (int)(b * 255);
            // Alpha stays fractional with three decimals, formatted in the invariant culture so
            // the separator is always a dot. For example, a = 0.5 gives "rgba(…,0.500)".
            return $"rgba({red},{green},{blue},{a.ToString("F3", CultureInfo.InvariantCulture)})";
        }

        /// <summary>
        /// Converts to hex string format (#RRGGBB or #RRGGBBAA).
        /// </summary>
        public string ToCssHex()
        {
            int red = (int)(r * 255);
            int green = (int)(g * 255);
            int blue = (int)(b * 255);
            int alpha = (int)(a * 255);

            // For example, (1, 0.5, 0, 1) gives "#FF7F00".
            string hex = $"#{red:X2}{green:X2}{blue:X2}";
            // The alpha byte is added only for translucent colors, so opaque colors keep six
            // digits. For example, a = 0.5 appends "7F".
            if (a < 1.0f)
            {
                hex += $"{alpha:X2}";
            }
            return hex;
        }

        /// <summary>
        /// Creates a DORROVANColor from a hex string (#RRGGBB or #RRGGBBAA).
        /// </summary>
        public static DORROVANColor FromHex(string hex)
        {
            // A null or empty string gives White instead of throwing.
            if (string.IsNullOrEmpty(hex))
                return DORROVANColor.White;

            // The leading '#' is optional. Six hex digits give an opaque color, and eight or more
            // add alpha from digits seven and eight. Fewer than six digits make Substring throw,
            // and non-hex characters make int.Parse throw.
            hex = hex.TrimStart('#');
            float red = int.Parse(hex.Substring(0, 2), NumberStyles.HexNumber) / 255f;
            float green = int.Parse(hex.Substring(2, 2), NumberStyles.HexNumber) / 255f;
            float blue = int.Parse(hex.Substring(4, 2), NumberStyles.HexNumber) / 255f;
            float alpha = hex.Length >= 8 ? int.Parse(hex.Substring(6, 2), NumberStyles.HexNumber) / 255f : 1f;
            return new DORROVANColor(red, green, blue, alpha);
        }

        #endregion

        #region Comparison and Equality

        public bool Equals(DORROVANColor other)
        {
            // Each channel must match within 0.00001, so colors that differ only by float rounding
            // count as equal.
            return Math.Abs(r - other.r) < 0.00001f && Math.Abs(g - other.g) < 0.00001f && Math.Abs(b - other.b) < 0.00001f && Math.Abs(a - other.a) < 0.00001f;
        }

        public override bool Equals(object obj) => obj is DORROVANColor other && Equals(other);

        public override int GetHashCode() => HashCode.Combine(r, g, b, a);

        public static bool operator ==(DORROVANColor left, DORROVANColor right) => left.Equals(right);
        public static bool operator !=(DORROVANColor left, DORROVANColor right) => !left.Equals(right);

        #endregion

        public override string ToString() => $"DORROVANColor({r:F2}, {g:F2}, {b:F2}, {a:F2})";
    }
}
