using System;
using System.Collections.Generic;
using DORROVAN.Shared.Models;

namespace DORROVAN.Shared.Data.Expressions
{
    /// <summary>
    /// Builds a per-output-binding dependency map by walking each output binding's
    /// formula AST and uniting the binding ids of every keyword it references.
    ///
    /// Each output binding's primary formula and its cell formulas are walked.
    /// The recompute pass uses this map to decide which output bindings to
    /// re-evaluate after an upstream binding's value changed.
    /// </summary>
    public static class FormulaDependencyMap
    {
        /// <summary>
        /// Walk a parsed formula AST and add every binding id mentioned to
        /// <paramref name="bindingIdsOut"/>. Handles literals, keyword refs,
        /// function calls, binary ops, unary ops, and let expressions.
        ///
        /// A keyword ref resolves through the manifest to its keyword id, and every
        /// <see cref="KeywordBinding"/> bound to that keyword id is added.
        /// </summary>
        public static void CollectBindingDeps(
            ExpressionNode ast,
            SpreadsheetConfig config,
            KeywordManifest manifest,
            HashSet<string> bindingIdsOut)
        {
            // Any null argument is a silent no-op, so a missing manifest or config yields no
            // dependencies rather than an error.
            if (ast == null || config == null || manifest == null || bindingIdsOut == null)
                return;

            // The visitor writes straight into the caller's set, so repeated calls with the same
            // set accumulate ids across formulas.
            var visitor = new DepCollectorVisitor(config, manifest, bindingIdsOut);
            ast.Accept(visitor);
        }

        /// <summary>
        /// Visitor that records every binding id encountered in a formula AST.
        /// Side effect: returns 0; out-only collection.
        /// </summary>
        private sealed class DepCollectorVisitor : IExpressionVisitor<int>
        {
            private readonly SpreadsheetConfig m_Config;
            private readonly KeywordManifest m_Manifest;
            private readonly HashSet<string> m_Out;

            public DepCollectorVisitor(SpreadsheetConfig config, KeywordManifest manifest, HashSet<string> output)
            {
                m_Config = config;
                m_Manifest = manifest;
                m_Out = output;
            }

            /// <summary>
            /// Literals carry no keyword, so they contribute nothing.
            /// </summary>
            public int VisitLiteral(LiteralNode node) => 0;

            public int VisitKeywordRef(KeywordRefNode node)
            {
                // A ref with no name cannot be resolved and adds no dependency.
                if (node == null || string.IsNullOrEmpty(node.Name))
                    return 0;

                // Resolve manifest keyword id from formula keyword name.
                KeywordEntry ke = m_Manifest.FindByName(node.Name);
                // Names unknown to the manifest are skipped, so a typo in a formula leaves the
                // output with no dependency on that keyword.
                if (ke == null || string.IsNullOrEmpty(ke.Id))
                    return 0;

                // Find any binding bound to this keyword id in the current model.
                if (m_Config.KeywordBindings == null)
                    return 0;

                // One keyword may be bound by several bindings; every one of them is added, not
                // just the first match.
                for (int i = 0; i < m_Config.KeywordBindings.Count; i++)
                {
                    KeywordBinding b = m_Config.KeywordBindings[i];
                    if (b == null) continue;
                    if (string.IsNullOrEmpty(b.BindingId)) continue;
                    // Keyword ids compare ordinally (case-sensitive), unlike the case-insensitive
                    // name set used for parsing.
                    if (!string.Equals(b.KeywordId, ke.Id, StringComparison.Ordinal))
                        continue;

                    m_Out.Add(b.BindingId);
                }

                return 0;
            }

            public int VisitFunctionCall(FunctionCallNode node)
            {
                // Null arguments are skipped individually so one missing argument does not hide
                // references in the others.
                if (node == null || node.Args == null) return 0;
                for (int i = 0; i < node.Args.Count; i++)
                    node.Args[i]?.Accept(this);
                return 0;
            }

            public int VisitBinaryOp(BinaryOpNode node)
            {
                if (node == null) return 0;
                node.Left?.Accept(this);
                node.Right?.Accept(this);
                return 0;
            }

            public int VisitUnaryOp(UnaryOpNode node)
            {
                if (node == null) return 0;
                node.Operand?.Accept(this);
                return 0;
            }

