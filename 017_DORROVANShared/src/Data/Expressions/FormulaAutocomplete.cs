using System;
using System.Collections.Generic;


namespace DORROVAN.Shared.Data.Expressions
{
    /// <summary>
    /// Pure stateless autocomplete engine for formula expressions.
    /// Given text + cursor position + keyword manifest, returns suggestions.
    /// No UI dependency, fully testable.
    /// </summary>
    public class FormulaAutocomplete
    {
        /// <summary>
        /// Result of an autocomplete query.
        /// </summary>
        public struct Suggestion
        {
            public string Label;    // what to show in the list
            public string InsertText; // what to insert (for substitution)
            public string Detail;     // description/signature
            public SuggestionKind Kind;

            /// <summary>
            /// 16.20: the value kind (Color/Image/Symbol/Text) for a Keyword
            /// suggestion — drives the hover popup's decoration so expanding a
            /// Color keyword shows its swatches instead of rendering blank.
            /// Null for non-keyword suggestions.
            /// </summary>
            public ValueKind? KeywordValueKind;

            /// <summary>
            /// Snapshot of the keyword's CatalogValues as KeywordValue objects
            /// (up to MaxValuePreviews entries) — populated only for Keyword
            /// suggestions so the popup can render swatches/labels without
            /// re-resolving the manifest after popup shows. Null for non-keyword
            /// suggestions or keywords without CatalogValues.
            /// </summary>
            public List<ValuePreview> Values;
        }

        /// <summary>
        /// One rendered entry in a keyword's hover preview; either ColorHex or IsNoValue is set for
        /// Color kinds, and neither for others.
        /// </summary>
        public struct ValuePreview
        {
            public string Raw;                       // literal value (component, #HEX, character, …)
            public string Label;                     // display label (falls back to Raw)
            public string ColorHex;                  // decoded "#RRGGBB"; null for non-Color values
            public bool IsNoValue;                   // "-- No Value --" / "-- No Selection --"
        }

        /// <summary>
        /// Caps the number of previews per keyword so that large pools keep the popup short.
        /// </summary>
        private const int MaxValuePreviews = 8;

        public enum SuggestionKind
        {
            Keyword,
            Function,
            Accessor,
        }

        // ── Built-in functions available for autocomplete ──────────────────────
        private static readonly (string name, string keywordSignature, string detail)[] s_Functions = new[]
        {
            ("IF",      "IF(condition, true_val, false_val)", "Conditional"),
            ("SWITCH",  "SWITCH(expr, case1, val1, ..., default?)", "Multi-way match"),
            ("LET",     "LET(name, value, ..., result)", "Named sub-expressions"),
            ("MOD",     "MOD(number, divisor)", "Modulo"),
            ("ABS",     "ABS(number)", "Absolute value"),
            ("MIN",     "MIN(a, b, ...)", "Minimum"),
            ("MAX",     "MAX(a, b, ...)", "Maximum"),
            ("FLOOR",   "FLOOR(number)", "Round down"),
            ("CEILING", "CEILING(number)", "Round up"),
            ("ROUND",   "ROUND(number, digits?)", "Round"),
            ("CONCAT",  "CONCAT(a, b, ...)", "String concatenation"),
            ("LEFT",    "LEFT(text, count)", "Left substring"),
            ("RIGHT",   "RIGHT(text, count)", "Right substring"),
            ("LEN",     "LEN(text)", "String length"),
            ("UPPER",   "UPPER(text)", "Uppercase"),
            ("LOWER",   "LOWER(text)", "Lowercase"),
            ("ISNULL",  "ISNULL(expr)", "True if null"),
            ("INDEX",   "INDEX(Keyword, position)", "1-based pool lookup"),
            ("MATCH",   "MATCH(value, Keyword)", "Find position in pool"),
            ("POOL_SIZE", "POOL_SIZE(Keyword)", "Pool value count"),
            ("SEL_SIZE","SEL_SIZE(Keyword)", "Selection count"),
            ("ROW_NUM","ROW_NUM()", "Current row index (0-based)"),
            ("CARD_COUNT","CARD_COUNT()", "Total row count"),
        };

        // ── Value access accessors ───────────────────────────────────────────
        private static readonly string[] s_Accessors = new[]
        {
            "raw", "label", "index"
        };

