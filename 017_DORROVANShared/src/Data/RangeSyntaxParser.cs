using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace DORROVAN.Shared.Data;

/// <summary>
/// The result of parsing: the produced values, warnings and errors.
/// </summary>
public sealed class RangeParseResult
{
    public bool HasErrors => Errors.Count > 0;
    public bool HasWarnings => Warnings.Count > 0;

    public List<string> Values { get; } = [];
    public List<string> Warnings { get; } = [];
    public List<string> Errors { get; } = [];

    public override string ToString()
    {
        var sb = new StringBuilder();
        sb.AppendLine($"Values[{Values.Count}]: {string.Join(", ", Values)}");
        if (HasWarnings) sb.AppendLine($"Warnings[{Warnings.Count}]: {string.Join(" | ", Warnings)}");
        if (HasErrors) sb.AppendLine($"Errors[{Errors.Count}]: {string.Join(" | ", Errors)}");
        return sb.ToString();
    }
}

/// <summary>
/// A utility class for parsing value range expressions into individual string tokens.
/// The main input specified to <see cref="RangeSyntaxParser.Parse(string)"/> contains one or more values, delimited by comma's.
/// All values are returned as strings by default.
/// <para>
/// Sample usage
/// <c>
///     var result = RangeSyntaxParser.Parse(@"Binary(1,2,3...4), 5...7"); // this produces the returned values below
///     // ["001", "010", "011", "100", "5", "6", "7"]
/// </c>
/// </para>
/// Supported forms of expressions:
/// <list type="bullet">
///   <item>
///     <term>Range values:</term>
///     <description>Generated made up out of the start and end values.
///     For numbers, created with <c>...</c> syntax. Ascending order of the output can be enforced by the user,
///     by specifying the Start and End values in the proper order.
///     <br /><c>1...10</c>, <c>1...4, 9...6</c> for descending order (9, 8, 7, 6)</description>
///   </item>
///   <item>
///     <term>Range values:</term>
///     <description>Can also be defined with <c>-</c> which produces the same results as for <c>...</c>.
///     <br /><c>1-10</c>produces "1", "2", "3", ..., "10".
///     Single letters can be ranged as well.
///     <br /><c>B...F</c>, <c>B...F, F...E</c> for descending order</description>
///   </item>
///   <item>
///     <term>Repeat syntax:</term> <description><c>NumberOfRepeats * Value</c> produces the expansion of Value NumberOfRepeats times.
///     <c>Value</c> is expanded as a token of its own.
///     <br /><c>4*2</c> = <c>2, 2, 2, 2</c>
///     <br /><c>2*1...3</c> = <c>1, 2, 3, 1, 2, 3</c></description>
///   </item>
///   <item>
///     <term>Binary:</term>
///     <description>Padded to the width of the largest binary value in the input: <c>B(0)</c> = <c>0</c>
///     <br /><c>B(10...1)</c> = <c>1010, 1001, 1000, ... 0001</c></description>
///   </item>
///   <item>
///     <term>Roman numerals: </term>
///     <description><c>R(1...5)</c> = <c>I, II, III, IV, V</c></description>
///   </item>
/// </list>
/// <para>Errors are accumulated separately (in order) without stopping the rest of the
/// parsing process. This allows the user to supplied the wrong input, and still get matching results.</para>
/// </summary>
public static class RangeSyntaxParser
{
    /// <summary>
    /// Never throws for bad syntax; every problem is added to Errors and parsing continues with the
    /// next token where it can.
    /// </summary>
    public static RangeParseResult Parse(string input)
    {
        var result = new RangeParseResult();

        // startIndex is accepted but not stored; only the value is kept.
        void AddValue(string m, int startIndex)
        {
            result.Values.Add(m);
        }

        if (input == null)
        {
            result.Errors.Add("Input is null");
            return result;
        }

        // The binary width is worked out from the whole input first, so every B() value in the
        // string is padded to the same length.
        int maxBitWidth = ComputeBinaryBitWidth(input);

        int i = 0;
        try
        {
            while (i < input.Length)
            {
                SkipWs(input, ref i);
                if (i >= input.Length) break;

                // B(...), Binary(...), R(...), Roman(...)
                if (IsAtSpecialGroup(input, i, out char type, out int prefixLength))
                {
                    int groupStart = i;
                    // A letter run is a group only when it is B, Binary, R or Roman followed
                    // directly by '(', in any letter case.
                    i += prefixLength; // skip 'B(' 'Binary(' 'R(' 'Roman('
                    int contentStart = i;
                    int depth = 1;
                    // Nested parentheses are counted so inner ')' characters do not close the
                    // group early.
                    while (i < input.Length && depth > 0)
                    {
                        char c = input[i++];
                        if (c == '(') depth++;
                        else if (c == ')') depth--;
                    }

                    if (depth != 0)
                    {
                        result.Errors.Add($"Unclosed group starting at index {groupStart}");
                        // An unclosed group uses up the rest of the input, so parsing stops here.
                        break;
                    }

                    int groupEnd = i - 1; // index of ')'
                    var content = input.Substring(contentStart, groupEnd - contentStart);

                    if (string.IsNullOrWhiteSpace(content))
                    {
                        result.Errors.Add($"Empty group content at index {contentStart}");
                    }
                    else
                    {
                        // Inner tokens go through ExpandToken, so a letter range inside a group
                        // expands and is then rejected below as a non-integer.
                        var innerTokens = ParseSimpleList(content, allowAlpha: true, result, baseIndex: contentStart, inSpecialGroup: true);
                        foreach (var t in innerTokens)
                        {
                            if (!int.TryParse(t, NumberStyles.Integer, CultureInfo.InvariantCulture, out var n))
                            {
                                result.Errors.Add($"Non-integer inside {type}() at index {contentStart}: '{t}'");
                                continue;
                            }

                            if (n < 0)
                            {
                                result.Errors.Add($"Negative number inside {type}() at index {contentStart}: '{n}'");
                                continue;
                            }

                            string repr;
                            if (type == 'R')
                            {
                                repr = ToRoman(n);
                            }
                            else
                            {
                                var bin = Convert.ToString(n, 2);
                                // When the pre-scan found no valid binary values, each value is
                                // padded only to its own length.
                                int targetLen = maxBitWidth > 0 ? maxBitWidth : Math.Max(1, bin.Length);
                                repr = bin.PadLeft(targetLen, '0');
                            }

                            // ToRoman returns null for 0, which is the only case reaching this
                            // branch, since negatives were already rejected.
                            if (repr == null)
                            {
                                result.Errors.Add($"Value {n} not representable as Roman numeral at index {contentStart}");
                            }
                            else
                            {
                                AddValue(repr, contentStart);
                            }
                        }
                    }

                    SkipWs(input, ref i);
                    // After a group only a comma or whitespace is skipped; other trailing text is
                    // read as the next token.
                    if (i < input.Length && input[i] == ',')
                    {
                        i++;
                        var j2 = i;
                        while (j2 < input.Length && char.IsWhiteSpace(input[j2])) j2++;
                        // A comma followed only by whitespace and then a comma or the end records
                        // an empty token; one extra comma is consumed.
                        if (j2 >= input.Length || input[j2] == ',')
                        {
                            result.Errors.Add($"Empty token at index {j2} (double comma or trailing comma)");
                            if (j2 < input.Length && input[j2] == ',') j2++;
                        }
                        i = j2;
                    }
                }
                else
                {
                    // Regular token parsing (handles * , ... and -)
                    int start = i;
                    while (i < input.Length && input[i] != ',') i++;
                    int end = i;
                    var tokenRaw = input.Substring(start, end - start);
                    string token = tokenRaw.Trim();

                    if (i < input.Length && input[i] == ',')
                    {
                        i++;
                        var j = i;
                        while (j < input.Length && char.IsWhiteSpace(input[j])) j++;
                        if (j >= input.Length || input[j] == ',')
                        {
                            result.Errors.Add($"Empty token at index {j} (double comma or trailing comma)");
                            if (j < input.Length && input[j] == ',') j++;
                        }
                        i = j;
                    }

                    // A token that is all whitespace between commas lands here.
                    if (string.IsNullOrEmpty(token))
                    {
                        result.Errors.Add($"Empty token at index {start}");
                    }
                    else
                    {
                        foreach (var v in ExpandToken(token, allowAlpha: true, errorIndex: start, result, inSpecialGroup: false))
                        {
                            AddValue(v, start);
                        }
                    }
                }
            }
        }
        catch (Exception ex)
        {
            // Anything unexpected is turned into an error, so callers still get the values
            // gathered so far.
            result.Errors.Add("Unexpected parser error: " + ex.Message);
        }

        return result;
    }

