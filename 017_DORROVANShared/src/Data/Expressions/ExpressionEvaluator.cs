/*
 * Walks a parsed formula tree and produces one ExpressionValue for a row. Evaluate creates an
 * EvalVisitor bound to the given ExpressionContext, and each node's Accept calls back into the
 * matching Visit method. Child nodes are evaluated through Eval with the same visitor. Keyword
 * names are resolved first against LET scopes held on the context, then through the context's row
 * and deck lookups. Function calls are handed to BuiltInFunctions together with the visitor.
 */
using System;
using DORROVAN.Shared.Models;

namespace DORROVAN.Shared.Data.Expressions
{
    /// <summary>
    /// Evaluates an AST node within a row context.
    /// Uses the visitor pattern to dispatch on node type.
    /// </summary>
    public static class ExpressionEvaluator
    {
        /// <summary>Evaluate an AST node within a row context.</summary>
        public static ExpressionValue Evaluate(ExpressionNode ast, ExpressionContext ctx)
        {
            // A null tree yields a null value rather than an error, just as Eval does for a
            // missing child node.
            if (ast == null) return ExpressionValue.Null();
            return ast.Accept(new EvalVisitor(ctx));
        }

        /// <summary>Visitor that dispatches evaluation per node type.</summary>
        // Evaluation visitor — implements IExpressionVisitor<ExpressionValue>
        private class EvalVisitor : IExpressionVisitor<ExpressionValue>
        {
            /// <summary>
            /// One context serves the whole tree, so LET scopes pushed while visiting a node are
            /// visible to every node evaluated inside it.
            /// </summary>
            private readonly ExpressionContext m_Ctx;

            public EvalVisitor(ExpressionContext ctx)
            {
                m_Ctx = ctx;
            }

            public ExpressionValue VisitLiteral(LiteralNode node)
            {
                switch (node.Kind)
                {
                    case LiteralKind.Number: return ExpressionValue.FromNumber(node.NumberValue);
                    case LiteralKind.String: return ExpressionValue.FromString(node.StringValue ?? "");
                    case LiteralKind.Boolean: return ExpressionValue.FromBool(node.BoolValue);
                    default: return ExpressionValue.Null();
                }
            }

            /// <summary>
            /// A LET name shadows a keyword with the same name; the match ignores case because LET
            /// scopes use OrdinalIgnoreCase dictionaries.
            /// </summary>
            public ExpressionValue VisitKeywordRef(KeywordRefNode node)
            {
                // Check LET bindings first (temporary shadowing)
                if (m_Ctx.TryResolveLetBinding(node.Name, out var letVal))
                    return letVal;

                return m_Ctx.ResolveKeywordRef(node.Name, node.Accessor);
            }

            public ExpressionValue VisitFunctionCall(FunctionCallNode node)
            {
                // Arguments are passed as unevaluated nodes together with this visitor, so the
                // function itself decides when and whether to evaluate each one.
                return BuiltInFunctions.Execute(node.Name, node.Args, m_Ctx, this);
            }

