/*
 * Rewrites keyword references in stored formulas when a keyword is renamed or deleted, and detects
 * or counts such references. Each propagation method builds a case-insensitive known-keyword set,
 * parses every computed binding's formula with it, checks the tree with ContainsKeywordRef,
 * transforms it with a rebuilding visitor, serializes the result and writes it back into the
 * binding in place. The visitors return the original node when nothing below it changed, so
 * reference comparison tells whether a subtree was rewritten. Once a propagation loop finishes,
 * the computed-column evaluator cache is cleared (by the deck-level methods only when something
 * changed).
 */
using System;
using System.Collections.Generic;
using DORROVAN.Shared.Models;

namespace DORROVAN.Shared.Data.Expressions
{
    /// <summary>
    /// Renames keyword references inside AST trees by walking and rebuilding.
    /// Used for propagation when a keyword is renamed — quoting or escaping
    /// is NOT performed here (use ExpressionSerializer for AST-based output).
    /// </summary>
    public static class ExpressionRenamer
    {
        /// <summary>
        /// Returns a new AST with all occurrences of keyword <paramref name="oldName"/>
        /// replaced by <paramref name="newName"/>. Preserves accessors (.raw/.label/.index)
        /// and absolute flags. If respectAbsolute is true, absolute refs are left unchanged.
        /// </summary>
        public static ExpressionNode RenameKeywordRef(
            ExpressionNode ast,
            string oldName,
            string newName,
            bool respectAbsolute = false)
        {
            // A null tree passes through as null.
            if (ast == null) return null;
            // The visitor returns the very same node when nothing under it matched, so callers can
            // compare by reference to detect a change.
            return ast.Accept(new RenameVisitor(oldName, newName, respectAbsolute));
        }

        /// <summary>
        /// Returns a new AST with all copies of keyword <paramref name="name"/> removed.
        /// Used when a keyword is deleted — any references become empty strings.
        /// </summary>
        public static ExpressionNode RemoveKeywordRef(ExpressionNode ast, string name)
        {
            if (ast == null) return null;
            // Every matching reference, including absolute ones and ones with an accessor, is
            // replaced by an empty string literal.
            return ast.Accept(new RemoveVisitor(name));
        }

        /// <summary>
        /// Rewrites references to <paramref name="oldName"/> as <paramref name="newName"/>
        /// in every computed binding of the given templates and reports each
        /// (template, binding) pair whose formula was rewritten.
        /// </summary>
        public static RenameResult PropagateKeywordRename(
            string keywordId,
            string oldName,
            string newName,
            IEnumerable<DeckTemplateEntry> allTemplates,
            KeywordManifest manifest)
        {
            // One (TemplateId, BindingId) pair per rewritten formula.
            var affected = new List<(string, string)>();
            // Null templates or an empty old or new name turn the call into a no-op that reports
            // nothing.
            if (allTemplates == null || string.IsNullOrEmpty(oldName) || string.IsNullOrEmpty(newName))
                return new RenameResult { OldName = oldName, NewName = newName, AffectedFormulas = affected };

            // Adding newName to the known set lets indexed forms such as New(1), which may already
            // appear in formulas, parse as INDEX. oldName is added as well, whatever the manifest
            // holds at call time.
            var knownKeywords = BuildKnownKeywords(manifest, oldName, newName);

            foreach (var template in allTemplates)
            {
                // Null templates and templates without a spreadsheet config or binding list are
                // skipped through the null-conditional chain.
                var bindings = template?.SpreadsheetConfig?.KeywordBindings;
                if (bindings == null) continue;

                foreach (var binding in bindings)
                {
                    // Only computed bindings with a non-empty formula hold expressions; all other
                    // bindings are skipped.
                    if (binding == null || !binding.IsComputed || string.IsNullOrEmpty(binding.Formula)) continue;

                    var parse = ExpressionParser.TryParse(binding.Formula, knownKeywords);
                    // Formulas that fail to parse are left as they are and not reported. Because
                    // oldName is in the known set, Old(1) and Old1 parse as INDEX over a
                    // KeywordRefNode and are found here; function names themselves are not
                    // searched.
                    if (!parse.Success || !ContainsKeywordRef(parse.Expression, oldName)) continue;

                    var renamed = RenameKeywordRef(parse.Expression, oldName, newName);
                    // The formula is replaced with the serializer's canonical text, so spacing and
                    // indexed forms change too: Old1 + 2 with Old renamed to New becomes
                    // INDEX(New, 1) + 2.
                    binding.Formula = ExpressionSerializer.ToString(renamed);
                    // Every binding that reaches this point is reported, whether or not its new
                    // text differs from the old.
                    affected.Add((template.TemplateId, binding.BindingId));
                }
            }

            // Cleared on every call that gets past the guard, even when no formula was affected.
            ComputedColumnEvaluator.InvalidateCache();

            return new RenameResult
            {
                OldName = oldName,
                NewName = newName,
                AffectedFormulaCount = affected.Count,
                AffectedFormulas = affected
            };
        }