    /// <summary>
    /// Parses comma-separated tokens inside a group: "(" ... ")".
    /// Each item may contain ranges, repeats, etc.
    /// Empty tokens inside a group are reported as errors.
    /// </summary>
    private static List<string> ParseSimpleList(string content, bool allowAlpha, RangeParseResult result, int baseIndex, bool inSpecialGroup)
    {
        var listTokens = new List<string>();

        int k = 0;
        while (k < content.Length)
        {
            int tstart = k;
            while (k < content.Length && content[k] != ',') k++;
            int tend = k;
            var rawTok = content.Substring(tstart, tend - tstart);
            string tok = rawTok.Trim();

            if (k < content.Length && content[k] == ',')
            {
                // move past the comma
                k++;

                // Look ahead to see if the next non-whitespace char is another comma or the end
                var next = k;
                while (next < content.Length && char.IsWhiteSpace(content[next])) next++;
                // Same empty-token rule as at top level; the error index is offset by baseIndex to
                // point into the full input.
                if (next >= content.Length || content[next] == ',')
                {
                    // Double comma or a trailing comma inside the group
                    result.Errors.Add($"Empty token inside group at index {baseIndex + next} (double comma or trailing comma)");
                    if (next < content.Length && content[next] == ',') next++;
                }
                // set k to next position so outer loop continues from next token
                k = next;
            }

            if (string.IsNullOrEmpty(tok))
            {
                result.Errors.Add($"Empty token inside group at index {baseIndex + tstart}");
                continue;
            }

            listTokens.AddRange(ExpandToken(tok, allowAlpha, errorIndex: baseIndex + tstart, result, inSpecialGroup: inSpecialGroup));
        }

        return listTokens;
    }

