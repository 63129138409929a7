/*
 * Turns an expression tree back into formula text for the parser to read again, using a visitor
 * that prints each node kind. Keyword and LET binding names get backticks when they are not plain
 * identifiers, strings are quoted with backslash escapes, and binary operators get single spaces
 * and only the parentheses their precedence requires. The output is a canonical form, so a formula
 * passed through parse and serialize can change its text, for example a+b becomes a + b.
 */
using System;
using System.Globalization;
using DORROVAN.Shared.Models;

namespace DORROVAN.Shared.Data.Expressions
{
    /// <summary>
    /// Serializes an <see cref="ExpressionNode"/> AST back to an expression string.
    /// Adds quoting for keyword names with special characters and normalizes whitespace.
    /// </summary>
    public static class ExpressionSerializer
    {
        public static string ToString(ExpressionNode ast)
        {
            // A null tree serializes as the empty string.
            if (ast == null) return "";
            return ast.Accept(new SerializeVisitor());
        }

        public static string QuoteIfNeeded(string name)
        {
            // A null or empty name is written as two backticks, an empty backtick name.
            if (string.IsNullOrEmpty(name)) return "``";
            if (NeedsBackticks(name)) return $"`{name}`";
            return name;
        }

        /// <summary>
        /// A name stays bare only if it starts with a letter or underscore and continues with
        /// letters, digits or underscores; Hit Points becomes `Hit Points` and 2nd becomes `2nd`.
        /// char.IsLetter accepts any Unicode letter.
        /// </summary>
        private static bool NeedsBackticks(string name)
        {
            if (string.IsNullOrEmpty(name)) return true;
            if (!char.IsLetter(name[0]) && name[0] != '_') return true;
            for (int i = 1; i < name.Length; i++)
            {
                if (!char.IsLetterOrDigit(name[i]) && name[i] != '_') return true;
            }
            return false;
        }

        private static string EscapeString(string s)
        {
            if (s == null) return "";
            // Backslashes are doubled before quotes are escaped; in the other order the backslash
            // added before each quote would itself be doubled.
            return s.Replace("\\", "\\\\").Replace("\"", "\\\"");
        }

        // ── Serialize Visitor ───────────────────────────────────────────────

        private class SerializeVisitor : IExpressionVisitor<string>
        {
            public string VisitLiteral(LiteralNode node)
            {
                switch (node.Kind)
                {
                    case LiteralKind.Number:
                        // Invariant culture keeps '.' as the decimal separator, matching the
                        // parser, so 0.5 is written as 0.5 on every locale.
                        return node.NumberValue.ToString(CultureInfo.InvariantCulture);
                    case LiteralKind.String:
                        return $"\"{EscapeString(node.StringValue ?? "")}\"";
                    case LiteralKind.Boolean:
                        // Written in upper case; the parser reads TRUE and FALSE
                        // case-insensitively as literals.
                        return node.BoolValue ? "TRUE" : "FALSE";
                    default:
                        return "???";
                }
            }

            public string VisitKeywordRef(KeywordRefNode node)
            {
                string prefix = node.IsAbsolute ? "$" : "";
                string name = ExpressionSerializer.QuoteIfNeeded(node.Name);
                if (node.Accessor != null)
                    return $"{prefix}{name}.{node.Accessor}";
                return $"{prefix}{name}";
            }

            public string VisitFunctionCall(FunctionCallNode node)
            {
                // Function names are written as stored, without quoting, so INDEX nodes built from
                // Rank(1) come back as INDEX(Rank, 1).
                var args = string.Join(", ", System.Linq.Enumerable.Select(node.Args, a => a.Accept(this)));
                return $"{node.Name}({args})";
            }

            public string VisitBinaryOp(BinaryOpNode node)
            {
                string leftStr = MaybeParenBinary(node.Left, node);
                string rightStr = MaybeParenBinary(node.Right, node);
                return $"{leftStr} {node.Operator} {rightStr}";
            }

            public string VisitUnaryOp(UnaryOpNode node)
            {
                var operand = node.Operand.Accept(this);
                // A binary operand is wrapped so that -(a + b) does not print as -a + b.
                if (node.Operand is BinaryOpNode)
                    operand = $"({operand})";
                return $"{node.Operator}{operand}";
            }

            public string VisitLet(LetNode node)
            {
                var sb = new System.Text.StringBuilder("LET(");
                for (int i = 0; i < node.Bindings.Count; i++)
                {
                    if (i > 0) sb.Append(", ");
                    // Binding names are quoted the same way as keyword names.
                    sb.Append(ExpressionSerializer.QuoteIfNeeded(node.Bindings[i].Name));
                    sb.Append(", ");
                    sb.Append(node.Bindings[i].Value.Accept(this));
                }

                sb.Append(", ");
                sb.Append(node.Result.Accept(this));
                sb.Append(")");
                return sb.ToString();
            }

            /// <summary>
            /// Adds parentheses around a child when the current node has
            /// higher precedence than the child's operator, or when it's
            /// at the same precedence on the right side for left-associative
            /// operators like subtraction, or when both are comparisons.
            /// </summary>
            private string MaybeParenBinary(ExpressionNode child, BinaryOpNode parent)
            {
                var inner = child.Accept(this);

                if (child is BinaryOpNode childBin)
                {
                    int childPrec = GetPrecedence(childBin.Operator);
                    int parentPrec = GetPrecedence(parent.Operator);

                    // For a - (b - c) the right child shares the parent's level 2 and is the right
                    // operand, so it is wrapped, while the left child of (a - b) - c is not. Two
                    // comparisons always get parentheses, because the parser does not chain them,
                    // and an operator outside the table (level 0) is wrapped under any known one.
                    if (childPrec < parentPrec ||
                        (childPrec == parentPrec && (childPrec == 1 || ReferenceEquals(child, parent.Right))))
                        return $"({inner})";
                }

                return inner;
            }

            /// <summary>
            /// Levels mirror the parser's call chain: comparisons lowest, then + - &amp;, then * /.
            /// </summary>
            private static int GetPrecedence(string op)
            {
                switch (op)
                {
                    case "=":
                    case "<>":
                    case "<":
                    case ">":
                    case "<=":
                    case ">=":
                        return 1;
                    case "+":
                    case "-":
                    case "&":
                        return 2;
                    case "*":
                    case "/":
                        return 3;
                    default:
                        return 0;
                }
            }
        }
    }
}