        /// <summary>
        /// Compute suggestions at the given cursor position.
        /// </summary>
        public static List<Suggestion> GetSuggestions(
            string formula, int cursorPosition, KeywordManifest manifest)
        {
            var suggestions = new List<Suggestion>();
            if (string.IsNullOrEmpty(formula) || manifest == null)
                return suggestions;

            // Only text before the cursor is considered; a cursor past the end is clamped to the
            // formula length.
            var text = formula.Substring(0, Math.Min(cursorPosition, formula.Length));

            // After '.', suggest accessors only
            if (text.EndsWith("."))
            {
                foreach (var acc in s_Accessors)
                {
                    suggestions.Add(new Suggestion
                    {
                        Label = acc,
                        InsertText = acc,
                        Detail = acc switch
                        {
                            "raw" => "Raw value (default)",
                            "label" => "Display label",
                            "index" => "1-based position in selection",
                            _ => ""
                        },
                        Kind = SuggestionKind.Accessor
                    });
                }
                return suggestions;
            }

            // Inside a string — suggest nothing (raw string, no editing help needed)
            if (IsInsideString(text))
                return suggestions;

            // Determine what partial identifier we're typing
            var partial = GetPartialIdentifier(text);

            // Keyword suggestions — filtered by partial. 16.20: every suggestion now
            // carries its Type and (resolved) CatalogValues so the hover popup can
            // decorate Color/Symbol/Image keywords the same as value-pool pickers.
            if (manifest.Keywords != null)
            {
                // With an empty partial, for example right after an operator, every keyword and
                // every function is returned.
                foreach (var kw in manifest.Keywords)
                {
                    if (kw == null || string.IsNullOrEmpty(kw.Name)) continue;
                    if (!string.IsNullOrEmpty(partial) &&
                        !kw.Name.StartsWith(partial, StringComparison.OrdinalIgnoreCase))
                        continue;

                    var sig = $"{kw.Type}, {kw.Values?.Count ?? 0} values";
                    suggestions.Add(new Suggestion
                    {
                        Label = kw.Name,
                        InsertText = ExpressionSerializer.QuoteIfNeeded(kw.Name),
                        Detail = sig,
                        Kind = SuggestionKind.Keyword,
                        KeywordValueKind = kw.Type,
                        Values = BuildValuePreviews(kw),
                    });
                }
            }

            // Function suggestions — filtered by partial
            foreach (var fn in s_Functions)
            {
                if (!string.IsNullOrEmpty(partial) &&
                    !fn.name.StartsWith(partial, StringComparison.OrdinalIgnoreCase))
                    continue;

                suggestions.Add(new Suggestion
                {
                    Label = fn.name,
                    InsertText = fn.name + "(",
                    Detail = fn.keywordSignature + " - " + fn.detail,
                    Kind = SuggestionKind.Function
                });
            }

            return suggestions;
        }

        // 16.20: snapshot the keyword's CatalogValues into previews the popup
        // can render directly. Capped at MaxValuePreviews so 30-color keywords
        // don't drag the suggestion list to fifty entries.
        private static List<ValuePreview> BuildValuePreviews(KeywordEntry kw)
        {
            // Returns null instead of an empty list when there are no values, matching the
            // Suggestion.Values contract.
            if (kw?.Values == null || kw.Values.Count == 0) return null;
            var list = new List<ValuePreview>(Math.Min(kw.Values.Count, MaxValuePreviews));
            var isColor = kw.Type == ValueKind.Color || kw.Type == ValueKind.ColorSet;
            // Null values are skipped but still count toward the cap, so fewer than
            // MaxValuePreviews previews can be returned.
            for (var i = 0; i < kw.Values.Count && i < MaxValuePreviews; i++)
            {
                var v = kw.Values[i];
                if (v == null) continue;
                var raw = v.Raw ?? "";
                var preview = new ValuePreview
                {
                    Raw = raw,
                    Label = string.IsNullOrEmpty(v.Label) ? raw : v.Label,
                };
                if (isColor)
                {
                    // 16.23: "-- No Value --" is an explicit blank sentinel, not a
                    // parseable color — flag it so consumers hide the literal swatch.
                    if (ColorParseHelper.IsNoColorValue(raw))
                        preview.IsNoValue = true;
                    else
                        preview.ColorHex = ColorParseHelper.TryParseColorHex(raw);
                }
                else if ((kw.Type == ValueKind.Image || kw.Type == ValueKind.Symbol)
                         && string.IsNullOrEmpty(raw))
                {
                    // 16.23: explicit blank Image/Symbol sentinel — flag it so consumers
                    // hide the literal ▣ glyph.
                    preview.IsNoValue = true;
                }
                list.Add(preview);
            }
            return list;
        }

