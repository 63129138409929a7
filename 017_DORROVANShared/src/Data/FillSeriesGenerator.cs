using System;
using System.Collections.Generic;
using System.Globalization;

namespace DORROVAN.Shared.Data;

/// <summary>
/// Pure helpers that extend a column of cell values strictly down the column.
/// </summary>
public static class FillSeriesGenerator
{
    /// <summary>
    /// Builds the per-column value stream from a source slice.
    ///  - No source rows → all targetCount entries are "".
    ///  - Number kind → polynomial, geometric or additive-recurrence extrapolation
    ///    (2+ rows always, 1 row only with ctrlHeld as +1 steps);
    ///    on failure (or kind != Number, or shiftHeld) → cycle-tile fallback.
    ///  - Otherwise cycle the source rows from row 0 of the source slice forward.
    /// </summary>
    public static List<string> GenerateColumnValues(IReadOnlyList<string> sourceRows, int targetCount, ValueKind kind, bool shiftHeld, bool ctrlHeld = false)
    {
        var output = new List<string>(targetCount);
        // A zero or negative count gives an empty list without reading the source.
        if (targetCount <= 0) return output;
        if (sourceRows == null || sourceRows.Count == 0)
        {
            for (int i = 0; i < targetCount; i++) output.Add(string.Empty);
            return output;
        }

        // Number extrapolation runs for 2+ source rows; a single source row only
        // extrapolates when ctrlHeld. Shift forces the literal cycle. Tried in order:
        //  1. Polynomial difference sequence constant at order k → degree k fit
        //     (covers arithmetic k=1, quadratic k=2, cubic k=3).
        //  2. Geometric sequence (constant consecutive ratio).
        //  3. Additive recurrence: f_n = f_{n-1} + f_{n-2}.
        // When no formula fits, the cycle-tile path below is used.
        bool inviteMath = sourceRows.Count >= 2 || (sourceRows.Count == 1 && ctrlHeld);
        // Shift always wins over ctrl and the Number kind, forcing the literal cycle.
        if (kind == ValueKind.Number && !shiftHeld && inviteMath)
        {
            var extrapolated = TryExtrapolateNumberSeries(sourceRows, targetCount);
            if (extrapolated != null) return extrapolated;
        }

        for (int cellIdx = 0; cellIdx < targetCount; cellIdx++)
        {
            // Cycling restarts at source row 0, e.g. rows A,B with 5 targets give A,B,A,B,A.
            int srcIdx = cellIdx % sourceRows.Count;
            // Null source cells become "" so the output never holds null.
            output.Add(sourceRows[srcIdx] ?? string.Empty);
        }
        return output;
    }