    /// <summary>
    /// Expands a single token into a list of one or more token strings.
    /// Supports:
    ///  - numbers: "5"
    ///  - repeats: "4*7" (starred content will be validated for its own content)
    ///  - integer ranges: "1...10" or "1-10"
    ///  - single-letter alpha ranges: "A...D" or "A-D" (only when allowAlpha == true)
    ///  - word tokens: "WORD" (multi-letter non-empty tokens are emitted verbatim)
    /// </summary>
    private static IEnumerable<string> ExpandToken(string token, bool allowAlpha, int errorIndex, RangeParseResult result, bool inSpecialGroup)
    {
        token = token.Trim();
        // repeat: N * ... (N must be integer; content after '*' validated as token)
        int starPos = token.IndexOf('*');
        if (starPos >= 0)
        {
            var leftRaw = token.Substring(0, starPos).Trim();    // count
            var rightRaw = token.Substring(starPos + 1).Trim();  // content after star

            if (leftRaw.Length == 0 || rightRaw.Length == 0)
            {
                result.Errors.Add($"Malformed repetition '{token}' at index {errorIndex}");
                yield break;
            }

            if (!int.TryParse(leftRaw, NumberStyles.Integer, CultureInfo.InvariantCulture, out int count))
            {
                result.Errors.Add($"Non-integer repetition count '{leftRaw}' in '{token}' at index {errorIndex}");
                yield break;
            }

            // Zero counts are rejected rather than emitting nothing silently.
            if (count <= 0)
            {
                result.Errors.Add($"Repetition count must be positive in '{token}' at index {errorIndex}");
                yield break;
            }

            // Validate the starred content as a token (may itself be a range, alpha, or word).
            var innerExpansion = new List<string>();
            // The inner expansion is buffered so each repeat emits the same list and inner errors
            // are recorded only once.
            foreach (var it in ExpandToken(rightRaw, allowAlpha, errorIndex, result, inSpecialGroup))
                innerExpansion.Add(it);

            if (innerExpansion.Count == 0)
            {
                // error already recorded by recursion; nothing to emit
                yield break;
            }

            for (int rep = 0; rep < count; rep++)
            {
                for (int idx = 0; idx < innerExpansion.Count; idx++)
                    yield return innerExpansion[idx];
            }

            yield break;
        }

        // range using "..."
        int dotPos = token.IndexOf("...");
        if (dotPos >= 0)
        {
            // must be exactly one occurrence (e.g. "A...B...C" invalid)
            if (token.IndexOf("...", dotPos + 3) >= 0)
            {
                result.Errors.Add($"Malformed range '{token}' at index {errorIndex}");
                yield break;
            }

            var leftRaw = token.Substring(0, dotPos).Trim();
            var rightRaw = token.Substring(dotPos + 3).Trim();

            if (leftRaw.Length == 0 || rightRaw.Length == 0)
            {
                result.Errors.Add($"Malformed range '{token}' at index {errorIndex}");
                yield break;
            }

            // integer : integer
            if (int.TryParse(leftRaw, NumberStyles.Integer, CultureInfo.InvariantCulture, out int a) &
                int.TryParse(rightRaw, NumberStyles.Integer, CultureInfo.InvariantCulture, out int b))
            {
                // Ends are inclusive in both directions; "3...1" gives 3, 2, 1.
                if (a <= b)
                {
                    for (int v = a; v <= b; v++)
                        yield return v.ToString(CultureInfo.InvariantCulture);
                }
                else
                {
                    for (int v = a; v >= b; v--)
                        yield return v.ToString(CultureInfo.InvariantCulture);
                }
                yield break;
            }

            // single-letter : single-letter (only when allowed)
            if (allowAlpha && IsSingleLetter(leftRaw) && IsSingleLetter(rightRaw))
            {
                char start = leftRaw[0];
                char end = rightRaw[0];
                // Letters step by char code, so "a...D" walks down through the symbols between Z
                // and a.
                int step = start <= end ? 1 : -1;
                char cur = start;
                while (true)
                {
                    yield return cur.ToString();
                    if (cur == end) break;
                    cur = (char)(cur + step);
                }
                yield break;
            }

            // if either side is a letter-token (multi-letter) -> invalid range
            if (IsWordToken(leftRaw) || IsWordToken(rightRaw))
            {
                result.Errors.Add($"Word tokens cannot be ranged '{token}' at index {errorIndex}");
                yield break;
            }

            // mismatched types or unparsable right
            result.Errors.Add($"Mismatched range types '{token}' at index {errorIndex}");
            yield break;
        }

        // range using "-"
        int minusPos = token.IndexOf('-', 1);
        if (minusPos >= 0)
        {
            var leftRaw = token.Substring(0, minusPos).Trim();
            var rightRaw = token.Substring(minusPos + 1).Trim();

            if (leftRaw.Length == 0 || rightRaw.Length == 0)
            {
                result.Errors.Add($"Malformed range '{token}' at index {errorIndex}");
                yield break;
            }

            // integer : integer
            if (int.TryParse(leftRaw, NumberStyles.Integer, CultureInfo.InvariantCulture, out int a) &
                int.TryParse(rightRaw, NumberStyles.Integer, CultureInfo.InvariantCulture, out int b))
            {
                if (a <= b)
                {
                    for (int v = a; v <= b; v++)
                        yield return v.ToString(CultureInfo.InvariantCulture);
                }
                else
                {
                    for (int v = a; v >= b; v--)
                        yield return v.ToString(CultureInfo.InvariantCulture);
                }
                yield break;
            }

            // single-letter : single-letter (only when allowed)
            if (allowAlpha && IsSingleLetter(leftRaw) && IsSingleLetter(rightRaw))
            {
                char start = leftRaw[0];
                char end = rightRaw[0];
                int step = start <= end ? 1 : -1;
                char cur = start;
                while (true)
                {
                    yield return cur.ToString();
                    if (cur == end) break;
                    cur = (char)(cur + step);
                }
                yield break;
            }

            // if either side is a letter-token (multi-letter) -> invalid range
            if (IsWordToken(leftRaw) || IsWordToken(rightRaw))
            {
                result.Errors.Add($"Word tokens cannot be ranged '{token}' at index {errorIndex}");
                yield break;
            }

            // mismatched types or unparsable right
            result.Errors.Add($"Mismatched range types '{token}' at index {errorIndex}");
            yield break;
        }

        // plain integer
        if (int.TryParse(token, NumberStyles.Integer, CultureInfo.InvariantCulture, out int single))
        {
            yield return single.ToString(CultureInfo.InvariantCulture);
            yield break;
        }

        // single letter token (ok)
        if (allowAlpha && IsSingleLetter(token))
        {
            yield return token;
            yield break;
        }

        // word tokens (multi-letter) -> verbatim
        if (IsWordToken(token))
        {
            yield return token;
            yield break;
        }

        // fallback: if we're not inside a special group and the token contains letters,
        // emit the raw token (e.g. mixed tokens like "A1").
        if (!inSpecialGroup && ContainsLetter(token))
        {
            yield return token;
            yield break;
        }

        result.Errors.Add($"Unrecognized token '{token}' at index {errorIndex}");
    }