        /// <summary>
        /// Counts the computed formulas in <paramref name="deck"/> that reference
        /// <paramref name="keywordName"/>.
        /// </summary>
        public static int CountComputedKeywordRefsInDeck(
            string keywordName,
            DeckDefinition deck,
            KeywordManifest manifest)
        {
            if (deck == null || string.IsNullOrEmpty(keywordName))
                return 0;

            // Counting is delegated to KeywordFormulaRefIndex, fed with the manifest and this one
            // deck.
            var index = new KeywordFormulaRefIndex { Keywords = manifest };
            index.AddDeck(deck);
            return index.Count(keywordName);
        }

        /// <summary>
        /// Returns false both when the formula does not parse and when it parses without a
        /// reference to the name.
        /// </summary>
        internal static bool FormulaNamesKeyword(
            string formula, string keywordName, HashSet<string> knownKeywords)
        {
            var parse = ExpressionParser.TryParse(formula, knownKeywords);
            return parse.Success && ContainsKeywordRef(parse.Expression, keywordName);
        }

        // ── Deck-level propagation (unified deck schema) ─────────────────────

        /// <summary>
        /// Walks every template card + generation-group card in a unified
        /// <see cref="DeckDefinition"/> and rewrites references to
        /// <paramref name="oldName"/> as <paramref name="newName"/>. Uses
        /// tokenizer-based parse + rewrite (never <c>String.Replace</c>).
        /// </summary>
        public static DeckPropagateResult PropagateKeywordRenameInDeck(
            string oldName,
            string newName,
            DeckDefinition deck,
            KeywordManifest manifest)
        {
            // All three collections exist even on the early return, so callers can read them
            // without null checks.
            var result = new DeckPropagateResult
            {
                AffectedBindings = new List<KeywordBinding>(),
                OldFormulas = new Dictionary<KeywordBinding, string>(),
                NewFormulas = new Dictionary<KeywordBinding, string>()
            };
            if (deck == null || string.IsNullOrEmpty(oldName) || string.IsNullOrEmpty(newName))
                return result;

            // Both names join the manifest's names so indexed forms of either parse as keyword
            // references.
            var knownKeywords = BuildKnownKeywords(manifest, oldName, newName);

            // Template bindings are visited before generation-group bindings, and each is edited
            // in place as it is yielded.
            foreach (var binding in EnumerateBindings(deck))
            {
                if (binding == null || !binding.IsComputed || string.IsNullOrEmpty(binding.Formula)) continue;

                var parse = ExpressionParser.TryParse(binding.Formula, knownKeywords);
                if (!parse.Success || !ContainsKeywordRef(parse.Expression, oldName)) continue;

                var renamed = RenameKeywordRef(parse.Expression, oldName, newName);
                var oldFormula = binding.Formula;
                var newFormula = ExpressionSerializer.ToString(renamed);
                // Bindings whose canonical text comes out identical are skipped, so only actual
                // text changes are recorded.
                if (string.Equals(oldFormula, newFormula, StringComparison.Ordinal)) continue;

                binding.Formula = newFormula;
                result.AffectedBindings.Add(binding);
                // Keyed by the binding object itself, so each affected binding maps to its text
                // before and after the rewrite.
                result.OldFormulas[binding] = oldFormula;
                result.NewFormulas[binding] = newFormula;
            }

            // Unlike PropagateKeywordRename, the cache is cleared only when at least one binding
            // changed.
            if (result.Count > 0)
                ComputedColumnEvaluator.InvalidateCache();

            return result;
        }

        /// <summary>
        /// Walks every template card + generation-group card in a unified
        /// <see cref="DeckDefinition"/> and rewrites references to
        /// <paramref name="deletedName"/> as empty strings. The keyword is
        /// already gone from the manifest by the time callers invoke this,
        /// so we add it back to the known-keyword set to let the parser
        /// recognise the identifier token.
        /// </summary>
        public static DeckPropagateResult PropagateKeywordRemoval(
            string deletedName,
            DeckDefinition deck,
            KeywordManifest manifest)
        {
            var result = new DeckPropagateResult
            {
                AffectedBindings = new List<KeywordBinding>(),
                OldFormulas = new Dictionary<KeywordBinding, string>(),
                NewFormulas = new Dictionary<KeywordBinding, string>()
            };
            if (deck == null || string.IsNullOrEmpty(deletedName))
                return result;

            // With the deleted name known again, indexed forms such as Gone(1) parse as
            // INDEX(Gone, 1) and end up as INDEX("", 1).
            var knownKeywords = BuildKnownKeywords(manifest, deletedName);

            foreach (var binding in EnumerateBindings(deck))
            {
                if (binding == null || !binding.IsComputed || string.IsNullOrEmpty(binding.Formula)) continue;

                var parse = ExpressionParser.TryParse(binding.Formula, knownKeywords);
                if (!parse.Success || !ContainsKeywordRef(parse.Expression, deletedName)) continue;

                // A formula like Atk + 1 with Atk deleted serializes as "" + 1; the surrounding
                // structure is kept.
                var removed = RemoveKeywordRef(parse.Expression, deletedName);
                var oldFormula = binding.Formula;
                var newFormula = ExpressionSerializer.ToString(removed);
                if (string.Equals(oldFormula, newFormula, StringComparison.Ordinal)) continue;

                binding.Formula = newFormula;
                result.AffectedBindings.Add(binding);
                result.OldFormulas[binding] = oldFormula;
                result.NewFormulas[binding] = newFormula;
            }

            if (result.Count > 0)
                ComputedColumnEvaluator.InvalidateCache();

            return result;
        }