    /// <summary>
    /// Tries to extend <paramref name="sourceRows"/> by <paramref name="targetCount"/>
    /// cells strictly down the column. Returns null when no formula fits — caller
    /// should fall back to cycle-tile paste. 1-row sources are extended as
    /// N+1, N+2, ...
    /// </summary>
    public static List<string> TryExtrapolateNumberSeries(IReadOnlyList<string> sourceRows, int targetCount)
    {
        if (sourceRows == null || sourceRows.Count == 0 || targetCount <= 0) return null;
        var parsed = new List<decimal>(sourceRows.Count);
        foreach (var raw in sourceRows)
        {
            // One unparsable row makes the whole series fail, so mixed text and numbers fall back
            // to cycling.
            if (!TryParseDecimal(raw, out var v)) return null;
            parsed.Add(v);
        }

        // The widest source precision is kept, e.g. "1" and "2.50" make every output use two
        // decimals.
        var decimalPlaces = MaxDecimalPlaces(sourceRows);

        // 1-row source: step by one.
        if (parsed.Count == 1)
        {
            var serElse = new List<string>(targetCount);
            for (int i = 0; i < targetCount; i++)
                serElse.Add(FormatDecimal(parsed[0] + (i + 1), decimalPlaces));
            return serElse;
        }

        // 1) Polynomial: the difference sequence at some order is constant.
        if (TryDetectPolynomial(parsed, out var degree, out var lastDiffsConstant))
        {
            var serPoly = ExtendPolynomial(parsed, lastDiffsConstant, degree, targetCount);
            var output = new List<string>(targetCount);
            foreach (var v in serPoly) output.Add(FormatDecimal(v, decimalPlaces));
            return output;
        }

        // 2) Geometric: constant consecutive ratio. Each target cell is the previous cell × ratio.
        if (TryDetectGeometric(parsed, out var ratio))
        {
            var output = new List<string>(targetCount);
            var current = parsed[^1];
            try
            {
                for (int i = 0; i < targetCount; i++)
                {
                    current *= ratio;
                    output.Add(FormatDecimal(current, decimalPlaces));
                }
            }
            catch (OverflowException)
            {
                return null;
            }
            return output;
        }

        // 3) Additive recurrence: f_n = f_{n-1} + f_{n-2} for a 3+ entry window. Each
        //    target cell is the sum of the prior two values.
        if (parsed.Count >= 3 && IsAdditiveRecurrence(parsed))
        {
            var output = new List<string>(targetCount);
            var a = parsed[^2];
            var b = parsed[^1];
            for (int i = 0; i < targetCount; i++)
            {
                var c = a + b;
                output.Add(FormatDecimal(c, decimalPlaces));
                a = b;
                b = c;
            }
            return output;
        }

        // Null means no formula fitted, and the caller cycles the source instead.
        return null;
    }

    /// <summary>
    /// Walks the difference sequence at increasing orders. The first order whose
    /// difference sequence is approximately constant AND contains at least 2 entries
    /// is accepted; that sequence is returned in <paramref name="lastDiffsConstant"/>.
    /// </summary>
    public static bool TryDetectPolynomial(IReadOnlyList<decimal> values, out int degree, out IReadOnlyList<decimal> lastDiffsConstant)
    {
        degree = 0;
        lastDiffsConstant = Array.Empty<decimal>();
        if (values == null || values.Count < 2) return false;

        // With two values, e.g. 3,5, the slope is 2, so the series continues 7, 9.
        if (values.Count == 2)
        {
            // Two values always fit a line; continue the slope.
            degree = 1;
            lastDiffsConstant = new[] { values[1] - values[0] };
            return true;
        }

        // Orders are capped at values.Count - 2 so every tested difference
        // sequence has at least 2 entries.
        List<decimal> diffs = new(values);
        // For 4 values the orders tried are 1 and 2, the deepest leaving 2 differences.
        var maxOrder = values.Count - 2;
        for (int iter = 1; iter <= maxOrder; iter++)
        {
            List<decimal> next = new(diffs.Count - 1);
            for (int i = 0; i + 1 < diffs.Count; i++) next.Add(diffs[i + 1] - diffs[i]);
            // Equality is judged within Epsilon, not exactly.
            if (next.Count >= 2 && AllEqual(next))
            {
                degree = iter;
                lastDiffsConstant = next;
                return true;
            }
            diffs = next;
            if (diffs.Count < 2) break;
        }
        return false;
    }

    /// <summary>
    /// Builds the difference pyramid of <paramref name="values"/> down to
    /// <paramref name="degree"/> levels, appends the constant at the last level and
    /// sums upward to produce <paramref name="extraCount"/> further values.
    /// </summary>
    public static List<decimal> ExtendPolynomial(IReadOnlyList<decimal> values, IReadOnlyList<decimal> lastDiffsConstant, int degree, int extraCount)
    {
        var levels = new List<List<decimal>>(degree + 1);
        var level0 = new List<decimal>(values);
        levels.Add(level0);
        var prev = level0;
        // The pyramid is rebuilt from the values so each level ends on its latest entry before
        // extending.
        for (int i = 1; i <= degree; i++)
        {
            var next = new List<decimal>(prev.Count - 1);
            for (int j = 0; j + 1 < prev.Count; j++) next.Add(prev[j + 1] - prev[j]);
            levels.Add(next);
            prev = next;
        }

        // Only the last constant entry is used; all entries are equal within Epsilon.
        var constant = lastDiffsConstant.Count > 0 ? lastDiffsConstant[^1] : decimal.Zero;
        var series = new List<decimal>(extraCount);
        for (int k = 0; k < extraCount; k++)
        {
            levels[degree].Add(constant);
            for (int level = degree - 1; level >= 0; level--)
            {
                var thisLevel = levels[level];
                var bigger = levels[level + 1];
                // Each level grows by its last value plus the new last value of the level below,
                // e.g. for 1,4,9 (first differences 3,5, constant 2), the next value is 9 + (5 +
                // 2) = 16.
                var newVal = thisLevel[^1] + bigger[^1];
                thisLevel.Add(newVal);
            }
            series.Add(levels[0][^1]);
        }
        return series;
    }

