using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace DORROVAN.Shared.Data.Expressions
{
    /// <summary>
    /// Caches parsed ASTs keyed by exact formula string.
    /// Keyword refs are by name, so the AST is deck-scoped identity-free.
    /// Invalidate when keyword added/removed, renamed, or formula edited.
    /// </summary>
    public class ExpressionCache
    {
        /// <summary>
        /// Keys use ordinal comparison, so two formulas that differ only in case or spacing are
        /// parsed and cached separately.
        /// </summary>
        private readonly Dictionary<string, ParseResult> m_Cache = new Dictionary<string, ParseResult>(StringComparer.Ordinal);

        /// <summary>Parse and cache, or return cached result.</summary>
        public ParseResult GetOrParse(string formula, HashSet<string> knownKeywords = null)
        {
            // An empty formula is never cached, and a new failure result is returned on each call.
            if (string.IsNullOrEmpty(formula))
                return ParseResult.Fail(ExpressionError.ParseError("Empty formula"));

            if (m_Cache.TryGetValue(formula, out var cached))
                return cached;

            // Failed parses are cached as well, so a bad formula is not reparsed until the cache
            // is invalidated.
            var result = ExpressionParser.TryParse(formula, knownKeywords);
            m_Cache[formula] = result;
            return result;
        }

        /// <summary>Invalidate a specific formula's cache entry.</summary>
        public void Invalidate(string formula)
        {
            if (formula != null)
                m_Cache.Remove(formula);
        }

        /// <summary>Invalidate all cached entries.</summary>
        public void InvalidateAll()
        {
            m_Cache.Clear();
        }

        /// <summary>Number of cached entries.</summary>
        public int Count => m_Cache.Count;
    }
}
