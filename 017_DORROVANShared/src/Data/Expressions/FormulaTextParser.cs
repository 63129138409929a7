/*
 * Turns formula text into a FormulaNode tree by recursive descent. Parse rejects blank input, runs
 * one Parser whose shared Pos and Error fields are advanced and set by ParseCross, ParseDot and
 * ParseAtom, then requires the whole input to be consumed. Each level checks Error after every
 * sub-call and returns null, so the first recorded error is the one reported. A run of '*' becomes
 * one Outer group and a run of '.' one Inner group, so "a.b*c" yields Outer(Inner(a,b), c).
 */
using System;
using System.Text;
using DORROVAN.Shared.Models;

namespace DORROVAN.Shared.Data.Expressions
{
    /// <summary>
    /// Structural-algebra formula parser:
    ///
    ///   Expression := Cross
    ///   Cross      := Dot ('*' Dot)*
    ///   Dot        := Atom ('.' Atom)*
    ///   Atom       := Identifier | '"' QuotedString '"' | '(' Expression ')'
    ///
    /// '.' binds tighter than '*'.
    /// </summary>
    public static class FormulaTextParser
    {
        public class ParseError
        {
            /// <summary>
            /// Zero-based character index into the input where parsing stopped.
            /// </summary>
            public int Position;
            public string Message;
        }

        public class Result
        {
            public bool Success;
            public FormulaNode Tree;
            public ParseError Error;
        }

        /// <summary>
        /// Trailing text is caught here, not by the parser: for "a b" the parser consumes "a" and
        /// stops with Pos at 2 before "b", which then fails as an unexpected character at position
        /// 2.
        /// </summary>
        public static Result Parse(string input)
        {
            if (string.IsNullOrWhiteSpace(input))
                return Fail(0, "Formula is empty.");

            var p = new Parser(input);
            FormulaNode tree = p.ParseExpr();

            // Checked first because the tree is null on error and Pos may sit mid-input, which the
            // trailing-text check would misreport.
            if (p.Error != null)
                return new Result { Success = false, Error = p.Error };

            // Allows trailing whitespace, so "a " succeeds.
            p.SkipWhitespace();
            if (!p.AtEnd())
                return Fail(p.Pos, $"Unexpected character '{p.Peek()}' at position {p.Pos}.");

            return new Result { Success = true, Tree = tree };
        }

        private static Result Fail(int pos, string msg) => new Result
        {
            Success = false,
            Error   = new ParseError { Position = pos, Message = msg }
        };

        /// <summary>
        /// Single-use cursor over one input; Pos only moves forward, and once Error is set every
        /// level returns null without reading further.
        /// </summary>
        private class Parser
        {
            private readonly string _src;
            public int Pos;
            public ParseError Error;

            public Parser(string src) { _src = src ?? string.Empty; }

            public bool AtEnd() => Pos >= _src.Length;
            public char Peek()  => Pos < _src.Length ? _src[Pos] : '\0';
            public void SkipWhitespace()
            {
                while (!AtEnd() && char.IsWhiteSpace(_src[Pos])) Pos++;
            }

            /// <summary>
            /// Expression-level parse with 3-level operator precedence:
            ///   Cross (* lowest) > Dot (.) > Atom (highest)
            /// * = Cartesian product, . = index pairing.
            /// </summary>
            public FormulaNode ParseExpr()
            {
                return ParseCross();
            }

            /// <summary>Cross-level: parse Dot-level operands separated by * (lowest precedence).</summary>
            private FormulaNode ParseCross()
            {
                FormulaNode first = ParseDot();
                if (Error != null) return null;

                SkipWhitespace();
                // A lone operand is returned as is, with no group wrapper, so "a" yields a plain
                // attribute node.
                if (AtEnd() || Peek() != '*')
                    return first;

                var children = new System.Collections.Generic.List<FormulaNode> { first };
                // Leading whitespace before each operand is skipped in ParseAtom; a trailing
                // operator such as "a*" fails there with an end-of-input error at position 2.
                while (!AtEnd() && Peek() == '*')
                {
                    Pos++;
                    FormulaNode next = ParseDot();
                    if (Error != null) return null;
                    children.Add(next);
                    SkipWhitespace();
                }

                // "a*b*c" becomes one Outer group with three children rather than nested pairs.
                return FormulaNode.CreateGroup(FormulaOperator.Outer, children);
            }

