using System.Collections.Generic;
using System.Linq;

namespace DORROVAN.Shared.Data
{
    /// <summary>
    /// Resolves a raw comma-separated user input string to KeywordValue IDs.
    /// Matches each value by raw string first, then by value ID; number keywords add missing values.
    /// </summary>
    public static class KeywordRawInputResolver
    {
        /// <summary>
        /// Resolve a raw input string to an ordered list of KeywordValue IDs.
        /// Uses RangeSyntaxParser to handle tokens, brackets/parentheses/braces, and colon inline ranges.
        /// </summary>
        /// <param name="rawInput">The raw user input (e.g. "a:2, c-g, (Red;Blue)")</param>
        /// <param name="keyword">The keyword to resolve against</param>
        /// <param name="warnings">Output warnings for unmatched values</param>
        /// <returns>Ordered list of resolved KeywordValue IDs, or empty if input is empty</returns>
        public static List<string> ResolveRawInput(string rawInput, KeywordEntry keyword, out List<string> warnings)
        {
            warnings = [];

            // A null keyword or empty input gives an empty list with no warnings.
            if (string.IsNullOrEmpty(rawInput) || keyword == null)
                return [];

            var parseResult = RangeSyntaxParser.Parse(rawInput);

            // Parser errors are added as warnings, and the values that did parse are still
            // resolved.
            if (parseResult.HasErrors)
                warnings.AddRange(parseResult.Errors);

            var expandedValues = parseResult.Values;
            // Only number keywords add unknown values. Other kinds warn and skip the token, so the
            // result can have fewer entries than the input.
            var autoMintValues = keyword.Type == ValueKind.Number;
            var stagedResolvedValueIds = new List<string>(expandedValues.Count);

            for (var i = 0; i < expandedValues.Count; i++)
            {
                var parsed = expandedValues[i];
                // Each token is matched by its raw string first and only then by ID, so a raw
                // string that equals another value's ID resolves to the raw match.
                var match = keyword.FindByRaw(parsed);
                if (match != null)
                {
                    stagedResolvedValueIds.Add(match.Id);
                    continue;
                }

                match = keyword.GetValue(parsed);
                if (match != null)
                {
                    stagedResolvedValueIds.Add(match.Id);
                    continue;
                }

                if (autoMintValues && KeywordPasteRules.IsNumberLiteral(parsed))
                {
                    // This changes the keyword itself; each unmatched number is added once, and
                    // later tokens with the same text then match it by raw string.
                    match = keyword.AddValue(parsed);
                    stagedResolvedValueIds.Add(match.Id);
                    continue;
                }

                warnings.Add($"Unmatched value '{parsed}' in keyword '{keyword.Name}'");
            }

            return stagedResolvedValueIds;
        }
    }
}