    // helpers

    // Single ASCII letter check
    private static bool IsSingleLetter(string s) =>
        s.Length == 1 && ((s[0] >= 'A' && s[0] <= 'Z') || (s[0] >= 'a' && s[0] <= 'z'));

    // word tokens: 2+ consecutive ASCII letters
    private static bool IsWordToken(string s)
    {
        if (string.IsNullOrEmpty(s) || s.Length < 2) return false;
        for (int k = 0; k < s.Length; k++)
        {
            char c = s[k];
            if (!((c >= 'A' && c <= 'Z') || (c >= 'a' && c <= 'z'))) return false;
        }
        return true;
    }

    private static bool ContainsLetter(string s)
    {
        if (string.IsNullOrEmpty(s)) return false;
        for (int k = 0; k < s.Length; k++)
        {
            char c = s[k];
            if ((c >= 'A' && c <= 'Z') || (c >= 'a' && c <= 'z')) return true;
        }
        return false;
    }

    private static bool IsAtSpecialGroup(string s, int i, out char type, out int prefixLength)
    {
        type = '\0';
        prefixLength = 0;
        if (i >= s.Length) return false;

        int j = i;
        while (j < s.Length && ((s[j] >= 'A' && s[j] <= 'Z') || (s[j] >= 'a' && s[j] <= 'z'))) j++;
        if (j == i) return false; // no letters
        if (j >= s.Length || s[j] != '(') return false; // must be a letter-run directly followed by '('
        var word = s.Substring(i, j - i);

        if (word.Equals("B", StringComparison.OrdinalIgnoreCase) || word.Equals("Binary", StringComparison.OrdinalIgnoreCase))
        {
            type = 'B';
        }
        else if (word.Equals("R", StringComparison.OrdinalIgnoreCase) || word.Equals("Roman", StringComparison.OrdinalIgnoreCase))
        {
            type = 'R';
        }
        else
        {
            return false;
        }

        // For "Binary(" this is 6 letters plus the parenthesis, 7 characters.
        prefixLength = (j - i) + 1; // +1 for '('
        return true;
    }

