using System.Collections.Generic;
using System.Globalization;
using System.Text.RegularExpressions;

namespace DORROVAN.Shared.Data;

/// <summary>
/// Write-time cross-check of an authored integer value set against the project's Rule-Book.
///
/// Issue #2576: a 51-entry resource set for a Black Jack build was written as 4..54 while
/// the Rule-Book said 2..52. This class reads the project's authoritative range out of
/// extracted rule-book text and compares it with the set being authored.
///
/// It is deliberately verdict-free. It never decides the set is wrong — the author may have
/// chosen to diverge from the Rule-Book, or the stated range may belong to a different
/// keyword. It only says what the Rule-Book states, so the disagreement goes on the record.
/// </summary>
public static class KeywordValueRuleBookCheck
{
    /// <summary>
    /// A value set this small is not evidence of a deck inventory — it is a handful of enum
    /// variants or mode flags. Pinning those against the Rule-Book would manufacture warnings
    /// out of everything with overlapping vocabulary, and present nothing in return.
    /// </summary>
    private const int MinAuthoredSetSize = 4;

    /// <summary>
    /// Widest span accepted as a stated value range. Above it a span is treated as a clause
    /// crossing, not a range.
    /// </summary>
    private const int MaxPlausibleSpan = 200;

    /// <summary>Cap on the number of individual values listed in the advice text.</summary>
    private const int MaxListed = 8;

    /// <summary>
    /// The words that qualify a range as a statement about a card's VALUE. A bare "2 to 52"
    /// elsewhere in a document — players, rounds, years, decks — is not one and must not be
    /// matched, or an unrelated sentence would become the authority.
    /// </summary>
    private const string ValueAnchor =
        "(?:face\\ values?|card\\ values?|values?|numbers?|ranks?|pips?)";

    /// <summary>
    /// Compares an authored keyword value set with the project's documents.
    /// </summary>
    /// <param name="keywordName">The keyword being authored, for the advice text.</param>
    /// <param name="values">The authored value set, as text (matching the keyword payload).</param>
    /// <param name="rulebookText">Extracted plain text of the project's rule-book documents.</param>
    /// <returns>The finding, or null when there is nothing to say.</returns>
    public static Finding? Check(string keywordName, IReadOnlyList<string>? values, string? rulebookText)
    {
        // Checked before parsing so a tiny set costs no work; the count is checked again after
        // parsing, because blanks and duplicates can shrink it.
        if (values == null || values.Count < MinAuthoredSetSize)
            return null;

        if (string.IsNullOrWhiteSpace(rulebookText))
            return null;

        // Integer values only. A non-numeric entry means the set is not an inventory of
        // deck numbers at all.
        HashSet<int> authored = new HashSet<int>();
        // One non-integer entry stops the whole check, but blank entries are skipped.
        foreach (string raw in values)
        {
            if (string.IsNullOrEmpty(raw))
                continue;

            if (!TryParseInteger(raw, out int number))
                return null;

            // The set removes duplicates, so "3, 3, 4, 5" counts as three values and is dropped by
            // the second size check.
            authored.Add(number);
        }

        if (authored.Count < MinAuthoredSetSize)
            return null;

        // Null covers no range, two or more distinct ranges, and ranges rejected as implausible;
        // in every such case nothing is reported.
        StatedRange? stated = ExtractSingleRange(rulebookText);
        if (stated == null)
            return null;

        int statedMin = stated.Value.Min;
        int statedMax = stated.Value.Max;

        // Only the two ends are compared. A set with gaps inside a matching span, such as 2, 3,
        // 51, 52 against 2..52, produces no finding.
        int authoredMin = int.MaxValue;
        int authoredMax = int.MinValue;
        foreach (int number in authored)
        {
            if (number < authoredMin) authoredMin = number;
            if (number > authoredMax) authoredMax = number;
        }

        // An exact match on both ends is the only agreement; there is no tolerance either way.
        if (statedMin == authoredMin && statedMax == authoredMax)
            return null;

        string disagreement = DescribeDisagreement(
            statedMin, statedMax, authoredMin, authoredMax);

        string sentence =
            "the project's rulebook states values " + statedMin + "…" + statedMax +
            " (\"" + stated.Value.Quote + "\") but the resulting set for '" + keywordName +
            "' runs " + authoredMin + "…" + authoredMax + " — " + disagreement + ".";

        // Both texts are built here; the caller decides whether to warn or to refuse.
        return new Finding
        {
            StatedMin = statedMin,
            StatedMax = statedMax,
            AuthoredMin = authoredMin,
            AuthoredMax = authoredMax,
            StatedQuote = stated.Value.Quote,
            Advice =
                "WARNING: " + sentence + " This is the defect issue #2576 was filed for: a range " +
                "authored from recall instead of from the document. Re-read the rulebook " +
                "(GetRuleBook / get_rule_book, and the game-rules doc via get_outline → " +
                "get_section) and re-author the full set with forceOverride=true, or tell the " +
                "user the two disagree. The values WERE saved — this is a cross-check, not a " +
                "rejection. If that stated range is about something other than this keyword, " +
                "say so and move on.",
            Refusal =
                "Error: refused to write these values — " + sentence + " Strict Rule-Book checking is " +
                "ON for this build (CatalogService.StrictRuleBookKeywordCheck), so nothing was written. " +
                "Re-read the rulebook and author the range it states, or turn the flag off if the " +
                "stated range is not about this keyword."
        };
    }

