/*
 * Turns a formula string into a flat list of ExpressionToken values in one left-to-right pass.
 * Each token carries its type, text, start offset and length within the original string. Tokenize
 * moves a single cursor, pos, and at each character applies the first rule that matches:
 * whitespace, number, quoted string, backtick reference, dollar sign, identifier, two-character
 * comparison, then single-character punctuation. No input is rejected: unrecognised characters are
 * dropped, and every returned list ends with exactly one EOF token.
 */
using System;
using System.Collections.Generic;

namespace DORROVAN.Shared.Data.Expressions
{
    /// <summary>
    /// Singleton-free string-to-token-list converter for the formula expression language.
    /// Pure logic — no dependency on Avalonia, DORROVAN.Data, or any UI.
    /// </summary>
    public static class ExpressionTokenizer
    {
        // ── Public API ──────────────────────────────────────────────────────

        public static List<ExpressionToken> Tokenize(string formula)
        {
            var tokens = new List<ExpressionToken>();

            // Null or empty input yields a list holding only an EOF at offset 0, so callers can
            // always read at least one token.
            if (string.IsNullOrEmpty(formula))
            {
                tokens.Add(new ExpressionToken(TokenType.EOF, "", 0, 0));
                return tokens;
            }

            int pos = 0;
            int length = formula.Length;

            // Skip leading '=' (Excel-compatible formula prefix)
            if (pos < length && formula[pos] == '=')
                pos++;

            // Offsets stay relative to the full string, including any skipped '='. For "=A+1" the
            // tokens are Identifier "A" at 1, Plus at 2, Number "1" at 3, then EOF at 4.
            while (pos < length)
            {
                char c = formula[pos];

                // ── Whitespace ──
                if (char.IsWhiteSpace(c))
                {
                    // Whitespace separates tokens but produces none, so "A + 1" and "A+1" give the
                    // same token sequence.
                    pos++;
                    continue;
                }

                // ── Number ──
                if (char.IsDigit(c))
                {
                    int start = pos;
                    // Digits and dots are consumed together, and the token keeps the raw text
                    // rather than a parsed value, so "3.5" becomes one Number of length 3. A
                    // leading dot is not taken here, so ".5" gives Dot then Number "5".
                    while (pos < length && (char.IsDigit(formula[pos]) || formula[pos] == '.'))
                        pos++;
                    string numText = formula.Substring(start, pos - start);
                    tokens.Add(new ExpressionToken(TokenType.Number, numText, start, pos - start));
                    continue;
                }

                // ── String literal "..." ──
                if (c == '"')
                {
                    int start = pos;
                    pos++; // skip opening quote
                    var sb = new System.Text.StringBuilder();
                    while (pos < length && formula[pos] != '"')
                    {
                        // A backslash makes the next character literal, so the quoted input a\"b
                        // yields token text a"b. A backslash as the very last character fails the
                        // bounds check and is copied as itself.
                        if (formula[pos] == '\\' && pos + 1 < length)
                        {
                            sb.Append(formula[pos + 1]);
                            pos += 2;
                        }
                        else
                        {
                            sb.Append(formula[pos]);
                            pos++;
                        }
                    }
                    // An unterminated literal runs to the end of input and is still emitted. The
                    // token's start and length span the raw text including quotes and escapes,
                    // while its text is the unescaped content.
                    if (pos < length) pos++; // skip closing quote
                    tokens.Add(new ExpressionToken(TokenType.String, sb.ToString(), start, pos - start));
                    continue;
                }

                // ── Backtick reference `...` ──
                if (c == '`')
                {
                    int start = pos;
                    pos++; // skip opening backtick
                    int contentStart = pos;
                    // Backtick references have no escapes: everything up to the next backtick,
                    // spaces included, becomes the token text, and a missing closing backtick
                    // extends it to the end of input.
                    while (pos < length && formula[pos] != '`')
                        pos++;
                    string content = formula.Substring(contentStart, pos - contentStart);
                    if (pos < length) pos++; // skip closing backtick
                    tokens.Add(new ExpressionToken(
                        TokenType.BacktickId, content, start, pos - start));
                    continue;
                }

                // ── Dollar prefix ──
                if (c == '$')
                {
                    // '$' is emitted on its own and does not join the identifier after it, so
                    // "$Cost" gives Dollar then Identifier "Cost".
                    tokens.Add(new ExpressionToken(TokenType.Dollar, "$", pos, 1));
                    pos++;
                    continue;
                }

                // ── Identifier (keyword name, function, or booleanised word) ──
                if (IsIdentStart(c))
                {
                    int start = pos;
                    // An identifier starts with a letter or underscore and continues with letters,
                    // digits or underscores, so "A1" is one token but "1A" lexes as Number "1"
                    // then Identifier "A".
                    while (pos < length && IsIdentChar(formula[pos]))
                        pos++;
                    string name = formula.Substring(start, pos - start);
                    tokens.Add(new ExpressionToken(TokenType.Identifier, name, start, pos - start));
                    continue;
                }

                // ── Two-character operators ──
                if (c == '<' && pos + 1 < length)
                {
                    // These checks must run before the switch, or "<=" would lex as LessThan
                    // followed by Equals. A '<' at end of input, or followed by any other
                    // character, falls through to the single-character LessThan case.
                    if (formula[pos + 1] == '>')
                    {
                        tokens.Add(new ExpressionToken(TokenType.NotEqual, "<>", pos, 2));
                        pos += 2;
                        continue;
                    }
                    if (formula[pos + 1] == '=')
                    {
                        tokens.Add(new ExpressionToken(TokenType.LessEqual, "<=", pos, 2));
                        pos += 2;
                        continue;
                    }
                }
                if (c == '>' && pos + 1 < length && formula[pos + 1] == '=')
                {
                    tokens.Add(new ExpressionToken(TokenType.GreaterEqual, ">=", pos, 2));
                    pos += 2;
                    continue;
                }

                // ── Single-character operators ──
                switch (c)
                {
                    case '(':
                        tokens.Add(new ExpressionToken(TokenType.LeftParen, "(", pos, 1));
                        pos++;
                        break;
                    case ')':
                        tokens.Add(new ExpressionToken(TokenType.RightParen, ")", pos, 1));
                        pos++;
                        break;
                    case ',':
                        tokens.Add(new ExpressionToken(TokenType.Comma, ",", pos, 1));
                        pos++;
                        break;
                    case '.':
                        tokens.Add(new ExpressionToken(TokenType.Dot, ".", pos, 1));
                        pos++;
                        break;
                    case '+':
                        tokens.Add(new ExpressionToken(TokenType.Plus, "+", pos, 1));
                        pos++;
                        break;
                    case '-':
                        tokens.Add(new ExpressionToken(TokenType.Minus, "-", pos, 1));
                        pos++;
                        break;
                    case '*':
                        tokens.Add(new ExpressionToken(TokenType.Star, "*", pos, 1));
                        pos++;
                        break;
                    case '/':
                        tokens.Add(new ExpressionToken(TokenType.Slash, "/", pos, 1));
                        pos++;
                        break;
                    // Only a '=' at offset 0 is skipped as a prefix. Any later one becomes an
                    // Equals token, including the second character of a leading "==".
                    case '=':
                        tokens.Add(new ExpressionToken(TokenType.Equals, "=", pos, 1));
                        pos++;
                        break;
                    case '<':
                        tokens.Add(new ExpressionToken(TokenType.LessThan, "<", pos, 1));
                        pos++;
                        break;
                    case '>':
                        tokens.Add(new ExpressionToken(TokenType.GreaterThan, ">", pos, 1));
                        pos++;
                        break;
                    case '&':
                        tokens.Add(new ExpressionToken(TokenType.Ampersand, "&", pos, 1));
                        pos++;
                        break;
                    default:
                        // Unknown character — skip it (lenient)
                        pos++;
                        // Dropped characters leave a gap in the offsets: in "A%B" the two
                        // identifiers sit at 0 and 2, with no token between them.
                        break;
                }
            }

            // The final EOF sits at the end offset with length 0. For whitespace-only input such
            // as three spaces, it is the only token, at offset 3.
            tokens.Add(new ExpressionToken(TokenType.EOF, "", pos, 0));
            return tokens;
        }

        // ── Private helpers ─────────────────────────────────────────────────

        private static bool IsIdentStart(char c) => char.IsLetter(c) || c == '_';
        /// <summary>
        /// Identifier characters exclude '.', so "Cost.label" splits into Identifier, Dot,
        /// Identifier. char.IsLetter and IsLetterOrDigit also accept non-ASCII letters and digits.
        /// </summary>
        private static bool IsIdentChar(char c) => char.IsLetterOrDigit(c) || c == '_';
    }
}