            /// <summary>Dot-level: parse Atom-level operands separated by . (medium precedence).</summary>
            private FormulaNode ParseDot()
            {
                FormulaNode first = ParseAtom();
                if (Error != null) return null;

                SkipWhitespace();
                if (AtEnd() || Peek() != '.')
                    return first;

                var children = new System.Collections.Generic.List<FormulaNode> { first };
                // Same loop shape as the cross level, one precedence step higher, so "a.b.c"
                // becomes one Inner group of three.
                while (!AtEnd() && Peek() == '.')
                {
                    Pos++;
                    FormulaNode next = ParseAtom();
                    if (Error != null) return null;
                    children.Add(next);
                    SkipWhitespace();
                }

                return FormulaNode.CreateGroup(FormulaOperator.Inner, children);
            }

            private FormulaNode ParseAtom()
            {
                SkipWhitespace();
                if (AtEnd())
                {
                    Error = new ParseError { Position = Pos, Message = "Expected keyword or '(' but reached end of input." };
                    return null;
                }

                char c = Peek();
                if (c == '(')
                {
                    Pos++;
                    FormulaNode inner = ParseExpr();
                    if (Error != null) return null;
                    SkipWhitespace();
                    if (AtEnd() || Peek() != ')')
                    {
                        Error = new ParseError { Position = Pos, Message = "Missing ')'." };
                        return null;
                    }
                    Pos++; // consume ')'
                    // Parentheses create no node of their own, but they still nest: "(a*b)*c"
                    // yields Outer(Outer(a,b), c), since no flattening happens here.
                    return inner; // parens are just grouping operators, not data
                }

                if (c == '"') return ParseQuoted();
                if (IsIdentStart(c)) return ParseIdentifier();

                Error = new ParseError { Position = Pos, Message = $"Unexpected character '{c}' — expected a keyword name, quoted string, or '('." };
                return null;
            }

            private FormulaNode ParseIdentifier()
            {
                int start = Pos;
                while (!AtEnd() && IsIdentChar(_src[Pos])) Pos++;
                string name = _src.Substring(start, Pos - start);
                // The leaf keeps the identifier text exactly as typed, case included.
                return FormulaNode.CreateAttribute(name, null);
            }

            private FormulaNode ParseQuoted()
            {
                // Kept so an unterminated string reports the opening quote's position, not the end
                // of input.
                int start = Pos;
                Pos++; // consume opening quote
                StringBuilder sb = new StringBuilder();
                while (!AtEnd())
                {
                    char c = _src[Pos];
                    if (c == '"')
                    {
                        Pos++; // consume closing quote
                        return FormulaNode.CreateAttribute(sb.ToString(), null);
                    }
                    // A backslash takes the next character literally, so the text a\"b inside
                    // quotes yields a"b; a lone backslash at the very end is appended as is and
                    // the string then fails as unterminated.
                    if (c == '\\' && Pos + 1 < _src.Length)
                    {
                        sb.Append(_src[Pos + 1]);
                        Pos += 2;
                        continue;
                    }
                    sb.Append(c);
                    Pos++;
                }
                Error = new ParseError { Position = start, Message = "Unterminated quoted keyword — missing closing '\"'." };
                return null;
            }

            /// <summary>
            /// Names must start with a letter or underscore, so "2x" or a name containing spaces or
            /// punctuation must be written in double quotes.
            /// </summary>
            private static bool IsIdentStart(char c) => char.IsLetter(c) || c == '_';
            private static bool IsIdentChar(char c)  => char.IsLetterOrDigit(c) || c == '_';
        }
    }
}
