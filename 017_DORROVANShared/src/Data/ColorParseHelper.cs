/*
 * Interprets strings dropped as colors, turning them into either a "no color" decision or a
 * six-digit hex string. IsNoColorValue detects the transparent sentinel or a zero-alpha
 * eight-digit hex. TryParseColorHex passes '#' strings through untouched and converts JSON channel
 * objects into hex.
 */
using Newtonsoft.Json.Linq;

namespace DORROVAN.Shared.Data
{
    /// <summary>
    /// Shared color-drop parsing.
    /// Accepts both HTML hex (#rrggbb) and JSON ({"r":…,"g":…,"b":…}).
    /// </summary>
    public static class ColorParseHelper
    {
        /// <summary>
        /// Sentinel for "No Color", compared case-insensitively.
        /// </summary>
        public const string NoColorSentinel = "transparent";

        /// <summary>
        /// Accepts <c>transparent</c> (any case) or eight-digit hex <c>#rrggbb00</c>.
        /// </summary>
        public static bool IsNoColorValue(string raw)
        {
            // Equals tolerates a null raw, which then fails the IsNullOrEmpty test below and
            // returns false.
            if (System.String.Equals(raw, NoColorSentinel, System.StringComparison.OrdinalIgnoreCase))
                return true;
            if (System.String.IsNullOrEmpty(raw) || !raw.StartsWith("#"))
                return false;
            var hex = raw.TrimStart('#');
            // Only the last two digits are checked, so "#FF000000" counts as no color. Other
            // digits are not validated.
            if (hex.Length == 8 && System.String.Equals(hex.Substring(6, 2), "00",
                System.StringComparison.OrdinalIgnoreCase))
                return true;
            return false;
        }

        public static string TryParseColorHex(string value)
        {
            if (string.IsNullOrEmpty(value)) return null;
            try
            {
                // Any string starting with '#' is returned exactly as given, without any hex
                // validation.
                if (value.StartsWith("#")) return value;
                var jo = JObject.Parse(value);
                // Support both plain {"r":…} and wrapped {"Color":{"r":…}}.
                float r, g, b;
                // A top-level "r" key takes precedence over a "Color" wrapper. Malformed JSON,
                // non-object JSON and failed conversions all land in the catch and return null.
                if (jo.ContainsKey("r"))
                {
                    r = jo.Value<float>("r");
                    g = jo.Value<float>("g");
                    b = jo.Value<float>("b");
                }
                else if (jo["Color"] is JObject inner)
                {
                    r = inner.Value<float>("r");
                    g = inner.Value<float>("g");
                    b = inner.Value<float>("b");
                }
                else
                {
                    return null;
                }

                // Channels above 1 are capped at 255. Math.Round uses banker's rounding, so r=0.5
                // gives 127.5, which becomes 128 and is written as "80".
                var ri = (int)System.Math.Round(System.Math.Min(r, 1f) * 255);
                var gi = (int)System.Math.Round(System.Math.Min(g, 1f) * 255);
                var bi = (int)System.Math.Round(System.Math.Min(b, 1f) * 255);
                return $"#{ri:X2}{gi:X2}{bi:X2}";
            }
            catch { return null; }
        }
    }
}
