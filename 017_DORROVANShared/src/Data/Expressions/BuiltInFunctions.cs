/*
 * Dispatches a named function call from an expression tree to its implementation and returns the
 * result as an ExpressionValue. Execute upper-cases the name and then takes one of two routes.
 * Control-flow and keyword functions receive the raw argument nodes, so each one evaluates only
 * the arguments it needs. Math and string functions first have every argument evaluated left to
 * right by EvalArgs. Keyword functions read the manifest and configuration held on the
 * ExpressionContext, ROW_NUM and CARD_COUNT read row data from it, and short argument lists and
 * unknown names come back as error values.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace DORROVAN.Shared.Data.Expressions
{
    /// <summary>
    /// Executes built-in functions from Sections 3.5-3.9, 5.
    /// Functions are canonical — not extensible via plugins.
    /// Unknown function names produce an error.
    /// </summary>
    public static class BuiltInFunctions
    {
        public static ExpressionValue Execute(string name, List<ExpressionNode> argNodes, ExpressionContext ctx, IExpressionVisitor<ExpressionValue> evaluator)
        {
            // Because the name is upper-cased with the invariant culture, "if", "If" and "IF" all
            // reach the same case, while the error message below keeps the caller's spelling.
            switch (name.ToUpperInvariant())
            {
                // Control Flow
                case "IF":
                    // Only the chosen branch is evaluated, so IF(x, a, b) never evaluates b when x
                    // is true.
                    return ExecuteIF(argNodes, ctx, evaluator);
                case "IFS":
                    return ExecuteIFS(argNodes, ctx, evaluator);
                case "SWITCH":
                    return ExecuteSWITCH(argNodes, ctx, evaluator);
                case "CHOOSE":
                    return ExecuteCHOOSE(argNodes, ctx, evaluator);

                // Math
                case "MOD":
                    // From here through ISNULL, every argument is evaluated before the
                    // implementation runs, even ones it will not use.
                    return ExecuteMOD(EvalArgs(argNodes, evaluator));
                case "ABS":
                    return ExecuteABS(EvalArgs(argNodes, evaluator));
                case "MIN":
                    return ExecuteMIN(EvalArgs(argNodes, evaluator));
                case "MAX":
                    return ExecuteMAX(EvalArgs(argNodes, evaluator));
                case "FLOOR":
                    return ExecuteFLOOR(EvalArgs(argNodes, evaluator));
                case "CEILING":
                    return ExecuteCEILING(EvalArgs(argNodes, evaluator));
                case "ROUND":
                    return ExecuteROUND(EvalArgs(argNodes, evaluator));

                // String
                case "CONCAT":
                    return ExecuteCONCAT(EvalArgs(argNodes, evaluator));
                case "LEFT":
                    return ExecuteLEFT(EvalArgs(argNodes, evaluator));
                case "RIGHT":
                    return ExecuteRIGHT(EvalArgs(argNodes, evaluator));
                case "LEN":
                    return ExecuteLEN(EvalArgs(argNodes, evaluator));
                case "UPPER":
                    return ExecuteUPPER(EvalArgs(argNodes, evaluator));
                case "LOWER":
                    return ExecuteLOWER(EvalArgs(argNodes, evaluator));
                case "ISNULL":
                    return ExecuteISNULL(EvalArgs(argNodes, evaluator));

                // Keyword
                case "INDEX":
                    // Keyword functions get unevaluated nodes so that a bare keyword reference can
                    // be read by its name instead of being evaluated as a value.
                    return ExecuteINDEX(argNodes, ctx, evaluator);
                case "MATCH":
                    return ExecuteMATCH(argNodes, ctx, evaluator);
                case "POOL_SIZE":
                    return ExecutePOOL_SIZE(argNodes, ctx, evaluator);
                case "SEL_SIZE":
                    return ExecuteSEL_SIZE(argNodes, ctx, evaluator);

                // Context providers
                case "ROW_NUM":
                    // ROW_NUM and CARD_COUNT take no arguments; any that are supplied are never
                    // evaluated.
                    return ExpressionValue.FromNumber(ctx.RowIndex);
                case "CARD_COUNT":
                    return ExpressionValue.FromNumber(ctx.TotalRows);

                default:
                    // The error is returned as a value; it is not thrown.
                    return ExpressionValue.Error(new ExpressionError(
                        "ERR_PARSE",
                        "Unknown",
                        "Unknown function '" + name + "'"));
            }
        }

        /// <summary>
        /// Results keep the positions of their nodes. An error in one slot does not stop the others
        /// from being evaluated, so each function decides what to do with it.
        /// </summary>
        private static ExpressionValue[] EvalArgs(List<ExpressionNode> argNodes, IExpressionVisitor<ExpressionValue> evaluator)
        {
            var result = new ExpressionValue[argNodes.Count];
            for (int i = 0; i < argNodes.Count; i++)
                result[i] = argNodes[i].Accept(evaluator);
            return result;
        }

        // Control flow functions get raw AST nodes for lazy evaluation

        private static ExpressionValue ExecuteIF(List<ExpressionNode> argNodes, ExpressionContext ctx, IExpressionVisitor<ExpressionValue> evaluator)
        {
            // Only the first three nodes are used, so any extra arguments are never evaluated.
            if (argNodes.Count < 2)
                return ExpressionValue.Error(ExpressionError.ParseError("IF requires at least 2 arguments", null));

            var condition = argNodes[0].Accept(evaluator);
            // An error in the condition is returned unchanged, and neither branch is evaluated.
            if (condition.IsError) return condition;

            // With no else branch, a false condition yields boolean false rather than null;
            // IF(1>2, "x") gives false.
            if (condition.AsBool())
                return argNodes[1].Accept(evaluator);
            else if (argNodes.Count >= 3)
                return argNodes[2].Accept(evaluator);
            else
                return ExpressionValue.FromBool(false);
        }

        /// <summary>
        /// The layout is a value, then case/result pairs, then an optional trailing default.
        /// </summary>
        private static ExpressionValue ExecuteSWITCH(List<ExpressionNode> argNodes, ExpressionContext ctx, IExpressionVisitor<ExpressionValue> evaluator)
        {
            if (argNodes.Count < 3)
                return ExpressionValue.Error(ExpressionError.ParseError("SWITCH requires at least 3 arguments", null));

            var switchVal = argNodes[0].Accept(evaluator);
            if (switchVal.IsError) return switchVal;

            // For SWITCH(v, 1, "a", 2, "b", "z") there are 6 nodes, so remaining is 5 and pairs is
            // 2, and the odd remainder makes node 5 ("z") the default.
            int remaining = argNodes.Count - 1;
            int pairs = remaining / 2;
            bool hasDefault = (remaining % 2) == 1;

            for (int i = 0; i < pairs; i++)
            {
                // Case values are evaluated only until the first match, and the result nodes of
                // non-matching pairs are never evaluated.
                var caseVal = argNodes[1 + i * 2].Accept(evaluator);
                // Matching goes through ValuesEqual, so a case of "1.0" matches a value of 1, and
                // "abc" matches "ABC".
                if (ValuesEqual(switchVal, caseVal))
                    return argNodes[2 + i * 2].Accept(evaluator);
            }

            if (hasDefault)
                return argNodes[argNodes.Count - 1].Accept(evaluator);

            // When no case matches and there is no default, the result is null.
            return ExpressionValue.Null();
        }

        private static ExpressionValue ExecuteIFS(List<ExpressionNode> argNodes, ExpressionContext ctx, IExpressionVisitor<ExpressionValue> evaluator)
        {
            // Arguments must come as whole condition/value pairs, so the count must be even and at
            // least two.
            if (argNodes.Count < 2 || argNodes.Count % 2 != 0)
                return ExpressionValue.Error(ExpressionError.ParseError("IFS requires condition-value pairs", null));

            int pairs = argNodes.Count / 2;
            for (int i = 0; i < pairs; i++)
            {
                // Conditions are evaluated in order and stop at the first true one; an error met
                // before any true condition is returned.
                var cond = argNodes[i * 2].Accept(evaluator);
                if (cond.IsError) return cond;
                if (cond.AsBool())
                    return argNodes[i * 2 + 1].Accept(evaluator);
            }

            // When every condition is false, the result is null rather than an error.
            return ExpressionValue.Null();
        }

        // Eager built-in functions

        private static ExpressionValue ExecuteCHOOSE(List<ExpressionNode> argNodes, ExpressionContext ctx, IExpressionVisitor<ExpressionValue> evaluator)
        {
            if (argNodes.Count < 2)
                return ExpressionValue.Error(ExpressionError.ParseError("CHOOSE requires an index and at least 1 value", null));

            var indexVal = argNodes[0].Accept(evaluator);
            if (indexVal.IsError) return indexVal;

            // The cast truncates toward zero, so an index of 2.9 picks the second value. Node 0
            // holds the index itself, which makes index n map directly to node n.
            int index = (int)indexVal.AsNumber(); // 1-based
            // An out-of-range index gives null, not an error: CHOOSE(3, "a", "b") has 3 nodes, and
            // 3 >= 3.
            if (index < 1 || index >= argNodes.Count)
                return ExpressionValue.Null();

            return argNodes[index].Accept(evaluator);
        }

        private static ExpressionValue ExecuteISNULL(ExpressionValue[] args)
        {
            // With no argument at all, ISNULL reports true.
            if (args.Length < 1)
                return ExpressionValue.FromBool(true);
            return ExpressionValue.FromBool(args[0].IsNull);
        }

        private static ExpressionValue ExecuteMOD(ExpressionValue[] args)
        {
            if (args.Length < 2)
                return ExpressionValue.Error(ExpressionError.ParseError("MOD requires 2 arguments", null));
            var divisor = args[1].AsNumber();
            // A zero divisor is rejected before the remainder is computed.
            if (divisor == 0)
                return ExpressionValue.Error(ExpressionError.DivisionByZero(null));
            // .NET's % is a truncating remainder (sign follows the dividend); MOD here is a
            // floored remainder, which takes the sign of the divisor.
            double result = args[0].AsNumber() % divisor;
            // For -7 MOD 3, .NET gives -1, whose sign differs from 3, so 3 is added to give 2. For
            // 7 MOD -3 the raw 1 becomes -2.
            if (result != 0 && Math.Sign(result) != Math.Sign(divisor))
                result += divisor;
            return ExpressionValue.FromNumber(result);
        }

        private static ExpressionValue ExecuteABS(ExpressionValue[] args)
        {
            if (args.Length < 1)
                return ExpressionValue.Error(ExpressionError.ParseError("ABS requires 1 argument", null));
            return ExpressionValue.FromNumber(Math.Abs(args[0].AsNumber()));
        }

        private static ExpressionValue ExecuteMIN(ExpressionValue[] args)
        {
            if (args.Length < 1)
                return ExpressionValue.Error(ExpressionError.ParseError("MIN requires at least 1 argument", null));
            // The first argument seeds the result, so a single argument is returned as its own
            // number.
            double result = args[0].AsNumber();
            for (int i = 1; i < args.Length; i++)
                result = Math.Min(result, args[i].AsNumber());
            return ExpressionValue.FromNumber(result);
        }

        private static ExpressionValue ExecuteMAX(ExpressionValue[] args)
        {
            if (args.Length < 1)
                return ExpressionValue.Error(ExpressionError.ParseError("MAX requires at least 1 argument", null));
            double result = args[0].AsNumber();
            for (int i = 1; i < args.Length; i++)
                result = Math.Max(result, args[i].AsNumber());
            return ExpressionValue.FromNumber(result);
        }

        private static ExpressionValue ExecuteFLOOR(ExpressionValue[] args)
        {
            if (args.Length < 1)
                return ExpressionValue.Error(ExpressionError.ParseError("FLOOR requires 1 argument", null));
            return ExpressionValue.FromNumber(Math.Floor(args[0].AsNumber()));
        }

        private static ExpressionValue ExecuteCEILING(ExpressionValue[] args)
        {
            if (args.Length < 1)
                return ExpressionValue.Error(ExpressionError.ParseError("CEILING requires 1 argument", null));
            return ExpressionValue.FromNumber(Math.Ceiling(args[0].AsNumber()));
        }

        private static ExpressionValue ExecuteROUND(ExpressionValue[] args)
        {
            if (args.Length < 1)
                return ExpressionValue.Error(ExpressionError.ParseError("ROUND requires at least 1 argument", null));
            // The digit count defaults to 0 and is truncated toward zero.
            int digits = args.Length >= 2 ? (int)args[1].AsNumber() : 0;
            // Digits are clamped to 0..15, the range Math.Round accepts, so ROUND(3.14159, 20)
            // uses 15 and negative counts round to a whole number. Midpoints round to even, so
            // ROUND(2.5) gives 2.
            return ExpressionValue.FromNumber(Math.Round(args[0].AsNumber(), Math.Max(0, Math.Min(digits, 15))));
        }

        private static ExpressionValue ExecuteCONCAT(ExpressionValue[] args)
        {
            // There is no argument check; zero arguments yield an empty string.
            var sb = new StringBuilder();
            foreach (var arg in args)
                sb.Append(arg.AsString());
            return ExpressionValue.FromString(sb.ToString());
        }

        private static ExpressionValue ExecuteLEFT(ExpressionValue[] args)
        {
            if (args.Length < 2)
                return ExpressionValue.Error(ExpressionError.ParseError("LEFT requires 2 arguments", null));
            string s = args[0].AsString();
            int count = (int)args[1].AsNumber();
            // A zero or negative count gives an empty string, and a count past the end gives the
            // whole string: LEFT("abc", 5) is "abc" and LEFT("abc", 2) is "ab".
            if (count <= 0) return ExpressionValue.FromString("");
            if (count >= s.Length) return ExpressionValue.FromString(s);
            return ExpressionValue.FromString(s.Substring(0, count));
        }

        private static ExpressionValue ExecuteRIGHT(ExpressionValue[] args)
        {
            if (args.Length < 2)
                return ExpressionValue.Error(ExpressionError.ParseError("RIGHT requires 2 arguments", null));
            string s = args[0].AsString();
            int count = (int)args[1].AsNumber();
            if (count <= 0) return ExpressionValue.FromString("");
            if (count >= s.Length) return ExpressionValue.FromString(s);
            // The substring starts at length minus count, so RIGHT("abcdef", 2) starts at 4 and
            // gives "ef".
            return ExpressionValue.FromString(s.Substring(s.Length - count));
        }

        private static ExpressionValue ExecuteLEN(ExpressionValue[] args)
        {
            if (args.Length < 1)
                return ExpressionValue.Error(ExpressionError.ParseError("LEN requires 1 argument", null));
            // The length counts UTF-16 code units of the value's string form.
            return ExpressionValue.FromNumber(args[0].AsString().Length);
        }

        private static ExpressionValue ExecuteUPPER(ExpressionValue[] args)
        {
            if (args.Length < 1)
                return ExpressionValue.Error(ExpressionError.ParseError("UPPER requires 1 argument", null));
            // Invariant-culture casing keeps results independent of the machine's locale, and
            // LOWER below does the same.
            return ExpressionValue.FromString(args[0].AsString().ToUpperInvariant());
        }

        private static ExpressionValue ExecuteLOWER(ExpressionValue[] args)
        {
            if (args.Length < 1)
                return ExpressionValue.Error(ExpressionError.ParseError("LOWER requires 1 argument", null));
            return ExpressionValue.FromString(args[0].AsString().ToLowerInvariant());
        }

        // Keyword functions

        private static ExpressionValue ExecuteINDEX(List<ExpressionNode> argNodes, ExpressionContext ctx, IExpressionVisitor<ExpressionValue> evaluator)
        {
            if (argNodes.Count < 2)
                return ExpressionValue.Error(ExpressionError.ParseError("INDEX requires 2 arguments: INDEX(KeywordName, position)", null));

            // @Keyword prefix stripped by parser (leftWasRef), so INDEX(Element, pos) and INDEX(@Element, pos) are identical
            var nameNode = argNodes[0];
            string keywordName;
            // A keyword reference is read for its name and not evaluated. Any other node is
            // evaluated, and its string form is used as the name.
            if (nameNode is KeywordRefNode keywordRef)
                keywordName = keywordRef.Name;
            else
            {
                var nameVal = nameNode.Accept(evaluator);
                keywordName = nameVal.AsString();
            }

            var posVal = argNodes[1].Accept(evaluator);
            // An error in the position is returned unchanged.
            if (posVal.IsError) return posVal;

            int position = (int)posVal.AsNumber();
            // The position is truncated to an int, and the context's IndexKeywordPool decides how
            // out-of-range positions behave.
            return ctx.IndexKeywordPool(keywordName, position);
        }

        private static ExpressionValue ExecuteMATCH(List<ExpressionNode> argNodes, ExpressionContext ctx, IExpressionVisitor<ExpressionValue> evaluator)
        {
            if (argNodes.Count < 2)
                return ExpressionValue.Error(ExpressionError.ParseError("MATCH requires 2 arguments: MATCH(value, KeywordName)", null));

            var valueResult = argNodes[0].Accept(evaluator);
            // The value is compared as text, so a number is matched by its string form against
            // each keyword value's Raw text.
            string valueStr = valueResult.AsString();

            // @Keyword prefix stripped by parser, same as INDEX
            string keywordName;
            if (argNodes[1] is KeywordRefNode kwRef)
                keywordName = kwRef.Name;
            else
                keywordName = argNodes[1].Accept(evaluator).AsString();

            // A missing manifest, a missing keyword and no match all give 0, so 0 always means not
            // found.
            if (ctx.Manifest == null)
                return ExpressionValue.FromNumber(0);

            var keyword = ctx.Manifest.FindByName(keywordName);
            if (keyword == null || keyword.Values == null)
                return ExpressionValue.FromNumber(0);

            // The first match wins, compared ordinal and case-insensitive, and its position is
            // returned 1-based. With values Fire and Water, MATCH("water", Element) gives 2.
            for (int i = 0; i < keyword.Values.Count; i++)
            {
                if (string.Equals(keyword.Values[i].Raw, valueStr, StringComparison.OrdinalIgnoreCase))
                    return ExpressionValue.FromNumber(i + 1); // 1-based
            }

            return ExpressionValue.FromNumber(0);
        }

        private static ExpressionValue ExecutePOOL_SIZE(List<ExpressionNode> argNodes, ExpressionContext ctx, IExpressionVisitor<ExpressionValue> evaluator)
        {
            if (argNodes.Count < 1)
                return ExpressionValue.Error(ExpressionError.ParseError("POOL_SIZE requires 1 argument", null));

            // @Keyword prefix stripped by parser
            string keywordName;
            if (argNodes[0] is KeywordRefNode kwRef)
                keywordName = kwRef.Name;
            else
                keywordName = argNodes[0].Accept(evaluator).AsString();

            if (ctx.Manifest == null)
                return ExpressionValue.FromNumber(0);

            var keyword = ctx.Manifest.FindByName(keywordName);
            // Returns how many values the named keyword defines; a missing manifest, keyword or
            // value list gives 0.
            return ExpressionValue.FromNumber(keyword?.Values?.Count ?? 0);
        }

        private static ExpressionValue ExecuteSEL_SIZE(List<ExpressionNode> argNodes, ExpressionContext ctx, IExpressionVisitor<ExpressionValue> evaluator)
        {
            if (argNodes.Count < 1)
                return ExpressionValue.Error(ExpressionError.ParseError("SEL_SIZE requires 1 argument", null));

            // @Keyword prefix stripped by parser
            string keywordName;
            if (argNodes[0] is KeywordRefNode kwRef)
                keywordName = kwRef.Name;
            else
            {
                var nameVal = argNodes[0].Accept(evaluator);
                keywordName = nameVal.AsString();
            }

            // Both the configuration and the manifest are needed, because bindings hold keyword
            // ids that must be resolved to names.
            if (ctx.Config == null || ctx.Manifest == null)
                return ExpressionValue.FromNumber(0);

            // Bindings are walked in order, and null entries are skipped. The first binding whose
            // keyword name matches case-insensitively decides the result, even if its selection
            // list is null (which counts as 0).
            foreach (var pair in ctx.Config.KeywordBindings)
            {
                if (pair == null) continue;
                var keyword = ctx.Manifest.GetKeyword(pair.KeywordId);
                if (keyword != null && string.Equals(keyword.Name, keywordName, StringComparison.OrdinalIgnoreCase))
                    return ExpressionValue.FromNumber(pair.SelectedValueIds?.Count ?? 0);
            }
            // When no binding refers to the keyword, the selection size is 0.
            return ExpressionValue.FromNumber(0);
        }

        private static bool ValuesEqual(ExpressionValue a, ExpressionValue b)
        {
            // Two nulls are equal, and a null never equals a non-null value.
            if (a.IsNull && b.IsNull) return true;
            if (a.IsNull || b.IsNull) return false;

            // Try numeric comparison first
            if (a.Kind == ExpressionValueKind.Number || b.Kind == ExpressionValueKind.Number)
            {
                // If either side is a number, both sides are converted, and the 1e-10 tolerance
                // lets 0.1+0.2 equal 0.3.
                double na = a.AsNumber();
                double nb = b.AsNumber();
                return Math.Abs(na - nb) < 1e-10;
            }

            // Booleans compare directly only when both sides are boolean; a boolean against a
            // string falls through to the text comparison.
            if (a.Kind == ExpressionValueKind.Boolean && b.Kind == ExpressionValueKind.Boolean)
                return a.BoolValue == b.BoolValue;

            // At this point neither side is a number, so both are compared by their string forms.
            string sa = a.AsString();
            string sb = b.AsString();

            // Numeric-looking strings compare as numbers
            if (double.TryParse(sa, NumberStyles.Float, CultureInfo.InvariantCulture, out double da) &&
                double.TryParse(sb, NumberStyles.Float, CultureInfo.InvariantCulture, out double db))
                return Math.Abs(da - db) < 1e-10;

            // String comparison (case-insensitive)
            return string.Equals(sa, sb, StringComparison.OrdinalIgnoreCase);
        }

    }
}
