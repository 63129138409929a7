using System.Globalization;
using System.Text;

namespace DORROVAN.Shared.Data;

/// <summary>
/// Coherence over a keyword's resulting value set.
///
/// <para>
/// Pure over the resulting set, so it judges an add and a replace uniformly. These reject
/// nothing — <see cref="Critique"/> returns warning text for the caller.
/// </para>
/// </summary>
public static class KeywordValueCoherence
{
    /// <summary>Written values that are stand-ins rather than real card values.</summary>
    private static readonly HashSet<string> PlaceholderValues =
        new(StringComparer.Ordinal) { "unknown", "n/a", "tbd", "tba", "todo", "placeholder", "unspecified", "???", "etc", "etc.", "...", "…" };

    /// <summary>
    /// Carrier nouns ignored when comparing values for duplicates, so <c>"3 cards"</c> and
    /// <c>"3"</c> compare equal.
    /// </summary>
    private static readonly HashSet<string> CarrierNouns =
        new(StringComparer.Ordinal) { "card", "cards", "tile", "tiles", "token", "tokens", "piece", "pieces", "value", "values" };

    /// <summary>
    /// Caps how many offending values each check lists, keeping the warning short on large sets.
    /// </summary>
    private const int MaxListed = 8;

    /// <summary>Fewest integers for a hole to mean anything — <c>[3, 8, 10]</c> has a hole but is not a deck.</summary>
    private const int MinNumericSetSize = 4;

    /// <summary>
    /// A warning for an incoherent value set, or <c>null</c> when there is nothing
    /// to warn about. Never a rejection.
    /// </summary>
    public static string? Critique(string keywordName, ValueKind kind, IReadOnlyList<string>? values)
    {
        // A single value cannot duplicate or leave a hole, so sets under two are never checked.
        if (values == null || values.Count < 2) return null;

        // Symbol, image and color values are not checked.
        if (kind is ValueKind.Symbol or ValueKind.Image or ValueKind.Color or ValueKind.ColorSet) return null;

        var problems = new List<string>();

        var duplicates = FindNearDuplicates(values);
        if (duplicates != null) problems.Add(duplicates);

        var placeholders = FindPlaceholders(values);
        if (placeholders != null) problems.Add(placeholders);

        var notNumbers = kind == ValueKind.Number ? FindNonNumeric(values) : null;
        if (notNumbers != null) problems.Add(notNumbers);

        // Runs for any checked kind, not only Number, but FindNumericHoles gives up unless every
        // non-empty value is an integer.
        var holes = FindNumericHoles(values);
        if (holes != null) problems.Add(holes);

        if (problems.Count == 0) return null;

        var advice = new StringBuilder();
        advice.Append("WARNING: the resulting value set for '").Append(keywordName)
              .Append("' looks incoherent — ").Append(string.Join("; ", problems)).Append(". ");
        // The message is addressed to the caller authoring the values and names the tools it
        // should use next.
        advice.Append("A deck's values must come from the project's RULE BOOK, not from recall: read it ")
              .Append("(GetRuleBook; in-app: get_rule_book) and confirm the exact set before authoring. ")
              .Append("Fix individual values with ReplaceKeywordValue / DeleteKeywordValue, or re-author ")
              .Append("the whole set with forceOverride=true. ");
        advice.Append("The values WERE saved — this is a coherence check, not a rejection. ");
        // A set like 1…6 when the game has 1…10 has no holes, so no check here can catch it.
        advice.Append("Note it cannot see a range that is simply TRUNCATED (a contiguous set is always ")
              .Append("'coherent'), so verify the highest and lowest values against the Rule Book too.");
        return advice.ToString();
    }

    // ── the four checks ──────────────────────────────────────────────────

    /// <summary>
    /// Two written forms that normalize to the same value — <c>"1 D20"</c> and <c>"1  D20."</c>.
    /// </summary>
    private static string? FindNearDuplicates(IReadOnlyList<string> values)
    {
        var seen = new Dictionary<string, string>(StringComparer.Ordinal);
        var found = new List<string>();

        foreach (var value in values)
        {
            if (string.IsNullOrEmpty(value)) continue;
            var normalized = NormalizeForDuplicates(value);
            // A value made only of punctuation normalizes to empty and is not compared, so "..."
            // and "…" are not reported as duplicates.
            if (normalized.Length == 0) continue;

            if (seen.TryGetValue(normalized, out var first))
            {
                // Every duplicate after the first spelling is paired with that first one; "3", "3
                // cards", "3." gives two pairs.
                if (found.Count < MaxListed)
                    found.Add($"'{first}' and '{value}'");
            }
            else
            {
                seen[normalized] = value;
            }
        }

        if (found.Count == 0) return null;
        return found.Count == 1
            ? $"these two values are the same value written twice: {found[0]}"
            : $"these values duplicate each other: {string.Join(", ", found)}";
    }

