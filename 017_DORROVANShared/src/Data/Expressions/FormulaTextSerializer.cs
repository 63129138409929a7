using System;
using System.Collections.Generic;
using System.Text;
using DORROVAN.Shared.Models;

namespace DORROVAN.Shared.Data.Expressions
{
    /// <summary>
    /// Renders a structural FormulaNode tree back to its text representation.
    /// Round-trips through FormulaTextParser.
    /// </summary>
    public static class FormulaTextSerializer
    {
        /// <summary>
        /// Renders a FormulaNode tree to text using its AttributeName strings.
        /// </summary>
        public static string Render(FormulaNode node)
        {
            // Leaves with no AttributeName render as empty text, which then gets quoted as "".
            return Render(node, n => n.AttributeName ?? string.Empty);
        }

        /// <summary>
        /// Renders a FormulaNode tree to text, using the nameResolver delegate to
        /// look up the display name for each leaf node (e.g. by resolving BindingId).
        /// </summary>
        public static string Render(FormulaNode node, Func<FormulaNode, string> nameResolver)
        {
            if (node == null) return string.Empty;

            // Flattening first means same-operator nesting prints without extra parentheses.
            FormulaNode normalized = Normalize(node);
            // A group whose children are all empty normalizes to null and renders as an empty
            // string.
            if (normalized == null) return string.Empty;

            StringBuilder sb = new StringBuilder();
            // Only the root is unbracketed; every nested group gets parentheses, e.g. A*(B.C).
            Write(normalized, nameResolver ?? (n => n.AttributeName), sb, isRoot: true);
            return sb.ToString();
        }

        /// <summary>
        /// Writes a formula node tree to text with proper operator and bracket handling.
        /// Group nodes wrap children in parentheses when nested.
        /// </summary>
        private static void Write(FormulaNode node, Func<FormulaNode, string> nameResolver, StringBuilder sb, bool isRoot)
        {
            if (node.Type == FormulaNodeType.Attribute)
            {
                sb.Append(QuoteIfNeeded(nameResolver(node) ?? string.Empty));
                return;
            }

            // Any operator other than Outer prints as '.'.
            string op = node.Operator == FormulaOperator.Outer ? "*" : ".";

            if (!isRoot) sb.Append('(');
            for (int i = 0; i < node.Children.Count; i++)
            {
                if (i > 0) sb.Append(op);
                Write(node.Children[i], nameResolver, sb, isRoot: false);
            }
            if (!isRoot) sb.Append(')');
        }

        /// <summary>
        /// Flattens same-operator nested groups: * (* (A B) C) → * (A B C).
        /// Returns the normalized tree with no child-group nodes sharing the same operator type.
        /// </summary>
        public static FormulaNode Normalize(FormulaNode node)
        {
            if (node == null) return null;
            // Leaves are cloned, so the normalized tree never shares nodes with the input.
            if (node.Type == FormulaNodeType.Attribute) return node.Clone();

            List<FormulaNode> flattened = new List<FormulaNode>();
            if (node.Children != null)
            {
                foreach (FormulaNode child in node.Children)
                {
                    FormulaNode normalizedChild = Normalize(child);
                    if (normalizedChild == null) continue;

                    if (normalizedChild.Type == FormulaNodeType.Group &&
                        normalizedChild.Operator == node.Operator &&
                        normalizedChild.Children != null)
                    {
                        // Only one level needs lifting because the child was already normalized
                        // recursively.
                        flattened.AddRange(normalizedChild.Children);
                    }
                    else
                    {
                        flattened.Add(normalizedChild);
                    }
                }
            }

            // Empty groups are dropped entirely rather than kept as childless nodes.
            if (flattened.Count == 0) return null;
            // A single surviving child replaces its group, so "(A)" collapses to A.
            if (flattened.Count == 1) return flattened[0];

            return new FormulaNode
            {
                Type     = FormulaNodeType.Group,
                Operator = node.Operator,
                Children = flattened
            };
        }

        private static bool NeedsQuoting(string name)
        {
            if (string.IsNullOrEmpty(name)) return true;
            // Mirrors the parser's identifier rule, so any name the parser could not read back as
            // an identifier gets quoted.
            if (!char.IsLetter(name[0]) && name[0] != '_') return true;
            for (int i = 0; i < name.Length; i++)
            {
                char c = name[i];
                if (!char.IsLetterOrDigit(c) && c != '_') return true;
            }
            return false;
        }

        private static string QuoteIfNeeded(string name)
        {
            if (!NeedsQuoting(name)) return name;
            StringBuilder sb = new StringBuilder(name.Length + 2);
            sb.Append('"');
            foreach (char c in name)
            {
                // Escaping quote and backslash matches the parser's backslash handling so the name
                // round-trips.
                if (c == '"' || c == '\\') sb.Append('\\');
                sb.Append(c);
            }
            sb.Append('"');
            return sb.ToString();
        }
    }
}