        // ── Signature hint for the function/operator currently being typed ──

        /// <summary>
        /// Given the formula and cursor position, find the function call the cursor
        /// is inside of and return its signature. Returns null if not inside a function.
        /// </summary>
        public static string GetFunctionSignatureHint(string formula, int cursorPosition)
        {
            // Returns the first signature on a match; the scan ignores quotes, so parentheses
            // inside string literals still affect depth.
            if (string.IsNullOrEmpty(formula)) return null;
            var text = formula.Substring(0, Math.Min(cursorPosition, formula.Length));

            // Walk backwards to find unmatched '('
            int depth = 0;
            for (int i = text.Length - 1; i >= 0; i--)
            {
                char c = text[i];
                if (c == ')') { depth++; continue; }
                if (c == '(')
                {
                    if (depth > 0) { depth--; continue; }
                    // Unmatched '(' — look for function name immediately before
                    int nameEnd = i;
                    int nameStart = nameEnd - 1;
                    // Only letters, digits and underscore form the name; a space between the name
                    // and '(' means no hint is shown.
                    while (nameStart >= 0 && (char.IsLetterOrDigit(text[nameStart]) || text[nameStart] == '_'))
                        nameStart--;
                    nameStart++;
                    if (nameStart < nameEnd)
                    {
                        var name = text.Substring(nameStart, nameEnd - nameStart);
                        foreach (var fn in s_Functions)
                        {
                            if (string.Equals(fn.name, name, StringComparison.OrdinalIgnoreCase))
                                return fn.keywordSignature;
                        }
                    }
                    // Stops at the first unmatched '(' even if it is not a known function, such as
                    // a grouping paren, rather than searching further outward.
                    return null;
                }
            }
            return null;
        }

        /// <summary>
        /// 16.19: true when an operand is expected at the cursor position —
        /// after an operator (+ - * / = < > &), after a comma, or after an
        /// opening paren.
        /// </summary>
        public static bool ExpectsValue(string formula, int cursorPosition)
        {
            // An empty formula, or a cursor with only whitespace before it, expects an operand.
            if (string.IsNullOrEmpty(formula)) return true;
            var text = formula.Substring(0, Math.Min(cursorPosition, formula.Length));
            if (IsInsideString(text)) return false;
            int i = text.Length - 1;
            while (i >= 0 && char.IsWhiteSpace(text[i])) i--;
            if (i < 0) return true;
            switch (text[i])
            {
                case '+': case '-': case '*': case '/':
                case '=': case '<': case '>': case '&':
                case '(': case ',':
                    return true;
            }
            return false;
        }

        // ── Private helpers ────────────────────────────────────────────────────

        /// <summary>
        /// Check if the cursor is inside an unclosed string literal.
        /// </summary>
        private static bool IsInsideString(string text)
        {
            int quoteCount = 0;
            for (int i = 0; i < text.Length; i++)
            {
                // A quote preceded by a backslash is treated as escaped, matching the tokenizer; a
                // double backslash before a quote is miscounted here.
                if (text[i] == '"' && (i == 0 || text[i - 1] != '\\'))
                    quoteCount++;
            }
            return quoteCount % 2 != 0;
        }

        /// <summary>
        /// Extract the partial identifier being typed at the end of the text.
        /// </summary>
        private static string GetPartialIdentifier(string text)
        {
            int end = text.Length;
            int start = end - 1;
            // Stops at the first non-identifier character, so text inside a backtick name yields
            // only the trailing word fragment.
            while (start >= 0 && (char.IsLetterOrDigit(text[start]) || text[start] == '_'))
                start--;
            start++;
            if (start >= end) return "";
            return text.Substring(start, end - start);
        }
    }
}