    /// <summary>
    /// Says how the authored set and the stated range disagree. Falls back to a generic
    /// phrase when no side-by-side difference was found.
    /// </summary>
    private static string DescribeDisagreement(
        int statedMin, int statedMax, int authoredMin, int authoredMax)
    {
        var differences = new List<string>(2);

        // The top and bottom are judged on their own, so both can appear, joined by "and". For
        // example, stated 2..52 and authored 4..54 gives "it runs 2 past the stated top (53, 54)
        // and the bottom 2 missing (2, 3)".
        if (authoredMax < statedMax)
        {
            int missing = statedMax - authoredMax;
            differences.Add("the top " + missing + " missing (" +
                            ListRange(authoredMax + 1, statedMax) + ")");
        }
        else if (authoredMax > statedMax)
        {
            differences.Add("it runs " + (authoredMax - statedMax) + " past the stated top (" +
                            ListRange(statedMax + 1, authoredMax) + ")");
        }

        if (authoredMin > statedMin)
        {
            int missing = authoredMin - statedMin;
            differences.Add("the bottom " + missing + " missing (" +
                            ListRange(statedMin, authoredMin - 1) + ")");
        }
        else if (authoredMin < statedMin)
        {
            differences.Add("it runs " + (statedMin - authoredMin) + " below the stated bottom (" +
                            ListRange(authoredMin, statedMin - 1) + ")");
        }

        // With both ends equal, Check has already returned, so the fallback phrase is only reached
        // if this method is called some other way.
        return differences.Count == 0 ? "the two ranges disagree" : string.Join(" and ", differences);
    }

    /// <summary>Lists an integer range for the advice text, capped so a wide gap stays readable.</summary>
    private static string ListRange(int from, int to)
    {
        var sb = new System.Text.StringBuilder();
        int listed = 0;
        for (int number = from; number <= to; number++)
        {
            // The cap is tested before appending, so at most eight numbers are printed and then ",
            // …". For example, 10..30 lists 10 through 17.
            if (listed == MaxListed)
            {
                sb.Append(", …");
                break;
            }
            if (listed > 0)
                sb.Append(", ");
            sb.Append(number);
            listed++;
        }
        return sb.ToString();
    }