    private static void SkipWs(string s, ref int i)
    {
        while (i < s.Length && char.IsWhiteSpace(s[i])) i++;
    }

    private static string ToRoman(int number)
    {
        // There is no Roman numeral for zero or negatives, so null signals a value that cannot be
        // shown.
        if (number <= 0) return null;
        int[] values = { 1000, 900, 500, 400, 100, 90, 50, 40, 10, 9, 5, 4, 1 };
        string[] reps = { "M", "CM", "D", "CD", "C", "XC", "L", "XL", "X", "IX", "V", "IV", "I" };
        var sb = new StringBuilder();
        int n = number;
        for (int k = 0; k < values.Length; k++)
        {
            // Greedy subtraction from the largest value; 1994 becomes M CM XC IV. Values of 4000
            // and above just repeat M.
            while (n >= values[k])
            {
                sb.Append(reps[k]);
                n -= values[k];
            }
        }
        return sb.ToString();
    }

    /// <summary>
    /// Scans a single token (content inside a B(...) group) and updates maxVal/any for the
    /// maximum integer that would appear as output.
    /// Handles: N, A...B, A-B, N*V.
    /// </summary>
    private static void ScanBinaryTokenForMax(string token, ref bool any, ref int maxVal)
    {
        if (string.IsNullOrEmpty(token)) return;
        token = token.Trim();
        if (token.Length == 0) return;

        // N*V — only the right side (V) can produce binary output
        int starPos = token.IndexOf('*');
        if (starPos >= 0)
        {
            var rightRaw = token.Substring(starPos + 1).Trim();
            if (rightRaw.Length == 0) return;
            ScanBinaryTokenForMax(rightRaw, ref any, ref maxVal);
            return;
        }

        // A...B
        int dotPos = token.IndexOf("...");
        if (dotPos >= 0)
        {
            var left = token.Substring(0, dotPos).Trim();
            var right = token.Substring(dotPos + 3).Trim();
            // Negative or non-integer ends are skipped, matching the main parse, which rejects
            // them and emits nothing.
            if (int.TryParse(left, NumberStyles.Integer, CultureInfo.InvariantCulture, out int a) &&
                int.TryParse(right, NumberStyles.Integer, CultureInfo.InvariantCulture, out int b) &&
                a >= 0 && b >= 0)
            {
                if (a <= b)
                {
                    for (int v = a; v <= b; v++) { any = true; if (v > maxVal) maxVal = v; }
                }
                else
                {
                    for (int v = a; v >= b; v--) { any = true; if (v > maxVal) maxVal = v; }
                }
            }
            return;
        }

        // A-B
        int minusPos = token.IndexOf('-', 1);
        if (minusPos >= 0)
        {
            var left = token.Substring(0, minusPos).Trim();
            var right = token.Substring(minusPos + 1).Trim();
            if (int.TryParse(left, NumberStyles.Integer, CultureInfo.InvariantCulture, out int a) &&
                int.TryParse(right, NumberStyles.Integer, CultureInfo.InvariantCulture, out int b) &&
                a >= 0 && b >= 0)
            {
                if (a <= b)
                {
                    for (int v = a; v <= b; v++) { any = true; if (v > maxVal) maxVal = v; }
                }
                else
                {
                    for (int v = a; v >= b; v--) { any = true; if (v > maxVal) maxVal = v; }
                }
            }
            return;
        }

        // plain N
        if (int.TryParse(token, NumberStyles.Integer, CultureInfo.InvariantCulture, out int n) && n >= 0)
        {
            any = true;
            if (n > maxVal) maxVal = n;
        }
    }

