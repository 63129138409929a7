/*
 * Describes a formula failure or warning as a code plus display text, with factory methods that
 * fill in a fixed short label and message for each common case. ToTooltip combines the short
 * label, message and tip for display, and ToString gives a one-line form prefixed with the code.
 */
using System;
using System.Text;

namespace DORROVAN.Shared.Data.Expressions
{
    /// <summary>
    /// Structured error from expression evaluation.
    /// Carries code, human message,
    /// suggested fixes, and Apple-style tooltip text.
    /// </summary>
    [Serializable]
    public class ExpressionError
    {
        // ── Error codes ──
        public const string ERR_DIV_ZERO = "ERR_DIV_ZERO";
        public const string ERR_TYPE_MISMATCH = "ERR_TYPE_MISMATCH";
        public const string ERR_UNKNOWN_REF = "ERR_UNKNOWN_REF";
        public const string ERR_MISSING_REF = "ERR_MISSING_REF";
        public const string ERR_CIRCULAR = "ERR_CIRCULAR";
        public const string ERR_FORWARD_REF = "ERR_FORWARD_REF";
        public const string ERR_PARSE = "ERR_PARSE";
        public const string ERR_EMPTY_POOL = "ERR_EMPTY_POOL";
        public const string ERR_STALE_REF = "ERR_STALE_REF";
        public const string ERR_OVERFLOW = "ERR_OVERFLOW";
        /// <summary>
        /// Unlike the ERR_ codes, this one is a warning; TrailingIndex builds it to report how a
        /// shorthand was read.
        /// </summary>
        public const string WARN_TRAILING_INDEX = "WARN_TRAILING_INDEX";

        /// <summary>
        /// Every field is public and mutable, so a caller may still change an error after a factory
        /// has built it.
        /// </summary>
        public string Code;
        public string ShortLabel;     // Apple-style: "Div/0", "Unknown", "Type"
        public string Message;        // Human message for tooltip
        public string Detail;         // Technical detail
        public string Tip;            // Apple-style "did you mean" tip line
        public string NearText;       // Source text near error position (for tooltip)
        public string[] SuggestedFixes;

        /// <summary>
        /// Only code, short label and message are positional; the rest default to null, and
        /// ToTooltip skips an empty message or tip.
        /// </summary>
        public ExpressionError(
            string code, string shortLabel, string message,
            string detail = null, string tip = null,
            string nearText = null, string[] suggestedFixes = null)
        {
            Code = code;
            ShortLabel = shortLabel;
            Message = message;
            Detail = detail;
            Tip = tip;
            NearText = nearText;
            SuggestedFixes = suggestedFixes;
        }

        /// <summary>Apple-style tooltip text for error display.</summary>
        public string ToTooltip()
        {
            // Example: DivisionByZero() gives "Div/0: Division by zero", then a newline, then
            // "Check divisor is not zero"; with no message, only the short label remains.
            var sb = new StringBuilder();
            sb.Append(ShortLabel);
            if (!string.IsNullOrEmpty(Message))
            {
                sb.Append(": ");
                sb.Append(Message);
            }
            if (!string.IsNullOrEmpty(Tip))
            {
                sb.Append("\n");
                sb.Append(Tip);
            }
            return sb.ToString();
        }

        public override string ToString()
        {
            // Example: DivisionByZero().ToString() is "[ERR_DIV_ZERO] Div/0: Division by zero".
            return $"[{Code}] {ShortLabel}: {Message}";
        }

        // ── Factory methods for common errors ──

        public static ExpressionError DivisionByZero(string nearText = null)
        {
            return new ExpressionError(ERR_DIV_ZERO, "Div/0", "Division by zero",
                null, "Check divisor is not zero", nearText);
        }

        public static ExpressionError TypeMismatch(string expected, string actual, string nearText = null)
        {
            return new ExpressionError(ERR_TYPE_MISMATCH, "Type",
                $"Expected {expected}, got {actual}", null, null, nearText);
        }

        public static ExpressionError UnknownRef(string name, string[] suggestions = null)
        {
            // A null or empty suggestion array yields no tip. For example, {"Size", "Color"} gives
            // "Did you mean: Size, Color?", and the array is also kept as SuggestedFixes.
            var tip = suggestions?.Length > 0
                ? $"Did you mean: {string.Join(", ", suggestions)}?"
                : null;
            return new ExpressionError(ERR_UNKNOWN_REF, "Unknown",
                $"Keyword '{name}' not found", null, tip, null, suggestions);
        }

        public static ExpressionError MissingRef(string name)
        {
            // ExpressionContext.ResolveKeywordRef returns this when its row, config or manifest is
            // null.
            return new ExpressionError(ERR_MISSING_REF, "Missing",
                $"Keyword '{name}' has no value in this row");
        }

        public static ExpressionError ForwardRef(string name)
        {
            return new ExpressionError(ERR_FORWARD_REF, "Forward",
                $"Cannot reference '{name}' — it hasn't been computed yet",
                null, "Reorder output columns so this column comes after the one it references");
        }

        public static ExpressionError ParseError(string message, string nearText = null)
        {
            // Carries the parser's own message text; ExpressionCache also builds this error for an
            // empty formula.
            return new ExpressionError(ERR_PARSE, "Syntax", message, null, null, nearText);
        }

        public static ExpressionError EmptyPool(string keywordName)
        {
            // ExpressionContext.IndexKeywordPool returns this when the named keyword has no values
            // to index into.
            return new ExpressionError(ERR_EMPTY_POOL, "Empty",
                $"Keyword '{keywordName}' has no values in its pool");
        }

        public static ExpressionError StaleRef(string name)
        {
            // Returned when a stored value id can no longer be found in its keyword's pool.
            return new ExpressionError(ERR_STALE_REF, "Stale",
                $"Value reference for '{name}' no longer exists");
        }

        public static ExpressionError Overflow()
        {
            return new ExpressionError(ERR_OVERFLOW, "Overflow", "Numeric overflow");
        }

        public static ExpressionError TrailingIndex(string original, string keyword, int index)
        {
            // Example: TrailingIndex("Size2", "Size", 2) gives the message "'Size2' interpreted as
            // INDEX(Size, 2)".
            return new ExpressionError(WARN_TRAILING_INDEX, "Shorthand",
                $"'{original}' interpreted as INDEX({keyword}, {index})",
                null, $"Prefer '{keyword}({index})' or 'INDEX({keyword}, {index})' for clarity");
        }
    }
}