    /// <summary>
    /// The one unambiguous value range a document states, or null.
    ///
    /// The range has to sit next to a value word, and there must be exactly ONE distinct
    /// range. Two different ranges in one document cannot be chosen between, so the check
    /// abstains rather than guesses (a range that appears twice is fine — that is one
    /// statement).
    /// </summary>
    public static StatedRange? ExtractSingleRange(string? rawText)
    {
        if (string.IsNullOrWhiteSpace(rawText))
            return null;

        // The text is reduced to plain text before matching, so tags and entities cannot split a
        // range away from its anchor word.
        string text = PlainText(rawText);

        // Value → span: "values 2 to 52".
        var found = new Dictionary<(int Min, int Max), string>();
        // Both patterns write into one dictionary, so a range found by each counts once.
        CollectMatches(AnchorBefore, text, found);

        // Span → value: "2 to 52 card values".
        CollectMatches(AnchorAfter, text, found);

        // Abstains on zero ranges and also on two or more. Adding a looser pattern can turn a
        // working document into one where the check abstains.
        if (found.Count != 1)
            return null;

        // Exactly one entry remains, so this returns it; the final return is only there to satisfy
        // the compiler.
        foreach (var kvp in found)
            return new StatedRange { Min = kvp.Key.Min, Max = kvp.Key.Max, Quote = kvp.Value };

        return null;
    }

    /// <summary>
    /// Collects every candidate match of one anchor pattern.
    ///
    /// De-duplicates on the range itself and keeps the first quote found for it, so a
    /// document stating the same range twice yields one entry.
    /// </summary>
    private static void CollectMatches(
        Regex pattern,
        string text,
        Dictionary<(int Min, int Max), string> into)
    {
        foreach (Match match in pattern.Matches(text))
        {
            if (!TryParseInteger(match.Groups[1].Value, out int min))
                continue;
            if (!TryParseInteger(match.Groups[2].Value, out int max))
                continue;

            // Reversed or equal ends, such as "52 to 2" or "5 to 5", are discarded rather than
            // swapped.
            if (min >= max)
                continue;

            // The span is computed in long for safety, although the 1–4 digit groups already keep
            // it small. For example, 2..52 has a span of 51, and 1..300 (span 300) is rejected.
            long span = (long)max - min + 1;
            if (span < 2 || span > MaxPlausibleSpan)
                continue;

            // The noun check looks past the end of the whole match. For AnchorAfter that is the
            // anchor word, so it only catches a noun after "values".
            if (HasDisqualifyingTrailingNoun(text, match.Index + match.Length))
                continue;

            var key = (min, max);
            // The first quote is kept. Because AnchorBefore runs first, its wording wins when both
            // patterns find the same range.
            if (!into.ContainsKey(key))
                into[key] = Collapse(match.Value);
        }
    }

    /// <summary>
    /// Words that follow the matched range and mean the range is about something that is not
    /// a card: a player range, a round count, a time range, a deck count, a year.
    /// </summary>
    private static readonly HashSet<string> DisqualifyingTrailingNouns = new HashSet<string>
    {
        "player", "players", "people", "person",
        "round", "rounds", "turn", "turns",
        "minute", "minutes", "hour", "hours",
        "year", "years", "age",
        "point", "points",
        "second", "seconds",
        "deck", "decks",
        "seat", "seats",
        "copy", "copies",
        "page", "pages",
    };

    /// <summary>
    /// Skips spaces and tabs after the matched range, reads the following run of letters and
    /// reports whether that word is one of <see cref="DisqualifyingTrailingNouns"/>:
    /// "2 to 52 players" is a player range, not a card range.
    /// </summary>
    private static bool HasDisqualifyingTrailingNoun(string text, int after)
    {
        int index = after;
        // Only spaces and tabs are skipped. A newline before the noun ends the search, so the word
        // on the next line is never checked.
        while (index < text.Length && (text[index] == ' ' || text[index] == '\t'))
            index++;

        int wordStart = index;
        while (index < text.Length && char.IsLetter(text[index]))
            index++;

        // If no letter follows, as with punctuation or the end of the text, the range is not
        // disqualified.
        if (index == wordStart)
            return false;

        // Matching is lower-case whole-word only, so "Players" is caught, while a plural not
        // listed here is not.
        return DisqualifyingTrailingNouns.Contains(text.Substring(wordStart, index - wordStart).ToLowerInvariant());
    }

    /// <summary>Strips emphasis markers and collapses whitespace for the quoted text.</summary>
    private static string Collapse(string s)
    {
        // Emphasis runs are removed so a quote like "**2** to 52" reads as "2 to 52".
        string noMarkers = Regex.Replace(s, "[*_`]+", string.Empty);
        return Regex.Replace(noMarkers.Trim(), "\\s+", " ");
    }

