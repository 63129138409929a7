/*
 * Turns a formula string into an expression tree by tokenizing it and then running a recursive
 * descent over the token list, with a single ParserState cursor shared by every step. Precedence
 * comes from the call chain: one optional comparison, then left-associative + - &, then * /, then
 * prefix minus, then literals, parentheses, keyword references and calls. Identifiers are resolved
 * against the caller's known-keyword set, which turns forms like Rank(1) or Rank1 into INDEX calls
 * and records a warning for the second. Errors are thrown as ParseException anywhere in the
 * descent and turned into a failed ParseResult at the single entry point.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace DORROVAN.Shared.Data.Expressions
{
    /// <summary>
    /// Static recursive descent parser for spreadsheet expressions.
    /// Converts tokenized formula strings into <see cref="ExpressionNode"/> AST.
    /// </summary>
    public static class ExpressionParser
    {
        /// <summary>
        /// Compared case-insensitively, so max( and MAX( match. These names are parsed as ordinary
        /// calls before the known-keyword check, so a keyword sharing a name with one of them can
        /// only be indexed as Name(i) when written in backticks. LET is listed too but is
        /// intercepted earlier and gets its own binding syntax.
        /// </summary>
        private static readonly HashSet<string> s_BuiltInFunctions = new(StringComparer.OrdinalIgnoreCase)
        {
            "IF", "IFS", "SWITCH", "CHOOSE", "LET", "MOD",
            "ABS", "MIN", "MAX", "FLOOR", "CEILING", "ROUND",
            "CONCAT", "LEFT", "RIGHT", "LEN", "UPPER", "LOWER",
            "ISNULL", "INDEX", "MATCH", "POOL_SIZE", "SEL_SIZE", "ROW_NUM", "CARD_COUNT"
        };

        /// <summary>
        /// Parses a formula string into an AST.
        /// </summary>
        public static ParseResult TryParse(string formula, HashSet<string> knownKeywordNames = null)
        {
            // Null, empty or whitespace-only input fails before any tokenizing.
            if (string.IsNullOrWhiteSpace(formula))
                return ParseResult.Fail(ExpressionError.ParseError("Empty formula"));

            try
            {
                var tokens = ExpressionTokenizer.Tokenize(formula);
                // A missing keyword set becomes an empty case-insensitive one, so no identifier
                // counts as a keyword and Stat(1) parses as a call to a function named Stat.
                var state = new ParserState(tokens, knownKeywordNames ?? new HashSet<string>(StringComparer.OrdinalIgnoreCase));
                var ast = ParseExpression(state);

                // The descent stops at the first token it cannot use, so leftover input is an
                // error here; for example a = b = c stops before the second '=' because
                // comparisons do not chain.
                if (state.Current.Type != TokenType.EOF)
                {
                    return ParseResult.Fail(ExpressionError.ParseError(
                        $"Unexpected token '{state.Current.Value}' after expression",
                        state.Current.Value));
                }

                var result = ParseResult.Ok(ast);
                // Warnings are attached only when some were recorded, so a clean parse leaves
                // Warnings as ParseResult initializes it.
                if (state.Warnings.Count > 0)
                    result.Warnings = state.Warnings;

                return result;
            }
            catch (ParseException ex)
            {
                // Every parse error raised inside the descent arrives here; its NearText becomes
                // the error's context text.
                return ParseResult.Fail(ExpressionError.ParseError(ex.Message, ex.NearText));
            }
        }

        /// <summary>
        /// Cursor over the token list shared by every parse method; Position only moves forward,
        /// and each method leaves it on the first token it did not consume.
        /// </summary>
        private class ParserState
        {
            public List<ExpressionToken> Tokens;
            public int Position;
            public HashSet<string> KnownKeywords;
            public List<ExpressionError> Warnings = new();

            public ParserState(List<ExpressionToken> tokens, HashSet<string> knownKeywords)
            {
                Tokens = tokens;
                Position = 0;
                KnownKeywords = knownKeywords;
            }

            public void AddWarning(ExpressionError warning) => Warnings.Add(warning);

            /// <summary>
            /// Reading past the last token yields a synthetic EOF instead of indexing out of range,
            /// so any loop waiting for a particular token ends at the end of input.
            /// </summary>
            public ExpressionToken Current =>
                Position < Tokens.Count ? Tokens[Position] : new ExpressionToken(TokenType.EOF, "", 0, 0);

            public ExpressionToken Peek(int offset = 1) =>
                Position + offset < Tokens.Count ? Tokens[Position + offset] : new ExpressionToken(TokenType.EOF, "", 0, 0);

            /// <summary>
            /// Returns the token it moved past; at the end it returns EOF and still increments
            /// Position, which Current keeps treating as EOF.
            /// </summary>
            public ExpressionToken Advance()
            {
                var token = Current;
                Position++;
                return token;
            }

            /// <summary>
            /// Consumes the token only when it has the wanted type; otherwise it throws with the
            /// offending text, which TryParse reports as the failure.
            /// </summary>
            public ExpressionToken Expect(TokenType type)
            {
                var token = Current;
                if (token.Type != type)
                    throw new ParseException($"Expected {type} but got {token.Type} '{token.Value}'", token.Value);
                Position++;
                return token;
            }

            public bool Match(TokenType type)
            {
                if (Current.Type == type)
                {
                    Position++;
                    return true;
                }
                return false;
            }
        }

        /// <summary>
        /// Carries the token text near the failure so TryParse can put it into the ParseError.
        /// </summary>
        private class ParseException : Exception
        {
            public string NearText;
            public ParseException(string message, string nearText = null) : base(message) => NearText = nearText;
        }

        // ── Recursive Descent ───────────────────────────────────────────────

        private static ExpressionNode ParseExpression(ParserState state) => ParseComparison(state);

        /// <summary>
        /// Parses at most one comparison between two additive operands, so a &lt; b is a single
        /// BinaryOpNode and anything after b is left for the caller.
        /// </summary>
        private static ExpressionNode ParseComparison(ParserState state)
        {
            var left = ParseAdditive(state);

            if (IsComparisonOp(state.Current.Type))
            {
                var op = state.Advance();
                var right = ParseAdditive(state);
                return new BinaryOpNode(left, op.Value, right);
            }

            return left;
        }

        private static bool IsComparisonOp(TokenType type) =>
            type == TokenType.Equals || type == TokenType.NotEqual ||
            type == TokenType.LessThan || type == TokenType.GreaterThan ||
            type == TokenType.LessEqual || type == TokenType.GreaterEqual;

        /// <summary>
        /// Left-associative loop: 1 - 2 - 3 builds ((1 - 2) - 3). The &amp; operator shares this
        /// level with + and -, so "a" &amp; 1 + 2 groups as (("a" &amp; 1) + 2).
        /// </summary>
        private static ExpressionNode ParseAdditive(ParserState state)
        {
            var left = ParseMultiplicative(state);

            while (state.Current.Type == TokenType.Plus ||
                   state.Current.Type == TokenType.Minus ||
                   state.Current.Type == TokenType.Ampersand)
            {
                var op = state.Advance();
                var right = ParseMultiplicative(state);
                left = new BinaryOpNode(left, op.Value, right);
            }

            return left;
        }

        /// <summary>
        /// Same left-associative loop one level tighter, so 1 + 2 * 3 gives 1 + (2 * 3) and 8 / 4 /
        /// 2 gives ((8 / 4) / 2).
        /// </summary>
        private static ExpressionNode ParseMultiplicative(ParserState state)
        {
            var left = ParseUnary(state);

            while (state.Current.Type == TokenType.Star || state.Current.Type == TokenType.Slash)
            {
                var op = state.Advance();
                var right = ParseUnary(state);
                left = new BinaryOpNode(left, op.Value, right);
            }

            return left;
        }

        /// <summary>
        /// Prefix minus recurses into itself, so --x becomes -(-x), and it binds tighter than * and
        /// /, so -a * b is (-a) * b. There is no unary plus; a leading + reaches ParsePrimary and
        /// fails there.
        /// </summary>
        private static ExpressionNode ParseUnary(ParserState state)
        {
            if (state.Current.Type == TokenType.Minus)
            {
                state.Advance();
                var operand = ParseUnary(state);
                return new UnaryOpNode("-", operand);
            }

            return ParsePrimary(state);
        }

        private static ExpressionNode ParsePrimary(ParserState state)
        {
            var token = state.Current;

            switch (token.Type)
            {
                case TokenType.Number:
                    state.Advance();
                    // Invariant culture with NumberStyles.Float keeps '.' as the decimal point on
                    // any machine locale and accepts exponents, so 1.5e3 reads as 1500.
                    if (double.TryParse(token.Value, NumberStyles.Float, CultureInfo.InvariantCulture, out var number))
                        return LiteralNode.Number(number);
                    throw new ParseException($"Invalid number '{token.Value}'", token.Value);

                case TokenType.String:
                    state.Advance();
                    return LiteralNode.String(token.Value);

                case TokenType.LeftParen:
                    state.Advance();
                    // Parentheses only group and create no node, so the serializer later re-adds
                    // just the ones precedence needs.
                    var inner = ParseExpression(state);
                    state.Expect(TokenType.RightParen);
                    return inner;

                case TokenType.Identifier:
                case TokenType.BacktickId:
                    return ParseIdentifierOrCall(state);

                // '$' marks an absolute reference and must be followed directly by a name; the
                // flag travels into the KeywordRefNode built by ParseIdentifierOrCall.
                case TokenType.Dollar:
                    state.Advance();
                    if (state.Current.Type == TokenType.Identifier || state.Current.Type == TokenType.BacktickId)
                        return ParseIdentifierOrCall(state, isAbsolute: true);
                    throw new ParseException("Expected keyword name after '$'", "$");

                default:
                    throw new ParseException($"Unexpected token '{token.Value}'", token.Value);
            }
        }

        /// <summary>
        /// Resolves a name token in this order: TRUE/FALSE literals, LET, built-in calls, indexed
        /// known keywords, other calls, .accessor forms, trailing-digit indexes, and finally a
        /// plain reference. Backtick names skip the literal, LET, built-in and trailing-digit
        /// rules, so `TRUE` is a keyword reference and `Stat1` is never split.
        /// </summary>
        private static ExpressionNode ParseIdentifierOrCall(ParserState state, bool isAbsolute = false)
        {
            var nameToken = state.Advance();
            string name = nameToken.Value;
            bool isLiteralId = nameToken.Type == TokenType.BacktickId;

            if (!isLiteralId)
            {
                if (name.Equals("TRUE", StringComparison.OrdinalIgnoreCase))
                    return LiteralNode.Bool(true);
                if (name.Equals("FALSE", StringComparison.OrdinalIgnoreCase))
                    return LiteralNode.Bool(false);
            }

            // Function call: IDENTIFIER '('
            if (state.Current.Type == TokenType.LeftParen)
            {
                if (!isLiteralId && name.Equals("LET", StringComparison.OrdinalIgnoreCase))
                    return ParseLetExpression(state);

                if (!isLiteralId && s_BuiltInFunctions.Contains(name))
                    return ParseFunctionCall(state, name);

                // Indexed keyword model: Stat(index) → INDEX(Stat, index).
                // Any known card keyword can be indexed, e.g. Rank(1).
                if (state.KnownKeywords.Contains(name))
                {
                    // Only one index argument is accepted: Rank(1) becomes INDEX(Rank, 1), Rank()
                    // becomes INDEX(Rank) with no index, and Rank(1, 2) fails at the ')' check on
                    // the comma.
                    state.Advance(); // consume '('
                    var indexArgs = new List<ExpressionNode>
                    {
                        new KeywordRefNode(name, null, isAbsolute)
                    };

                    if (state.Current.Type != TokenType.RightParen)
                    {
                        indexArgs.Add(ParseExpression(state));
                    }

                    state.Expect(TokenType.RightParen);
                    return new FunctionCallNode("INDEX", indexArgs);
                }

                // Unknown names followed by '(' still parse as calls, so an unrecognized function
                // name is not a parse error here. A '$' before a function name is dropped, since
                // call nodes carry no absolute flag.
                return ParseFunctionCall(state, name);
            }

            // Keyword accessor: Name.raw, Name.label, Name.index
            if (state.Current.Type == TokenType.Dot)
            {
                state.Advance(); // consume '.'
                var accessorToken = state.Expect(TokenType.Identifier);
                // Lower-casing makes Name.RAW and Name.raw equivalent; the stored accessor is
                // always lower case.
                string accessor = accessorToken.Value.ToLowerInvariant();

                if (accessor != "raw" && accessor != "label" && accessor != "index")
                    throw new ParseException($"Unknown accessor '.{accessor}'. Valid accessors: .raw, .label, .index", accessor);

                return new KeywordRefNode(name, accessor, isAbsolute);
            }

            // The trailing-digit split applies only to names that are not known keywords
            // themselves, so a keyword literally named Stat1 wins over Stat.
            if (!isLiteralId && !state.KnownKeywords.Contains(name))
            {
                // Walks back over trailing digits: for Stat12, splitIndex stops at 4, giving base
                // Stat and suffix 12.
                int splitIndex = name.Length;
                while (splitIndex > 0 && char.IsDigit(name[splitIndex - 1]))
                    splitIndex--;

                // Requires at least one non-digit prefix character and at least one trailing
                // digit; Stat alone stays a plain reference.
                if (splitIndex > 0 && splitIndex < name.Length)
                {
                    string baseName = name.Substring(0, splitIndex);
                    string suffix = name.Substring(splitIndex);
                    // int.TryParse fails when the digits overflow Int32, so a very long suffix
                    // leaves the name as a plain reference.
                    if (state.KnownKeywords.Contains(baseName) && int.TryParse(suffix, out int indexVal))
                    {
                        // Bare indexed ref: Stat1 → INDEX(Stat, 1). The canonical form is
                        // Stat(1), so record a non-error warning.
                        state.AddWarning(ExpressionError.TrailingIndex(name, baseName, indexVal));
                        return new FunctionCallNode("INDEX", new List<ExpressionNode>
                        {
                            new KeywordRefNode(baseName, null, isAbsolute),
                            LiteralNode.Number(indexVal)
                        });
                    }
                }
            }

            // Plain keyword reference
            return new KeywordRefNode(name, null, isAbsolute);
        }

        /// <summary>
        /// Parses a parenthesized, comma-separated argument list without checking the count or the
        /// function name; F() yields zero arguments, and a trailing comma as in F(1,) fails because
        /// ParseExpression then meets ')'.
        /// </summary>
        private static FunctionCallNode ParseFunctionCall(ParserState state, string name)
        {
            state.Expect(TokenType.LeftParen);
            var args = new List<ExpressionNode>();

            if (state.Current.Type != TokenType.RightParen)
            {
                args.Add(ParseExpression(state));

                while (state.Current.Type == TokenType.Comma)
                {
                    state.Advance();
                    args.Add(ParseExpression(state));
                }
            }

            state.Expect(TokenType.RightParen);
            return new FunctionCallNode(name, args);
        }

        /// <summary>
        /// Reads name, value pairs while an identifier is followed by a comma, then one result
        /// expression. For LET(x, 1, x + 2), x is bound to 1, then x is followed by '+', so the
        /// loop stops and x + 2 becomes the result.
        /// </summary>
        private static LetNode ParseLetExpression(ParserState state)
        {
            state.Expect(TokenType.LeftParen);
            var bindings = new List<LetBinding>();

            while (state.Current.Type == TokenType.Identifier || state.Current.Type == TokenType.BacktickId)
            {
                if (state.Peek(1).Type == TokenType.Comma)
                {
                    string bindingName = state.Advance().Value;
                    state.Expect(TokenType.Comma);
                    var value = ParseExpression(state);

                    // Each binding value must be followed by a comma; LET(x, 1) ends right after
                    // the value, which means no result expression was given.
                    if (state.Current.Type == TokenType.Comma)
                    {
                        state.Advance();
                        bindings.Add(new LetBinding(bindingName, value));
                    }
                    else
                    {
                        // value was the result expression, not a binding value
                        bindings.Add(new LetBinding(bindingName, value));
                        throw new ParseException("LET requires a result expression after all bindings", null);
                    }
                }
                else
                {
                    break;
                }
            }

            var result = ParseExpression(state);

            state.Expect(TokenType.RightParen);

            // Checked after the result is parsed, so LET(5) parses fully and then fails here.
            if (bindings.Count == 0)
                throw new ParseException("LET requires at least one binding (name, value) before the result expression", null);

            return new LetNode(bindings, result);
        }
    }
}