    public static bool TryDetectGeometric(IReadOnlyList<decimal> values, out decimal ratio)
    {
        ratio = default;
        if (values == null || values.Count < 3) return false;
        for (int i = 0; i < values.Count; i++)
        {
            // Any zero would divide by zero in the ratio, so zeros rule out geometric.
            if (values[i] == decimal.Zero) return false;
        }
        var r = values[1] / values[0];
        for (int i = 1; i + 1 < values.Count; i++)
        {
            var nextRatio = values[i + 1] / values[i];
            var diff = Math.Abs(nextRatio - r);
            if (diff > Epsilon) return false;
        }
        ratio = r;
        return true;
    }

    public static bool IsAdditiveRecurrence(IReadOnlyList<decimal> values)
    {
        if (values == null || values.Count < 3) return false;
        for (int i = 2; i < values.Count; i++)
        {
            var expected = values[i - 1] + values[i - 2];
            if (Math.Abs(values[i] - expected) > Epsilon) return false;
        }
        return true;
    }

    public static int MaxDecimalPlaces(IReadOnlyList<string> raw)
    {
        int max = 0;
        for (int i = 0; i < raw.Count; i++)
        {
            int s = CountDecimalPlaces(raw[i]);
            if (s > max) max = s;
        }
        return max;
    }

    public static string FormatDecimal(decimal value, int decimalPlaces)
    {
        if (decimalPlaces <= 0)
        {
            if (value == decimal.Truncate(value))
                return value.ToString("0", CultureInfo.InvariantCulture);
            // Without source decimals, a fractional result shows at most nine decimals, e.g. 10/3
            // steps.
            return value.ToString("0.#########", CultureInfo.InvariantCulture);
        }
        var fmt = "0." + new string('0', decimalPlaces);
        return value.ToString(fmt, CultureInfo.InvariantCulture);
    }

    private static bool TryParseDecimal(string raw, out decimal value)
    {
        value = default;
        if (string.IsNullOrWhiteSpace(raw)) return false;
        // Invariant culture, so "1,000.5" parses but "1,5" does not read as one and a half.
        return decimal.TryParse(raw.Trim(),
            NumberStyles.Number, CultureInfo.InvariantCulture, out value);
    }

    private static int CountDecimalPlaces(string raw)
    {
        if (string.IsNullOrWhiteSpace(raw)) return 0;
        var trimmed = raw.Trim();
        int dot = trimmed.IndexOf('.');
        if (dot < 0) return 0;
        // Counts every character after the dot, e.g. "2.50" gives 2.
        return trimmed.Length - dot - 1;
    }

    private static bool AllEqual(IReadOnlyList<decimal> values)
    {
        // An empty list counts as all equal.
        if (values == null || values.Count == 0) return true;
        var first = values[0];
        for (int i = 1; i < values.Count; i++)
        {
            var diff = Math.Abs(values[i] - first);
            if (diff > Epsilon) return false;
        }
        return true;
    }

    /// <summary>
    /// The tolerance applies to every match test, so values within 1e-9 count as equal.
    /// </summary>
    private const decimal Epsilon = 1e-9m;
}