    /// <summary>
    /// <para>
    /// Reduces content to readable text for pattern matching.
    /// </para>
    ///
    /// <para>
    /// Block-level tags become line breaks before the remaining tags are stripped.
    /// Removing the tags alone would weld the end of one paragraph to the start of the next.
    /// </para>
    /// </summary>
    public static string PlainText(string? content)
    {
        if (string.IsNullOrEmpty(content))
            return string.Empty;

        // This must run before HtmlTag. Both block-level opening and closing tags become "\n", so
        // the text of separate paragraphs stays apart.
        string text = Regex.Replace(
            content,
            "<\\s*/?\\s*(?:p|div|br|li|ul|ol|h[1-6]|tr|table|blockquote)\\b[^>]*>",
            "\n",
            RegexOptions.IgnoreCase);

        text = HtmlTag.Replace(text, string.Empty);
        // Entities are decoded after tags are stripped. This way an encoded "&lt;p&gt;" stays
        // literal text instead of being removed as a tag. The dash entities turn into the same
        // characters the range patterns accept.
        text = text
            .Replace("&nbsp;", " ").Replace("&#160;", " ")
            .Replace("&ndash;", "–").Replace("&#8211;", "–")
            .Replace("&mdash;", "—").Replace("&#8212;", "—")
            .Replace("&minus;", "-").Replace("&#8722;", "-")
            .Replace("&hellip;", "…")
            .Replace("&amp;", "&")
            .Replace("&lt;", "<").Replace("&gt;", ">")
            .Replace("&quot;", "\"").Replace("&#39;", "'").Replace("&apos;", "'");

        return text;
    }

    private static bool TryParseInteger(string value, out int result)
    {
        // Only a leading sign is allowed: no thousands separators, decimals or spaces inside.
        // Parsing does not depend on the current culture.
        return int.TryParse(
            value.Trim(),
            NumberStyles.AllowLeadingSign,
            CultureInfo.InvariantCulture,
            out result);
    }

    /// <summary>
    /// Joins an anchor to a range with at most twenty-four characters in between, none of
    /// which may end the clause (. ; : ! ?), so a range from the next sentence is never read
    /// as describing the anchor.
    /// </summary>
    private const string AnchorGap = "[^.;:!?]{0,24}?";

    /// <summary>
    /// The lazy gap ties the range to the nearest anchor. The dots alternative also accepts "..."
    /// but not a single dot, and the clause-ending gap cannot cross a "." anyway.
    /// </summary>
    private static readonly Regex AnchorBefore = new Regex(
        ValueAnchor + AnchorGap +
        "(-?\\d{1,4})\\s*(?:to|through|thru|\\.\\.\\.?|–|—|…)\\s*(-?\\d{1,4})",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>
    /// "2 to 52 card values" — range first, anchor after. The anchor has to follow the range
    /// directly, separated only by whitespace.
    /// </summary>
    private static readonly Regex AnchorAfter = new Regex(
        "(-?\\d{1,4})\\s*(?:to|through|thru|\\.\\.\\.?|–|—|…)\\s*(-?\\d{1,4})\\s+" +
        ValueAnchor + "\\b",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    private static readonly Regex HtmlTag = new Regex("<[^>]+>", RegexOptions.Compiled);

    /// <summary>A disagreement between an authored set and the project's documents.</summary>
    public sealed class Finding
    {
        public required int StatedMin { get; init; }
        public required int StatedMax { get; init; }
        public required int AuthoredMin { get; init; }
        public required int AuthoredMax { get; init; }

        /// <summary>The document text the stated range came from.</summary>
        public required string StatedQuote { get; init; }

        /// <summary>Text appended to the save response so the agent can self-correct.</summary>
        public required string Advice { get; init; }

        /// <summary>Error text returned when strict checking is on and the write is refused.</summary>
        public required string Refusal { get; init; }
    }

    /// <summary>A numeric range as a document states it.</summary>
    public readonly struct StatedRange
    {
        public int Min { get; init; }
        public int Max { get; init; }
        public string Quote { get; init; }
    }
}