            public ExpressionValue VisitBinaryOp(BinaryOpNode node)
            {
                // The left side is evaluated before the right, and the first error found is
                // returned unchanged, so an error on the left hides any error on the right.
                var left = Eval(node.Left);
                if (left.IsError) return left;

                var right = Eval(node.Right);
                if (right.IsError) return right;

                switch (node.Operator)
                {
                    // Arithmetic and ordering operators coerce both sides with AsNumber; only &
                    // works on text.
                    case "+": return ExpressionValue.FromNumber(left.AsNumber() + right.AsNumber());
                    case "-": return ExpressionValue.FromNumber(left.AsNumber() - right.AsNumber());
                    case "*": return ExpressionValue.FromNumber(left.AsNumber() * right.AsNumber());
                    case "/":
                        double divisor = right.AsNumber();
                        // Only an exact zero divisor is caught; e.g. 6/0 gives a Div/0 error,
                        // while 6/3 gives 2.
                        if (divisor == 0d)
                            return ExpressionValue.Error(ExpressionError.DivisionByZero());
                        return ExpressionValue.FromNumber(left.AsNumber() / divisor);
                    case "&": return ExpressionValue.FromString(left.AsString() + right.AsString());
                    // = and <> go through ValuesEqual, so they follow its null, number and text
                    // rules rather than the plain numeric coercion used by < and >.
                    case "=": return ExpressionValue.FromBool(ValuesEqual(left, right));
                    case "<>": return ExpressionValue.FromBool(!ValuesEqual(left, right));
                    case "<": return ExpressionValue.FromBool(left.AsNumber() < right.AsNumber());
                    case ">": return ExpressionValue.FromBool(left.AsNumber() > right.AsNumber());
                    case "<=": return ExpressionValue.FromBool(left.AsNumber() <= right.AsNumber());
                    case ">=": return ExpressionValue.FromBool(left.AsNumber() >= right.AsNumber());
                    default:
                        // An operator the switch does not list returns an error value carrying the
                        // parse code instead of throwing.
                        return ExpressionValue.Error(new ExpressionError(
                            ExpressionError.ERR_PARSE, "Op",
                            $"Unknown operator '{node.Operator}'"));
                }
            }

            public ExpressionValue VisitUnaryOp(UnaryOpNode node)
            {
                var operand = Eval(node.Operand);
                if (operand.IsError) return operand;

                // Only unary minus changes the value; any other unary operator returns the operand
                // unchanged.
                if (node.Operator == "-")
                    return ExpressionValue.FromNumber(-operand.AsNumber());

                return operand;
            }

            public ExpressionValue VisitLet(LetNode node)
            {
                // A fresh scope is pushed so this LET's names are removed together when it ends,
                // and same-named outer LET names are shadowed rather than overwritten.
                m_Ctx.PushLetScope();
                try
                {
                    // Bindings are evaluated in order into the top scope, so each one can use the
                    // names bound before it. An error value is stored like any other value and
                    // does not stop evaluation.
                    foreach (var binding in node.Bindings)
                    {
                        var val = Eval(binding.Value);
                        m_Ctx.PushLetBinding(binding.Name, val);
                    }
                    return Eval(node.Result);
                }
                finally
                {
                    // Runs even if evaluation throws, keeping the context's scope stack balanced.
                    m_Ctx.PopLetBindings();
                }
            }

            /// <summary>Evaluate a child node with this visitor.</summary>
            public ExpressionValue Eval(ExpressionNode node)
            {
                if (node == null) return ExpressionValue.Null();
                return node.Accept(this);
            }

            /// <summary>Compare two expression values for equality with smart type coercion.</summary>
            private static bool ValuesEqual(ExpressionValue a, ExpressionValue b)
            {
                // Null equals null
                if (a.IsNull && b.IsNull) return true;
                if (a.IsNull || b.IsNull) return false;

                // If either is numeric, compare numerically
                if (a.Kind == ExpressionValueKind.Number || b.Kind == ExpressionValueKind.Number)
                {
                    // If either side is a number, both sides are compared numerically within
                    // 1e-10, so 0.1+0.2 equals 0.3.
                    return Math.Abs(a.AsNumber() - b.AsNumber()) < 1e-10;
                }

                // If both are booleans, compare boolean
                if (a.Kind == ExpressionValueKind.Boolean && b.Kind == ExpressionValueKind.Boolean)
                {
                    return a.BoolValue == b.BoolValue;
                }

                // Otherwise, compare as normalized strings — try numeric coercion
                string aStr = a.AsString();
                string bStr = b.AsString();

                // Text values that both parse as invariant-culture numbers compare numerically, so
                // "1.0" equals "1". Otherwise they compare as text ignoring case, so "abc" equals
                // "ABC".
                if (double.TryParse(aStr, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var aNum) &&
                    double.TryParse(bStr, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var bNum))
                {
                    return Math.Abs(aNum - bNum) < 1e-10;
                }

                return string.Equals(aStr, bStr, StringComparison.OrdinalIgnoreCase);
            }


        }
    }
}