    private static string? FindPlaceholders(IReadOnlyList<string> values)
    {
        var found = new List<string>();
        foreach (var value in values)
        {
            if (string.IsNullOrEmpty(value)) continue;
            // Trimmed and lower-cased before lookup, so "TBD " matches "tbd".
            if (PlaceholderValues.Contains(value.Trim().ToLowerInvariant()) && found.Count < MaxListed)
                found.Add($"'{value}'");
        }
        return found.Count == 0
            ? null
            : $"not card values at all: {string.Join(", ", found)} (a placeholder becomes a real card when the deck generates)";
    }

    /// <summary>Only when the keyword is declared <c>Number</c>.</summary>
    private static string? FindNonNumeric(IReadOnlyList<string> values)
    {
        var found = new List<string>();
        int considered = 0;
        foreach (var value in values)
        {
            if (string.IsNullOrEmpty(value)) continue;
            considered++;
            if (!TryParseNumber(value, out _) && found.Count < MaxListed)
                found.Add($"'{value}'");
        }
        // Only non-empty values are considered; a set of all empty strings gives no warning.
        return found.Count == 0 || considered == 0
            ? null
            : $"valueKind='Number' but these do not parse as numbers: {string.Join(", ", found)}";
    }

    /// <summary>
    /// A missing integer in a run of integers. Only when every non-empty value is an integer.
    /// </summary>
    private static string? FindNumericHoles(IReadOnlyList<string> values)
    {
        var present = new HashSet<int>();
        foreach (var value in values)
        {
            if (string.IsNullOrEmpty(value)) continue;
            // One non-integer value turns the whole check off, since a mixed set is not read as a
            // numeric range.
            if (!TryParseInteger(value, out var n)) return null;
            present.Add(n);
        }
        // Counts distinct integers, so repeated values do not help reach the minimum.
        if (present.Count < MinNumericSetSize) return null;

        int min = int.MaxValue, max = int.MinValue;
        foreach (var n in present) { if (n < min) min = n; if (n > max) max = n; }

        // Computed in long because max - min + 1 overflows int for a span like
        // int.MinValue…int.MaxValue.
        long span = (long)max - min + 1;
        long missing = span - present.Count;
        if (missing <= 0) return null;
        // A set that is more than a quarter holes is not read as one range.
        if (missing * 4 > span) return null;

        var listed = MissingIntegers(present, min, max);
        // Lists at most MaxListed missing numbers and marks the rest with an ellipsis.
        var shown = string.Join(", ", listed.GetRange(0, Math.Min(MaxListed, listed.Count)));
        if (listed.Count > MaxListed) shown += ", …";
        return $"the numeric range {min}…{max} has holes — missing {shown}";
    }

    /// <summary>
    /// The integers in <c>[min, max]</c> that <paramref name="present"/> does not contain.
    /// </summary>
    public static List<int> MissingIntegers(HashSet<int> present, int min, int max)
    {
        var missing = new List<int>();
        // Walks every integer in the range, so cost grows with max - min; callers here only reach
        // it once holes are at most a quarter of the span.
        for (int n = min; n <= max; n++)
            if (!present.Contains(n)) missing.Add(n);
        return missing;
    }

    // ── normalization ────────────────────────────────────────────────────

    /// <summary>
    /// Lower-case, drop the carrier noun, and keep only letters, digits and the sign of a
    /// leading negative. <c>"1 D20"</c> and <c>"1  D20."</c> both reach
    /// <c>"1d20"</c>; <c>"-1"</c> stays <c>"-1"</c>, distinct from <c>"1"</c>.
    /// </summary>
    internal static string NormalizeForDuplicates(string value)
    {
        var tokens = value.Trim().ToLowerInvariant()
                          .Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);

        var kept = new List<string>();
        foreach (var token in tokens)
        {
            var bare = token.Trim('.', ',', ':', ';', '(', ')', '[', ']');
            // The noun is tested with punctuation trimmed but the original token is kept, since
            // the letters-and-digits pass below drops the punctuation anyway.
            if (CarrierNouns.Contains(bare)) continue;
            kept.Add(token);
        }
        // An all-noun value has nothing else to key on; do not collapse it to empty.
        if (kept.Count == 0) kept.AddRange(tokens);

        var sb = new StringBuilder();
        foreach (var token in kept)
        {
            foreach (var ch in token)
            {
                if (char.IsLetterOrDigit(ch)) sb.Append(ch);
                else if ((ch == '-' || ch == '+') && sb.Length == 0) sb.Append(ch);
            }
        }
        return sb.ToString();
    }

    /// <summary>Invariant culture: values arrive as typed text.</summary>
    private static bool TryParseInteger(string value, out int result)
        => int.TryParse(value.Trim(), NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out result);

    /// <summary>
    /// No thousands separators or exponents are accepted, so "1,000" and "1e3" count as
    /// non-numeric.
    /// </summary>
    private static bool TryParseNumber(string value, out double result)
        => double.TryParse(value.Trim(),
               NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint,
               CultureInfo.InvariantCulture, out result);
}
