/*
 * Turns a raw semantic value string into a human-readable label. Resolve dispatches on the value
 * kind. Numbers go to NumberToWord, where PositiveToWord builds English words recursively from the
 * Ones and Tens tables and gives up at 1000. Hex and JSON colours go to HexToColorName, which
 * normalises #RRGGBB, #RGB or a JSON r/g/b object into 0–255 channels; FindClosestColorName then
 * picks the CssNamedColors entry at the smallest RGB distance. All state is read-only static
 * tables, so the methods can be called in any order, and null means no label.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Globalization;

namespace DORROVAN.Shared.Data
{
    /// <summary>
    /// Pure (non-Godot) semantic labels for integer semantic overlays.
    /// Number 1–999 → English cardinal words; Hex/JSON colour → nearest CSS colour name.
    /// </summary>
    public static class SemanticLabelResolver
    {
        // --- Number → cardinal words ---
        private static readonly string[] Ones = new string[]
        {
            "Zero","One","Two","Three","Four","Five","Six","Seven","Eight","Nine",
            "Ten","Eleven","Twelve","Thirteen","Fourteen","Fifteen","Sixteen","Seventeen","Eighteen","Nineteen"
        };
        /// <summary>
        /// Indexed by n / 10; slots 0 and 1 are empty because values under 20 are taken from Ones
        /// before this table is consulted.
        /// </summary>
        private static readonly string[] Tens = new string[]
        {
            "","","Twenty","Thirty","Forty","Fifty","Sixty","Seventy","Eighty","Ninety"
        };

        /// <summary>
        /// Returns a label for an integer semantic value, or null if not applicable.
        /// ValueKind.Number → English words ("One Hundred"). ValueKind.Hex / Json → nearest CSS color name.
        /// </summary>
        public static string? Resolve(string? raw, ValueKind kind)
        {
            // Null or empty input yields null for every kind, before any parsing is attempted.
            if (string.IsNullOrEmpty(raw)) return null;
            // Hex and Json share one parser that tries the hex forms and then JSON, so either kind
            // accepts either format; any other kind has no label.
            return kind switch
            {
                ValueKind.Number    => NumberToWord(raw),
                ValueKind.Hex       => HexToColorName(raw),
                ValueKind.Json      => HexToColorName(raw),
                _                   => null,
            };
        }

        // --- English cardinal ---

        public static string? NumberToWord(string raw)
        {
            // Trimming first lets padded strings such as " 42 " parse; non-integers like "1.5" and
            // values beyond the int range return null rather than throwing.
            if (!int.TryParse(raw.Trim(), out int n)) return null;
            // int.MinValue negates to itself and stays negative, so it is treated like any other
            // value of 1000 and beyond and never reaches PositiveToWord.
            if (n < 0) return "Minus " + (n == int.MinValue ? null : PositiveToWord(-n));
            return PositiveToWord(n);
        }

        /// <summary>
        /// Recursive builder for non-negative n that returns null from 1000 upward. For example,
        /// for 342 the hundreds digit 3 gives "Three Hundred", and the remainder 42 recurses to
        /// Tens[4] plus Ones[2], producing "Three Hundred Forty-Two".
        /// </summary>
        private static string? PositiveToWord(int n)
        {
            // Zero through Nineteen are irregular words, so they come straight from the table;
            // this also makes 0 return "Zero".
            if (n < 20) return Ones[n];
            if (n < 100)
            {
                string tens = Tens[n / 10];
                int rem = n % 10;
                // Exact multiples of ten such as 70 give "Seventy"; otherwise the units are
                // hyphenated, so 21 becomes "Twenty-One".
                return rem == 0 ? tens : $"{tens}-{Ones[rem]}";
            }
            if (n < 1000)
            {
                string h = Ones[n / 100] + " Hundred";
                int rem = n % 100;
                // The remainder is below 100, so the recursion goes at most one level deeper and
                // never reaches the 1000 cut-off; 500 stays "Five Hundred" with no trailing
                // "Zero".
                return rem == 0 ? h : $"{h} {PositiveToWord(rem)}";
            }
            // 1000+: show as plain number rather than a misleading word
            return null;
        }

        // --- Hex / JSON → nearest CSS colour name ---

        /// <summary>
        /// Parses a hex string ("#RRGGBB" or "#RGB") and/or a JSON object ({"r":1,"g":0.5,"b":0})
        /// into the nearest CSS named color string.
        /// </summary>
        public static string? HexToColorName(string? raw)
        {
            if (string.IsNullOrEmpty(raw)) return null;

            // TrimStart removes every leading '#', so "FFF" and "#FFF" are treated alike; the JSON
            // branch still parses the untrimmed raw string.
            string trimmed = raw.TrimStart('#');

            // Try #RRGGBB
            if (trimmed.Length == 6 && TryParseHexRgb(trimmed, out int r, out int g, out int b))
                return FindClosestColorName(r, g, b);

            // Try #RGB
            if (trimmed.Length == 3)
            {
                // Each shorthand digit is doubled. For example, "F80" becomes "FF8800", which is
                // (255, 136, 0); its nearest entry is Dark Orange (255, 140, 0) at squared
                // distance 16.
                string expanded = $"{trimmed[0]}{trimmed[0]}{trimmed[1]}{trimmed[1]}{trimmed[2]}{trimmed[2]}";
                if (TryParseHexRgb(expanded, out r, out g, out b))
                    return FindClosestColorName(r, g, b);
            }

            // Try JSON: {"r":1,"g":0.5,"b":0}
            try
            {
                // Reached when neither hex form parses, which includes six- or three-character
                // strings that are not valid hex. JObject.Parse throws on text that is not a JSON
                // object, and the catch below turns that into a null result.
                var obj = JObject.Parse(raw);
                // An object missing any of the three keys falls through to null; extra keys are
                // ignored.
                if (obj.ContainsKey("r") && obj.ContainsKey("g") && obj.ContainsKey("b"))
                {
                    // Value<float> throws when a channel can't be converted to a float; that is
                    // also caught and yields null.
                    float rf = obj.Value<float>("r");
                    float gf = obj.Value<float>("g");
                    float bf = obj.Value<float>("b");
                    // Values may be 0-1 (normalized) or 0-255
                    if (rf <= 1f && gf <= 1f && bf <= 1f)
                    {
                        // The scale is chosen for the whole object, not per channel: channels are
                        // read as 0–1 only when all three are at most 1. So {"r":1,"g":0.5,"b":0}
                        // becomes (255, 127, 0) after truncation, and {"r":1,"g":1,"b":1} means
                        // white rather than near-black.
                        r = (int)(rf * 255); g = (int)(gf * 255); b = (int)(bf * 255);
                    }
                    else
                    {
                        // The cast truncates fractional parts, so 127.9 becomes 127.
                        r = (int)rf; g = (int)gf; b = (int)bf;
                    }
                    return FindClosestColorName(r, g, b);
                }
            }
            catch { /* not JSON */ }

            // Strings that are neither hex nor an r/g/b JSON object get no label.
            return null;
        }

        private static bool TryParseHexRgb(string hex, out int r, out int g, out int b)
        {
            // The out values must be assigned before the early return. If a later pair fails,
            // earlier channels keep their parsed values, but the false result tells callers to
            // ignore them.
            r = g = b = 0;
            if (hex.Length != 6) return false;
            // Each two-character pair is read in base 16, giving 0–255; HexNumber also tolerates
            // surrounding whitespace.
            return int.TryParse(hex[..2], NumberStyles.HexNumber, null, out r)
                && int.TryParse(hex.Substring(2, 2), NumberStyles.HexNumber, null, out g)
                && int.TryParse(hex.Substring(4, 2), NumberStyles.HexNumber, null, out b);
        }

        /// <summary>
        /// Does a linear scan by squared Euclidean distance in RGB; the square root is skipped
        /// because it doesn't change which entry is smallest.
        /// </summary>
        private static string FindClosestColorName(int r, int g, int b)
        {
            string best = "Black";
            double bestDist = double.MaxValue;

            foreach (var kvp in CssNamedColors)
            {
                var (cr, cg, cb) = kvp.Value;
                double dr = r - cr, dg = g - cg, db = b - cb;
                double dist = dr * dr + dg * dg + db * db;
                // Strict < keeps the first entry enumerated on a tie, which matters for identical
                // pairs such as Aqua/Cyan and Fuchsia/Magenta. Any real distance beats MaxValue,
                // so the initial "Black" is replaced by the first entry.
                if (dist < bestDist) { bestDist = dist; best = kvp.Key; }
            }

            return best;
        }

        // --- CSS named colour set ---

        private static readonly Dictionary<string, (int r, int g, int b)> CssNamedColors = new()
        {
            { "Alice Blue",            (240, 248, 255) },
            { "Antique White",         (250, 235, 215) },
            { "Aqua",                  (  0, 255, 255) },
            { "Aquamarine",            (127, 255, 212) },
            { "Azure",                 (240, 255, 255) },
            { "Beige",                 (245, 245, 220) },
            { "Bisque",                (255, 228, 196) },
            { "Black",                 (  0,   0,   0) },
            { "Blanched Almond",       (255, 235, 205) },
            { "Blue",                  (  0,   0, 255) },
            { "Blue Violet",           (138,  43, 226) },
            { "Brown",                 (165,  42,  42) },
            { "Burlywood",             (222, 184, 135) },
            { "Cadet Blue",            ( 95, 158, 160) },
            { "Chartreuse",            (127, 255,   0) },
            { "Chocolate",             (210, 105,  30) },
            { "Coral",                 (255, 127,  80) },
            { "Cornflower Blue",       (100, 149, 237) },
            { "Cornsilk",              (255, 248, 220) },
            { "Crimson",               (220,  20,  60) },
            { "Cyan",                  (  0, 255, 255) },
            { "Dark Blue",             (  0,   0, 139) },
            { "Dark Cyan",             (  0, 139, 139) },
            { "Dark Goldenrod",        (184, 134,  11) },
            { "Dark Gray",             (169, 169, 169) },
            { "Dark Green",            (  0, 100,   0) },
            { "Dark Khaki",            (189, 183, 107) },
            { "Dark Magenta",          (139,   0, 139) },
            { "Dark Olive Green",      ( 85, 107,  47) },
            { "Dark Orange",           (255, 140,   0) },
            { "Dark Orchid",           (153,  50, 204) },
            { "Dark Red",              (139,   0,   0) },
            { "Dark Salmon",           (233, 150, 122) },
            { "Dark Sea Green",        (143, 188, 143) },
            { "Dark Slate Blue",       ( 72,  61, 139) },
            { "Dark Slate Gray",       ( 47,  79,  79) },
            { "Dark Turquoise",        (  0, 206, 209) },
            { "Dark Violet",           (148,   0, 211) },
            { "Deep Pink",             (255,  20, 147) },
            { "Deep Sky Blue",         (  0, 191, 255) },
            { "Dim Gray",              (105, 105, 105) },
            { "Dodger Blue",           ( 30, 144, 255) },
            { "Firebrick",             (178,  34,  34) },
            { "Floral White",          (255, 250, 240) },
            { "Forest Green",          ( 34, 139,  34) },
            { "Fuchsia",               (255,   0, 255) },
            { "Gainsboro",             (220, 220, 220) },
            { "Ghost White",           (248, 248, 255) },
            { "Gold",                  (255, 215,   0) },
            { "Goldenrod",             (218, 165,  32) },
            { "Gray",                  (128, 128, 128) },
            { "Green",                 (  0, 128,   0) },
            { "Green Yellow",          (173, 255,  47) },
            { "Honeydew",              (240, 255, 240) },
            { "Hot Pink",              (255, 105, 180) },
            { "Indian Red",            (205,  92,  92) },
            { "Indigo",                ( 75,   0, 130) },
            { "Ivory",                 (255, 255, 240) },
            { "Khaki",                 (240, 230, 140) },
            { "Lavender",              (230, 230, 250) },
            { "Lavender Blush",        (255, 240, 245) },
            { "Lawn Green",            (124, 252,   0) },
            { "Lemon Chiffon",         (255, 250, 205) },
            { "Light Blue",            (173, 216, 230) },
            { "Light Coral",           (240, 128, 128) },
            { "Light Cyan",            (224, 255, 255) },
            { "Light Goldenrod Yellow",(250, 250, 210) },
            { "Light Gray",            (211, 211, 211) },
            { "Light Green",           (144, 238, 144) },
            { "Light Pink",            (255, 182, 193) },
            { "Light Salmon",          (255, 160, 122) },
            { "Light Sea Green",       ( 32, 178, 170) },
            { "Light Sky Blue",        (135, 206, 250) },
            { "Light Slate Gray",      (119, 136, 153) },
            { "Light Steel Blue",      (176, 196, 222) },
            { "Light Yellow",          (255, 255, 224) },
            { "Lime",                  (  0, 255,   0) },
            { "Lime Green",            ( 50, 205,  50) },
            { "Linen",                 (250, 240, 230) },
            { "Magenta",               (255,   0, 255) },
            { "Maroon",                (128,   0,   0) },
            { "Medium Aquamarine",     (102, 205, 170) },
            { "Medium Blue",           (  0,   0, 205) },
            { "Medium Orchid",         (186,  85, 211) },
            { "Medium Purple",         (147, 112, 219) },
            { "Medium Sea Green",      ( 60, 179, 113) },
            { "Medium Slate Blue",     (123, 104, 238) },
            { "Medium Spring Green",   (  0, 250, 154) },
            { "Medium Turquoise",      ( 72, 209, 204) },
            { "Medium Violet Red",     (199,  21, 133) },
            { "Midnight Blue",         ( 25,  25, 112) },
            { "Mint Cream",            (245, 255, 250) },
            { "Misty Rose",            (255, 228, 225) },
            { "Moccasin",              (255, 228, 181) },
            { "Navajo White",          (255, 222, 173) },
            { "Navy",                  (  0,   0, 128) },
            { "Old Lace",              (253, 245, 230) },
            { "Olive",                 (128, 128,   0) },
            { "Olive Drab",            (107, 142,  35) },
            { "Orange",                (255, 165,   0) },
            { "Orange Red",            (255,  69,   0) },
            { "Orchid",                (218, 112, 214) },
            { "Pale Goldenrod",        (238, 232, 170) },
            { "Pale Green",            (152, 251, 152) },
            { "Pale Turquoise",        (175, 238, 238) },
            { "Pale Violet Red",       (219, 112, 147) },
            { "Papaya Whip",           (255, 239, 213) },
            { "Peach Puff",            (255, 218, 185) },
            { "Peru",                  (205, 133,  63) },
            { "Pink",                  (255, 192, 203) },
            { "Plum",                  (221, 160, 221) },
            { "Powder Blue",           (176, 224, 230) },
            { "Purple",                (128,   0, 128) },
            { "Rebecca Purple",        (102,  51, 153) },
            { "Red",                   (255,   0,   0) },
            { "Rosy Brown",            (188, 143, 143) },
            { "Royal Blue",            ( 65, 105, 225) },
            { "Saddle Brown",          (139,  69,  19) },
            { "Salmon",                (250, 128, 114) },
            { "Sandy Brown",           (244, 164,  96) },
            { "Sea Green",             ( 46, 139,  87) },
            { "Seashell",              (255, 245, 238) },
            { "Sienna",                (160,  82,  45) },
            { "Silver",                (192, 192, 192) },
            { "Sky Blue",              (135, 206, 235) },
            { "Slate Blue",            (106,  90, 205) },
            { "Slate Gray",            (112, 128, 144) },
            { "Snow",                  (255, 250, 250) },
            { "Spring Green",          (  0, 255, 127) },
            { "Steel Blue",            ( 70, 130, 180) },
            { "Tan",                   (210, 180, 140) },
            { "Teal",                  (  0, 128, 128) },
            { "Thistle",               (216, 191, 216) },
            { "Tomato",                (255,  99,  71) },
            { "Turquoise",             ( 64, 224, 208) },
            { "Violet",                (238, 130, 238) },
            { "Wheat",                 (245, 222, 179) },
            { "White",                 (255, 255, 255) },
            { "White Smoke",           (245, 245, 245) },
            { "Yellow",                (255, 255,   0) },
            { "Yellow Green",          (154, 205,  50) },
        };
    }
}