        /// <summary>
        /// Builds a case-insensitive set from the manifest's keyword names plus any extra names;
        /// null or empty names are skipped and names differing only in case collapse into one
        /// entry.
        /// </summary>
        internal static HashSet<string> BuildKnownKeywords(
            KeywordManifest manifest, params string[] extraNames)
        {
            var known = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            if (manifest?.Keywords != null)
            {
                foreach (var k in manifest.Keywords)
                {
                    if (!string.IsNullOrEmpty(k?.Name)) known.Add(k.Name);
                }
            }
            if (extraNames != null)
            {
                foreach (var n in extraNames)
                {
                    if (!string.IsNullOrEmpty(n)) known.Add(n);
                }
            }
            return known;
        }

        /// <summary>
        /// Lazy iterator: templates first, then generation groups, skipping any without a binding
        /// list. Null bindings inside a list are still yielded, so callers filter them; changing a
        /// binding's Formula while iterating does not alter the lists being walked.
        /// </summary>
        internal static IEnumerable<KeywordBinding> EnumerateBindings(DeckDefinition deck)
        {
            if (deck?.Templates != null)
            {
                foreach (var template in deck.Templates)
                {
                    var bindings = template?.SpreadsheetConfig?.KeywordBindings;
                    if (bindings == null) continue;
                    foreach (var b in bindings) yield return b;
                }
            }
            if (deck?.GenerationGroups != null)
            {
                foreach (var group in deck.GenerationGroups)
                {
                    var bindings = group?.SpreadsheetConfig?.KeywordBindings;
                    if (bindings == null) continue;
                    foreach (var b in bindings) yield return b;
                }
            }
        }

        /// <summary>Counts aggregated across every visited template + generation group.</summary>
        public struct DeckPropagateResult
        {
            /// <summary>
            /// Bindings whose formula text changed, in visit order.
            /// </summary>
            public List<KeywordBinding> AffectedBindings;
            public Dictionary<KeywordBinding, string> OldFormulas;
            public Dictionary<KeywordBinding, string> NewFormulas;
            /// <summary>
            /// Null-safe, so a default-constructed result reports 0.
            /// </summary>
            public int Count => AffectedBindings?.Count ?? 0;
        }

        /// <summary>
        /// Checks whether an AST tree references a keyword by name.
        /// </summary>
        public static bool ContainsKeywordRef(ExpressionNode node, string name)
        {
            // Recursive case-insensitive search over every node kind the visitors handle. Function
            // names and LET binding names are not compared, only references inside arguments,
            // operands, binding values and the result; literals never match.
            if (node == null) return false;

            if (node is KeywordRefNode kwRef &&
                string.Equals(kwRef.Name, name, StringComparison.OrdinalIgnoreCase))
                return true;

            if (node is BinaryOpNode bin)
                return ContainsKeywordRef(bin.Left, name) || ContainsKeywordRef(bin.Right, name);

            if (node is UnaryOpNode un)
                return ContainsKeywordRef(un.Operand, name);

            if (node is FunctionCallNode fn)
            {
                foreach (var arg in fn.Args)
                    if (ContainsKeywordRef(arg, name)) return true;
                return false;
            }

            if (node is LetNode let)
            {
                foreach (var b in let.Bindings)
                    if (ContainsKeywordRef(b.Value, name)) return true;
                return ContainsKeywordRef(let.Result, name);
            }

            return false;
        }

        // ── Rename Visitor ──────────────────────────────────────────────────

        private class RenameVisitor : IExpressionVisitor<ExpressionNode>
        {
            private readonly string m_OldName;
            private readonly string m_NewName;
            private readonly bool m_RespectAbsolute;

            public RenameVisitor(string oldName, string newName, bool respectAbsolute)
            {
                m_OldName = oldName;
                m_NewName = newName;
                m_RespectAbsolute = respectAbsolute;
            }

