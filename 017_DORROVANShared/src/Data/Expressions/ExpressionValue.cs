using System;
using System.Globalization;


namespace DORROVAN.Shared.Data.Expressions
{
    /// <summary>
    /// Tagged union for expression evaluation results. Zero heap allocations
    /// for the common cases (Number, Boolean, String, Null).
    /// </summary>
    public struct ExpressionValue
    {
        /// <summary>Discriminant. Defaults to Null so a zero-initialized struct is safe.</summary>
        public ExpressionValueKind Kind;

        /// <summary>Numeric storage when Kind == Number.</summary>
        public double NumberValue;

        /// <summary>String storage when Kind == String. CLR reference type — null when not string.</summary>
        public string StringValue;

        /// <summary>Boolean storage when Kind == Boolean.</summary>
        public bool BoolValue;

        /// <summary>
        /// KeywordValue storage when Kind == KeywordValue — lets a value-yielding
        /// fn (MATCH, INDEX) preserve the matched value's Color/Image/Symbol flags
        /// through to ExpressionDispatcher's tagging tier (16.29).
        /// </summary>
        public KeywordValue KVValue;

        /// <summary>
        /// Optional error info — only populated when the expression evaluator
        /// encountered a name it can't resolve. Kind == Error in that case.
        /// </summary>
        public ExpressionError ErrorInfo;

        public bool IsNull => Kind == ExpressionValueKind.Null;
        public bool IsError => Kind == ExpressionValueKind.Error;

        // ── Factories ──

        /// <summary>
        /// Factory method that auto-detects the correct expression type from a raw string.
        /// Bare words that look like numbers evaluate as Number, not BooleanText.
        /// </summary>
        public static ExpressionValue Auto(string raw)
        {
            // Null input maps to Null, while an empty string stays an empty String, because it is
            // not a number.
            if (raw == null) return Null();
            // Treat bare words that are numbers as Number, not BooleanText
            if (double.TryParse(raw, NumberStyles.Float, CultureInfo.InvariantCulture, out var num))
                return FromNumber(num);
            return FromString(raw);
        }

        public static ExpressionValue FromNumber(double n)
            => new() { Kind = ExpressionValueKind.Number, NumberValue = n };

        /// <summary>
        /// A null string is stored as "", so a String value never carries null.
        /// </summary>
        public static ExpressionValue FromString(string s)
            => new() { Kind = ExpressionValueKind.String, StringValue = s ?? "" };

        public static ExpressionValue FromBool(bool b)
            => new() { Kind = ExpressionValueKind.Boolean, BoolValue = b };

        /// <summary>Wrap a KeywordValue so its Color/Image/Symbol flags survive the eval.</summary>
        public static ExpressionValue FromKeywordValue(KeywordValue kv)
            => new() { Kind = ExpressionValueKind.KeywordValue, KVValue = kv };

        public static ExpressionValue Null()
            => new() { Kind = ExpressionValueKind.Null };

        public static ExpressionValue Error(ExpressionError error)
            => new() { Kind = ExpressionValueKind.Error, ErrorInfo = error };

        // ── Conversions ──

        public double AsNumber() => Kind switch
        {
            ExpressionValueKind.Number => NumberValue,
            ExpressionValueKind.Boolean => BoolValue ? 1 : 0,
            ExpressionValueKind.String =>
                double.TryParse(StringValue, NumberStyles.Float,
                    CultureInfo.InvariantCulture, out var n) ? n : 0,
            // Symbol values are stored as KeywordValue(Symbol), so numeric
            // comparison (`[Type] = 4000`) needs to parse Raw the same way a
            // String does. Without this, CountValue stays at 0 and synergy/
            // minion_type-style filters silently match nothing.
            ExpressionValueKind.KeywordValue =>
                KVValue != null &&
                    double.TryParse(KVValue.Raw, NumberStyles.Float,
                        CultureInfo.InvariantCulture, out var kvn) ? kvn : 0,
            _ => 0
        };

        /// <summary>
        /// Error values render as their short label, which lets an evaluation failure display in a
        /// cell instead of throwing.
        /// </summary>
        public string AsString() => Kind switch
        {
            ExpressionValueKind.Number => NumberValue.ToString(CultureInfo.InvariantCulture),
            ExpressionValueKind.Boolean => BoolValue ? "TRUE" : "FALSE",
            ExpressionValueKind.String => StringValue ?? "",
            ExpressionValueKind.KeywordValue => KVValue?.Raw ?? "",
            ExpressionValueKind.Null => "",
            ExpressionValueKind.Error => ErrorInfo?.ShortLabel ?? "Error",
            _ => ""
        };

        /// <summary>
        /// KeywordValue and Error are always false here, even when their Raw text is non-empty;
        /// only Boolean, Number and String can be true.
        /// </summary>
        public bool AsBool() => Kind switch
        {
            ExpressionValueKind.Boolean => BoolValue,
            ExpressionValueKind.Number => NumberValue != 0,
            ExpressionValueKind.String => !string.IsNullOrEmpty(StringValue),
            ExpressionValueKind.Null => false,
            _ => false
        };

        /// <summary>
        /// Debug form that shows the kind; it differs from AsString, so it is not meant for display
        /// to users.
        /// </summary>
        public override string ToString() => Kind switch
        {
            ExpressionValueKind.Number => $"Number({NumberValue})",
            ExpressionValueKind.String => $"String(\"{StringValue}\")",
            ExpressionValueKind.Boolean => $"Bool({BoolValue})",
            ExpressionValueKind.KeywordValue => $"KV({KVValue?.Raw})",
            ExpressionValueKind.Null => "Null",
            ExpressionValueKind.Error => $"Error({ErrorInfo?.Code})",
            _ => "Unknown"
        };
    }
}
