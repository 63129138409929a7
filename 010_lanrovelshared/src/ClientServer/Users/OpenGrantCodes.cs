using System;
using System.Text;

namespace lanrovel.shared.ClientServer.Users
{
    /* Code format for open grants.
    *
    * Canonical form: 8 characters from a 31-character alphabet with the
    * ambiguous glyphs removed (no 0/O, no 1/I/L), uppercase throughout.
    * Input is normalized to canonical form — separators (hyphen,
    * underscore, space, tab) stripped and the rest uppercased — before
    * validation. */
    public static class OpenGrantCodes
    {
        /// <summary>
        /// Normalized codes must be exactly this long. Input such as "abcd-efgh" normalizes to
        /// "ABCDEFGH", which passes the length check.
        /// </summary>
        public const int Length = 8;
        
        // Uppercase, unambiguous alphanumerics only: 31 characters, 2-9 and
        // A-Z without O, I and L.
        public const string Alphabet = "ABCDEFGHJKMNPQRSTUVWXYZ23456789";
        
        /* Strips grouping separators (hyphen, underscore, space, tab) and
         * uppercases the remaining characters. Returns the normalized code
         * for validation; malformed input simply fails IsWellFormed on the
         * normalized result. */
        public static string Normalize(string code)
        {
            // Null and empty both give "", which IsWellFormed then rejects because its length is
            // not Length.
            if (string.IsNullOrEmpty(code))
                return "";

            var sb = new StringBuilder(code.Length);
            foreach (var c in code)
            {
                switch (c)
                {
                    case ' ':
                    case '-':
                    case '_':
                    case '\t':
                        break;
                    default:
                        // The invariant culture keeps uppercasing the same on every machine.
                        // Characters outside the alphabet are kept, so IsWellFormed rejects them
                        // later.
                        sb.Append(char.ToUpperInvariant(c));
                        break;
                }
            }
            return sb.ToString();
        }
        
        // True iff 'normalized' (already through Normalize) is exactly
        // Length characters drawn from the unambiguous alphabet.
        public static bool IsWellFormed(string normalized)
        {
            // Null or any length other than 8 fails before a single character is examined.
            if (normalized == null || normalized.Length != Length)
                return false;
            foreach (var c in normalized)
            {
                // Lowercase fails here too, so callers must run Normalize first.
                if (Alphabet.IndexOf(c) < 0)
                    return false;
            }
            return true;
        }
    }
}