    /// <summary>
    /// Pre-scan the input for Binary(...) groups, compute the maximum integer value that will appear
    /// inside, and return the bit-width needed to represent that maximum.
    /// </summary>
    private static int ComputeBinaryBitWidth(string input)
    {
        if (string.IsNullOrEmpty(input)) return 0;

        int i = 0;
        int maxVal = 0;
        bool anyBinary = false;

        while (i < input.Length)
        {
            SkipWs(input, ref i);
            if (i >= input.Length) break;

            if (IsAtSpecialGroup(input, i, out char type, out int prefixLength) && type == 'B')
            {
                i += prefixLength; // skip "B(" or "Binary("
                int contentStart = i;
                int depth = 1;
                while (i < input.Length && depth > 0)
                {
                    char c = input[i++];
                    if (c == '(') depth++;
                    else if (c == ')') depth--;
                }
                // The main loop reports the unclosed group; widths found before it are kept.
                if (depth != 0) break; // unclosed group — stop pre-scan; main loop will report the error

                int groupEnd = i - 1;
                var content = input.Substring(contentStart, groupEnd - contentStart);

                // split content on commas
                int p = 0;
                while (p < content.Length)
                {
                    int cs = p;
                    while (p < content.Length && content[p] != ',') p++;
                    int ce = p;
                    var tok = content.Substring(cs, ce - cs).Trim();
                    if (p < content.Length && content[p] == ',') p++;
                    if (string.IsNullOrEmpty(tok)) continue;
                    ScanBinaryTokenForMax(tok, ref anyBinary, ref maxVal);
                }
                continue;
            }

            // advance over regular tokens / other groups (inner content doesn't affect B widths)
            while (i < input.Length && input[i] != ',') i++;
            if (i < input.Length && input[i] == ',') i++;
        }

        if (!anyBinary) return 0;

        // how many bits does maxVal need? (at least 1 for value 0)
        int bits = Convert.ToString(maxVal, 2).Length;
        // Max 10 needs 4 bits ("1010"), so B(10...1) pads every value to 4 digits; a lone 0 still
        // gets 1 bit.
        return Math.Max(1, bits);
    }
}
