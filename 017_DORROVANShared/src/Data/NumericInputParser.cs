namespace DORROVAN.Shared.Data;

/// <summary>
/// Tolerant numeric-text parsing. A value may have been typed in the local
/// (comma) convention, so every comma is treated as the invariant decimal
/// separator before parsing with <c>NumberStyles.Float</c> and the invariant
/// culture.
///
/// Kept free of any UI/engine dependency so the pure parsing logic is directly
/// unit-testable.
/// </summary>
public static class NumericInputParser
{
    public static bool TryParseFloat(string raw, out float value)
    {
        value = 0f;
        // Null, empty or whitespace input returns false with value 0 without reaching the parser.
        if (string.IsNullOrWhiteSpace(raw)) return false;
        return float.TryParse(Normalize(raw), System.Globalization.NumberStyles.Float,
            System.Globalization.CultureInfo.InvariantCulture, out value);
    }

    public static bool TryParseDouble(string raw, out double value)
    {
        value = 0d;
        if (string.IsNullOrWhiteSpace(raw)) return false;
        return double.TryParse(Normalize(raw), System.Globalization.NumberStyles.Float,
            System.Globalization.CultureInfo.InvariantCulture, out value);
    }

    /// <summary>
    /// Every comma becomes a dot, so "1,5" parses as 1.5, but a grouped value like "1,234.5"
    /// becomes "1.234.5" and fails.
    /// </summary>
    private static string Normalize(string raw) => raw.Replace(',', '.');
}