            /// <summary>
            /// Both each let value and the result are walked; a keyword used only inside a let
            /// value is still a dependency.
            /// </summary>
            public int VisitLet(LetNode node)
            {
                if (node == null) return 0;
                if (node.Bindings != null)
                {
                    for (int i = 0; i < node.Bindings.Count; i++)
                    {
                        LetBinding b = node.Bindings[i];
                        b?.Value?.Accept(this);
                    }
                }
                node.Result?.Accept(this);
                return 0;
            }
        }

        /// <summary>
        /// Build a dependency map for each output binding id. The map value is the set
        /// of OTHER binding ids that the output binding's formula references — used to
        /// decide whether a recompute pass should re-evaluate the output binding after
        /// another binding's inner value changes (e.g. via inner-cycling).
        ///
        /// Implementation:
        ///   - Parse the output binding's primary formula (and any cell-formula
        ///     overrides) through an <see cref="ExpressionCache"/>, then walk the AST.
        ///   - When caller supplies an existing <see cref="ExpressionCache"/>, reuse
        ///     pre-parsed ASTs from the cache instead of re-parsing.
        ///
        /// Returned dictionary is keyed by output binding id, with each value being
        /// the set of binding ids the output's formula depends on (excluding the
        /// output binding itself, irrespective of whether it is referenced).
        /// </summary>
        /// <param name="outputBindingIds">Output binding ids to compute the deps for.</param>
        /// <param name="config">Spreadsheet config — used for keyword → binding lookup.</param>
        /// <param name="manifest">Keyword manifest — used for formula keyword name → id lookup.</param>
        /// <param name="cache">Optional pre-built ExpressionCache — reused for parse.</param>
        /// <returns>Per-output dependency map. Empty entry means no deps.</returns>
        public static Dictionary<string, HashSet<string>> BuildDepMap(
            IReadOnlyList<string> outputBindingIds,
            SpreadsheetConfig config,
            KeywordManifest manifest,
            ExpressionCache cache = null)
        {
            // The map is created up front so null inputs still return an empty, non-null
            // dictionary.
            var result = new Dictionary<string, HashSet<string>>();
            if (outputBindingIds == null || config == null || manifest == null)
                return result;

            // Without a shared cache each call parses every formula afresh; passing one in lets
            // repeated builds reuse ASTs.
            if (cache == null)
                cache = new ExpressionCache();

            // The keyword name set is built once per call and passed to every parse.
            HashSet<string> kwNames = CollectKeywordNames(manifest);

            for (int i = 0; i < outputBindingIds.Count; i++)
            {
                string outId = outputBindingIds[i];
                // Empty ids get no entry at all, so callers must not expect one key per input.
                if (string.IsNullOrEmpty(outId))
                    continue;

                var deps = new HashSet<string>();
                // The entry is stored before the binding lookup, so an id with no binding still
                // maps to an empty set.
                result[outId] = deps;

                KeywordBinding outBinding = config.GetBinding(outId);
                if (outBinding == null)
                    continue;

                // Walk the primary formula if any.
                if (!string.IsNullOrEmpty(outBinding.Formula))
                {
                    ParseResult pr = cache.GetOrParse(outBinding.Formula, kwNames);
                    // Formulas that fail to parse add no dependencies instead of failing the whole
                    // map.
                    if (pr.Success)
                        CollectBindingDeps(pr.Expression, config, manifest, deps);
                }

                // Walk per-cell formula overrides (cell-formula columns).
                if (outBinding.CellFormulas != null)
                {
                    for (int j = 0; j < outBinding.CellFormulas.Count; j++)
                    {
                        CellFormulaEntry ce = outBinding.CellFormulas[j];
                        // Empty cell formulas are skipped; all non-empty ones feed the same set as
                        // the primary formula.
                        if (string.IsNullOrEmpty(ce.Formula)) continue;
                        ParseResult pr = cache.GetOrParse(ce.Formula, kwNames);
                        if (pr.Success)
                            CollectBindingDeps(pr.Expression, config, manifest, deps);
                    }
                }

                // Remove self-references — a binding always references itself when
                // its formula matches its own keyword. Self-refs aren't useful deps.
                deps.Remove(outId);
            }

            // Every non-empty input id has an entry; an empty set means no other binding feeds it.
            return result;
        }