            public ExpressionNode VisitLiteral(LiteralNode node) => node;

            public ExpressionNode VisitKeywordRef(KeywordRefNode node)
            {
                // With respectAbsolute, a $Name reference is left as written even when it matches;
                // otherwise the absolute flag and any accessor are copied onto the renamed node,
                // so $Old.raw becomes $New.raw.
                if (m_RespectAbsolute && node.IsAbsolute)
                    return node;

                if (string.Equals(node.Name, m_OldName, StringComparison.OrdinalIgnoreCase))
                    return new KeywordRefNode(m_NewName, node.Accessor, node.IsAbsolute);

                return node;
            }

            public ExpressionNode VisitFunctionCall(FunctionCallNode node)
            {
                var newArgs = new List<ExpressionNode>(node.Args.Count);
                bool changed = false;
                for (int i = 0; i < node.Args.Count; i++)
                {
                    var arg = node.Args[i].Accept(this);
                    newArgs.Add(arg);
                    if (arg != node.Args[i]) changed = true;
                }

                // A new call node is built only when some argument changed; otherwise the original
                // is returned so parents also see no change.
                if (!changed) return node;
                return new FunctionCallNode(node.Name, newArgs);
            }

            public ExpressionNode VisitBinaryOp(BinaryOpNode node)
            {
                var left = node.Left.Accept(this);
                var right = node.Right.Accept(this);

                if (left == node.Left && right == node.Right)
                    return node;

                return new BinaryOpNode(left, node.Operator, right);
            }

            public ExpressionNode VisitUnaryOp(UnaryOpNode node)
            {
                var operand = node.Operand.Accept(this);

                if (operand == node.Operand)
                    return node;

                return new UnaryOpNode(node.Operator, operand);
            }

            public ExpressionNode VisitLet(LetNode node)
            {
                var newBindings = new List<LetBinding>(node.Bindings.Count);
                bool changed = false;

                // LET binding names are carried over unchanged; only binding values and the result
                // are visited.
                foreach (var b in node.Bindings)
                {
                    var val = b.Value.Accept(this);
                    if (val != b.Value) changed = true;
                    newBindings.Add(new LetBinding(b.Name, val));
                }

                var result = node.Result.Accept(this);
                if (result != node.Result) changed = true;

                if (!changed) return node;
                return new LetNode(newBindings, result);
            }
        }

        // ── Remove Visitor ──────────────────────────────────────────────

        private class RemoveVisitor : IExpressionVisitor<ExpressionNode>
        {
            private readonly string m_Name;
            public RemoveVisitor(string name) => m_Name = name;

            public ExpressionNode VisitLiteral(LiteralNode node) => node;

            public ExpressionNode VisitKeywordRef(KeywordRefNode node)
            {
                // Matches by name alone; neither the absolute flag nor an accessor keeps a
                // reference, so $Atk.label also becomes an empty string.
                if (string.Equals(node.Name, m_Name, StringComparison.OrdinalIgnoreCase))
                    return LiteralNode.String("");
                return node;
            }

            /// <summary>
            /// Rebuilds the same way as the rename visitor, keeping original nodes wherever nothing
            /// changed.
            /// </summary>
            public ExpressionNode VisitFunctionCall(FunctionCallNode node)
            {
                var newArgs = new List<ExpressionNode>(node.Args.Count);
                bool changed = false;
                for (int i = 0; i < node.Args.Count; i++)
                {
                    var arg = node.Args[i].Accept(this);
                    newArgs.Add(arg);
                    if (arg != node.Args[i]) changed = true;
                }

                if (!changed) return node;
                return new FunctionCallNode(node.Name, newArgs);
            }

            public ExpressionNode VisitBinaryOp(BinaryOpNode node)
            {
                var left = node.Left.Accept(this);
                var right = node.Right.Accept(this);
                if (left == node.Left && right == node.Right)
                    return node;
                return new BinaryOpNode(left, node.Operator, right);
            }

            public ExpressionNode VisitUnaryOp(UnaryOpNode node)
            {
                var operand = node.Operand.Accept(this);
                if (operand != node.Operand)
                    return new UnaryOpNode(node.Operator, operand);
                return node;
            }

            public ExpressionNode VisitLet(LetNode node)
            {
                var newBindings = new List<LetBinding>(node.Bindings.Count);
                bool changed = false;
                foreach (var b in node.Bindings)
                {
                    var val = b.Value.Accept(this);
                    if (val != b.Value) changed = true;
                    newBindings.Add(new LetBinding(b.Name, val));
                }

                var result = node.Result.Accept(this);
                if (result != node.Result) changed = true;

                if (!changed) return node;
                return new LetNode(newBindings, result);
            }
        }
    }
}
