/*
 * Checks a display name against UsernameRules, translates the result into the class's own Problem
 * enum, and passes sanitizing straight through.
 */
namespace lanrovel.shared.ClientServer.Users
{
    /* Validates and sanitizes display names offered at a grant redemption.
     * The checks are delegated to the ordinary username rules (see
     * UsernameRules). */
    public static class GrantDisplayNames
    {
        public const int MinLength = 3;
        public const int MaxLength = 30;
        
        public enum Problem : int
        {
            None,
            Empty,
            Length,
            Characters,
            ConsecutiveSpaces
        }
        
        /// <summary>
        /// Null, empty or whitespace-only input returns Empty and sets normalized to "" without
        /// calling UsernameRules, so "   " yields Empty. Any other input gets normalized from
        /// UsernameRules.Check. None, Length and Characters map one to one, and any other result
        /// becomes ConsecutiveSpaces.
        /// </summary>
        public static Problem Validate(string raw, out string normalized)
        {
            if (string.IsNullOrWhiteSpace(raw))
            {
                normalized = "";
                return Problem.Empty;
            }
            switch (UsernameRules.Check(raw, out normalized))
            {
                case UsernameRules.Problem.None:
                    return Problem.None;
                case UsernameRules.Problem.Length:
                    return Problem.Length;
                case UsernameRules.Problem.Characters:
                    return Problem.Characters;
                default:
                    return Problem.ConsecutiveSpaces;
            }
        }
        
        public static string Sanitize(string raw)
        {
            return UsernameRules.Clean(raw);
        }
    }
}
