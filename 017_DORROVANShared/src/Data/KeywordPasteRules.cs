/*
 * Checks whether a pasted raw string suits a keyword value kind. IsColorLiteral accepts
 * "transparent", a '#' followed by 3, 6 or 8 hex digits, or a brace form that ColorParseHelper can
 * parse. IsNumberLiteral accepts finite numbers in invariant culture. CanPasteRaw chooses between
 * them by kind.
 */
using System;
using System.Globalization;

namespace DORROVAN.Shared.Data
{
    /// <summary>Recognizes single-token color / number literals for unified keyword paste rules.</summary>
    public static class KeywordPasteRules
    {
        public static bool IsColorLiteral(string raw)
        {
            if (string.IsNullOrEmpty(raw))
            {
                return false;
            }

            // After trimming, an all-whitespace string is rejected.
            raw = raw.Trim();
            if (raw.Length == 0)
            {
                return false;
            }

            if (string.Equals(raw, "transparent", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            if (raw[0] == '#')
            {
                var hexLen = raw.Length - 1;
                // Example: "#abc" has 3 digits and passes, while "#abcd" has 4 and fails.
                if (hexLen is not (3 or 6 or 8))
                {
                    return false;
                }

                for (var i = 1; i < raw.Length; i++)
                {
                    if (!Uri.IsHexDigit(raw[i]))
                    {
                        return false;
                    }
                }

                return true;
            }

            if (raw[0] == '{')
            {
                // A non-null parse result counts as a color.
                return ColorParseHelper.TryParseColorHex(raw) != null;
            }

            return false;
        }

        public static bool IsNumberLiteral(string raw)
        {
            // Null input fails TryParse. "1,5" fails because thousands separators are not allowed,
            // and NaN or infinity fail the finite check.
            return double.TryParse(raw?.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out var d)
                   && double.IsFinite(d);
        }

        /// <summary>Whether <paramref name="raw"/> can be stored for the target value kind without corrupting data.</summary>
        public static bool CanPasteRaw(string raw, ValueKind targetKind)
        {
            if (string.IsNullOrEmpty(raw))
            {
                // Empty input can be pasted into any kind.
                return true;
            }

            switch (targetKind)
            {
                case ValueKind.Color:
                case ValueKind.ColorSet:
                    return IsColorLiteral(raw);
                case ValueKind.Number:
                    return IsNumberLiteral(raw);
                // Text, Symbol and Image reject anything IsColorLiteral accepts, such as "#fff".
                // Unlisted kinds accept everything.
                case ValueKind.Text:
                    return !IsColorLiteral(raw);
                case ValueKind.Symbol:
                case ValueKind.Image:
                    return !IsColorLiteral(raw);
                default:
                    return true;
            }
        }
    }
}