        // ---------------------------------------------------------------
        // Topological order helper for the multi-pass aggregator.
        // ---------------------------------------------------------------

        /// <summary>
        /// Simple Kahn's topological sort over the output-binding subset that appears in
        /// <paramref name="outputBindingIds"/>, using <paramref name="depMap"/> as the
        /// in-pass dependency graph (binding A depends on binding B → B must evaluate first).
        ///
        /// When a cycle is detected the remaining bindings are appended in input order and
        /// <paramref name="hasCycle"/> is set to true. Callers should then run additional passes
        /// until convergence rather than relying on a single deterministic ordering.
        /// </summary>
        public static List<string> TopoSort(
            IReadOnlyList<string> outputBindingIds,
            Dictionary<string, HashSet<string>> depMap,
            out bool hasCycle)
        {
            hasCycle = false;

            var result = new List<string>();
            if (outputBindingIds == null || outputBindingIds.Count == 0)
                return result;

            // Dependencies outside the requested ids are ignored, so ordering only considers edges
            // inside this subset.
            var inSubset = new HashSet<string>(outputBindingIds);

            // Build dependency count + adjacency restricted to subset.
            var indeg = new Dictionary<string, int>();
            var adj = new Dictionary<string, List<string>>();

            for (int i = 0; i < outputBindingIds.Count; i++)
            {
                string b = outputBindingIds[i];
                // Duplicate ids in the input get a single node.
                if (!indeg.ContainsKey(b)) indeg[b] = 0;
            }
            for (int i = 0; i < outputBindingIds.Count; i++)
            {
                string bid = outputBindingIds[i];
                // A null map means no edges, so every binding starts at in-degree zero and output
                // keeps input order.
                if (depMap == null) break;
                if (!depMap.TryGetValue(bid, out HashSet<string> deps) || deps == null) continue;
                foreach (string d in deps)
                {
                    if (!inSubset.Contains(d)) continue;
                    if (!adj.TryGetValue(d, out List<string> outs))
                    {
                        outs = new List<string>();
                        adj[d] = outs;
                    }
                    // Edge runs dependency → dependent, so a binding is released only after
                    // everything it reads has been emitted.
                    outs.Add(bid);
                    indeg[bid] = indeg.GetValueOrDefault(bid) + 1;
                }
            }

            var queue = new Queue<string>();
            for (int i = 0; i < outputBindingIds.Count; i++)
            {
                string bid = outputBindingIds[i];
                // Seeding in input order keeps the result stable: independent bindings come out in
                // the order given.
                if (indeg.TryGetValue(bid, out int d) && d == 0)
                    queue.Enqueue(bid);
            }

            var visited = new HashSet<string>();
            while (queue.Count > 0)
            {
                string cur = queue.Dequeue();
                // Guards against a binding being enqueued twice, e.g. when an id appears twice in
                // the input.
                if (!visited.Add(cur)) continue;
                result.Add(cur);
                if (adj.TryGetValue(cur, out List<string> outs))
                {
                    for (int i = 0; i < outs.Count; i++)
                    {
                        string next = outs[i];
                        // In-degree drops once per edge, so a node reaches zero only after all its
                        // in-subset dependencies are emitted.
                        if (!indeg.ContainsKey(next)) continue;
                        indeg[next]--;
                        if (indeg[next] == 0)
                            queue.Enqueue(next);
                    }
                }
            }

            // Cycle detected — append the remainder in input order.
            if (visited.Count < outputBindingIds.Count)
            {
                // Anything not visited is on or behind a cycle; those ids are still returned so no
                // binding is dropped.
                hasCycle = true;
                for (int i = 0; i < outputBindingIds.Count; i++)
                {
                    string bid = outputBindingIds[i];
                    if (!visited.Contains(bid))
                        result.Add(bid);
                }
            }

            return result;
        }

        // ---------------------------------------------------------------
        // Helper — keyword name set from manifest.
        // ---------------------------------------------------------------

        private static HashSet<string> CollectKeywordNames(KeywordManifest manifest)
        {
            // Names are case-insensitive here, so "Fire" and "fire" count as the same keyword name
            // for parsing.
            var set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            if (manifest?.Keywords == null) return set;
            foreach (KeywordEntry k in manifest.Keywords)
                if (!string.IsNullOrEmpty(k?.Name)) set.Add(k.Name);
            return set;
        }
    }
}
