using System;
using System.Text.RegularExpressions;
namespace DORROVAN.Shared.Data
{
    /// <summary>
    /// Ko-fi page handle rules: accept a bare handle or a pasted ko-fi.com URL, store the bare handle.
    /// </summary>
    public static partial class KofiPage
    {
        /// <summary>Maximum accepted handle length.</summary>
        public const int MaxLength = 64;

        private const string PageRoot = "https://ko-fi.com/";

        /// <summary>
        /// Handle must start with a letter or digit; \z anchors to the true end so a trailing
        /// newline is rejected.
        /// </summary>
        [GeneratedRegex(@"^[A-Za-z0-9][A-Za-z0-9_.-]*\z")]
        private static partial Regex HandleChars();

        /// <summary>
        /// Extract a handle from free-form input: a bare handle (with or without a leading @)
        /// or a full ko-fi.com URL (any scheme/www). Null when the input is neither—including a
        /// URL on a different host.
        /// </summary>
        public static string Normalize(string input)
        {
            string s = (input ?? "").Trim();
            // Query and fragment are stripped first so "ko-fi.com/name?ref=x" reduces to the path
            // alone.
            int cut = s.IndexOfAny(new[] { '?', '#' });
            if (cut >= 0) s = s[..cut];
            // Trailing slashes go before prefix checks, so "ko-fi.com/name/" yields "name".
            s = s.TrimEnd('/');

            bool hadScheme = false;
            // Only one scheme is removed; hadScheme later forces the rest to be a ko-fi path.
            foreach (var scheme in new[] { "https://", "http://" })
            {
                if (s.StartsWith(scheme, StringComparison.OrdinalIgnoreCase))
                {
                    s = s[scheme.Length..];
                    hadScheme = true;
                    break;
                }
            }
            if (s.StartsWith("www.", StringComparison.OrdinalIgnoreCase)) s = s[4..];
            if (s.StartsWith("ko-fi.com/", StringComparison.OrdinalIgnoreCase))
                s = s["ko-fi.com/".Length..];
            else if (hadScheme || s.Contains('/'))
                return null; // slashed/schemed input must be a ko-fi page, not just any web URL

            // A leading @ is accepted on bare handles and after the ko-fi path.
            if (s.StartsWith('@')) s = s[1..];
            // Anything still containing a slash or other disallowed characters fails the regex and
            // returns null.
            return IsValid(s) ? s : null;
        }

        public static bool IsValid(string handle) =>
            !string.IsNullOrEmpty(handle) && handle.Length <= MaxLength && HandleChars().IsMatch(handle);

        /// <summary>
        /// Invalid handles produce null instead of a partial page URL.
        /// </summary>
        public static string PageUrl(string handle) => IsValid(handle) ? PageRoot + handle : null;
    }
}
