/*
 * Checks a template's computed bindings against a keyword manifest and returns every problem
 * found, each tagged with its binding. ValidateFormulas collects all manifest keyword names plus
 * "Quantity" as the names that exist. It seeds a growing set of already-available names from
 * "Quantity" and from the generation tree's Attribute leaves. It then walks KeywordBindings in
 * list order: input bindings only add their keyword name, while each computed formula is parsed,
 * scanned by two tree walkers (plain references and lookup-function targets), checked against both
 * sets, and then adds its own name. Levenshtein distance supplies "did you mean" suggestions.
 */
using System;
using System.Collections.Generic;

namespace DORROVAN.Shared.Data.Expressions
{
    /// <summary>
    /// Static formula validation. Walks a template's FormulaNode tree,
    /// validates each formula, and reports errors. Runs in dependency
    /// order — forward refs are caught as errors.
    /// </summary>
    public static class ExpressionValidator
    {
        /// <summary>
        /// One reported problem: the owning binding, the formula text as stored (possibly null),
        /// and the parse or check error. A single binding can produce several entries, one per
        /// failing name.
        /// </summary>
        public struct ValidationError
        {
            public string BindingId;
            public string Formula;
            public ExpressionError Error;

            public ValidationError(string bindingId, string formula, ExpressionError error)
            {
                BindingId = bindingId;
                Formula = formula;
                Error = error;
            }
        }

        /// <summary>
        /// Validate all computed bindings in a template.
        /// </summary>
        public static List<ValidationError> ValidateFormulas(
            DORROVAN.Shared.Models.DeckTemplateEntry template, KeywordManifest manifest)
        {
            var errors = new List<ValidationError>();
            // A missing template, spreadsheet config or manifest returns an empty list, the same
            // result as a template with no errors.
            if (template?.SpreadsheetConfig == null || manifest == null)
                return errors;

            var config = template.SpreadsheetConfig;

            // Build set of all value names in the manifest (for ref resolution)
            var allValueNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            if (manifest.Keywords != null)
            {
                // Names are compared case-insensitively, so "color" in a formula matches a keyword
                // named "Color". Null entries and unnamed keywords are skipped.
                foreach (var kw in manifest.Keywords)
                {
                    if (!string.IsNullOrEmpty(kw?.Name))
                        allValueNames.Add(kw.Name);
                }
            }
            // Because Quantity is in both sets, it can never be reported as unknown or as a
            // forward reference.
            allValueNames.Add("Quantity"); // always available

            // Build set of known binding IDs
            var knownBindingIds = new HashSet<string>(StringComparer.Ordinal);

            // Build pre-assigned names set (names available before any formula evaluates)
            var preAssignedNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            preAssignedNames.Add("Quantity");

            // Input bindings: can reference upstream catalog values from the start
            if (template.CardGenerationFormulas != null)
            {
                // Keywords reached through the generation tree count as available before any
                // binding is visited, even when their binding appears later in KeywordBindings.
                foreach (var node in template.CardGenerationFormulas)
                    CollectInputKeywordNames(node, config, manifest, preAssignedNames);
            }

            // Computed bindings: basic ref check + forward reference detection
            if (config.KeywordBindings != null)
            {
                // List order is the evaluation order being checked: a name becomes available only
                // once its binding has been visited, so a formula may use names from earlier
                // bindings but not from later ones.
                foreach (var binding in config.KeywordBindings)
                {
                    if (binding == null) continue;

                    if (!binding.IsComputed)
                    {
                        // Input binding — catalog values become available immediately
                        var sourceKeyword = manifest.GetKeyword(binding.KeywordId);
                        // Input bindings are never parsed; only their keyword name is recorded.
                        if (sourceKeyword != null && !string.IsNullOrEmpty(sourceKeyword.Name))
                            preAssignedNames.Add(sourceKeyword.Name);
                        knownBindingIds.Add(binding.BindingId);
                        continue;
                    }

                    // Parse
                    var result = ExpressionParser.TryParse(
                        binding.Formula ?? string.Empty, allValueNames);
                    // A null formula is parsed as empty text. On failure only the parse error is
                    // reported, but the binding's keyword name is still marked available, so later
                    // formulas that use it do not also get forward-reference errors.
                    if (!result.Success)
                    {
                        errors.Add(new ValidationError(binding.BindingId,
                            binding.Formula, result.Error));
                        knownBindingIds.Add(binding.BindingId);
                        var errKw = manifest.GetKeyword(binding.KeywordId);
                        if (errKw != null) preAssignedNames.Add(errKw.Name);
                        continue;
                    }

                    // Unknown names and forward references
                    var refs = CollectKeywordRefs(result.Expression);
                    // Each name is reported at most once per binding, because the set ignores case
                    // and duplicates. A name absent from the manifest gets UnknownRef with up to
                    // three suggestions; a known name that is not yet available gets ForwardRef. A
                    // formula naming its own keyword also gets ForwardRef, unless that name was
                    // already available, since its own name is added only after these checks.
                    foreach (var refName in refs)
                    {
                        if (!allValueNames.Contains(refName))
                        {
                            var similars = FindSimilarNames(refName, allValueNames);
                            errors.Add(new ValidationError(binding.BindingId,
                                binding.Formula, ExpressionError.UnknownRef(refName, similars)));
                        }
                        else if (!preAssignedNames.Contains(refName))
                        {
                            // It exists but is only computed later — forward ref
                            errors.Add(new ValidationError(binding.BindingId,
                                binding.Formula, ExpressionError.ForwardRef(refName)));
                        }
                    }

                    // Catch INDEX/MATCH/POOL_SIZE/SEL_SIZE targeting
                    // unknown keyword names. These refs use BareWordMode.TargetRef
                    // and bypass keyword resolution, so the ref walk above
                    // never sees them.
                    var indexTargets = CollectIndexTargets(result.Expression);
                    // Targets are checked for existence only, not availability, so a target whose
                    // binding comes later raises no forward-reference error.
                    foreach (var targetName in indexTargets)
                    {
                        if (!allValueNames.Contains(targetName))
                        {
                            var similars = FindSimilarNames(targetName, allValueNames);
                            errors.Add(new ValidationError(binding.BindingId,
                                binding.Formula, ExpressionError.UnknownRef(targetName, similars)));
                        }
                    }

                    // This binding's name is now available for downstream
                    knownBindingIds.Add(binding.BindingId);
                    // The name is added only after every check on this formula, which is what
                    // turns self-references and later-bound names into errors.
                    var kw = manifest.GetKeyword(binding.KeywordId);
                    if (kw != null && !string.IsNullOrEmpty(kw.Name))
                        preAssignedNames.Add(kw.Name);
                }
            }

            return errors;
        }

        // ── AST walker: collect keyword refs from FUNC(Keyword, pos) pattern ──

        private static HashSet<string> CollectKeywordRefs(ExpressionNode node)
        {
            var refs = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            CollectKeywordRefsRecursive(node, refs);
            return refs;
        }

        private static void CollectKeywordRefsRecursive(
            ExpressionNode node, HashSet<string> refs)
        {
            if (node == null) return;

            // Node types other than the five matched in this method add no references.
            if (node is KeywordRefNode kwRef)
            {
                refs.Add(kwRef.Name);
                return;
            }

            if (node is BinaryOpNode binary)
            {
                CollectKeywordRefsRecursive(binary.Left, refs);
                CollectKeywordRefsRecursive(binary.Right, refs);
                return;
            }

            if (node is UnaryOpNode unary)
            {
                CollectKeywordRefsRecursive(unary.Operand, refs);
                return;
            }

            if (node is FunctionCallNode func)
            {
                // For INDEX/MATCH/POOL_SIZE/SEL_SIZE: first arg is a Keyword ref — collect it
                var upper = func.Name?.ToUpperInvariant();
                // The function name is matched case-insensitively. For these four functions the
                // whole first argument is skipped, including anything nested inside it. For
                // INDEX(Color, Level + 1) the refs are {Level}, while Color is left to the target
                // walker.
                if (upper == "INDEX" || upper == "MATCH" || upper == "POOL_SIZE" || upper == "SEL_SIZE")
                {
                    // Skip first arg (it's a valid target ref — will resolve at eval time)
                    for (int i = 1; i < func.Args.Count; i++)
                        CollectKeywordRefsRecursive(func.Args[i], refs);
                }
                else
                {
                    foreach (var arg in func.Args)
                        CollectKeywordRefsRecursive(arg, refs);
                }
                return;
            }

            // For LET, only the bound values and the result are walked; the binding names
            // themselves are not collected.
            if (node is LetNode let)
            {
                foreach (var binding in let.Bindings)
                    CollectKeywordRefsRecursive(binding.Value, refs);
                CollectKeywordRefsRecursive(let.Result, refs);
            }
        }

        // ── AST walker: collect names used as INDEX/MATCH/POOL_SIZE/SEL_SIZE targets ──

        private static HashSet<string> CollectIndexTargets(ExpressionNode node)
        {
            var targets = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            CollectIndexTargetsRecursive(node, targets);
            return targets;
        }

        private static void CollectIndexTargetsRecursive(
            ExpressionNode node, HashSet<string> targets)
        {
            if (node == null) return;

            if (node is FunctionCallNode func)
            {
                var upper = func.Name?.ToUpperInvariant();
                // Only a first argument that is directly a KeywordRefNode counts as a target; any
                // other expression there yields none but is still searched by the loop below.
                // Nested calls are found too: INDEX(Color, INDEX(Size, 1)) yields {Color, Size}.
                if (upper == "INDEX" || upper == "MATCH" || upper == "POOL_SIZE" || upper == "SEL_SIZE")
                {
                    // First arg is the target keyword name — collect it
                    if (func.Args.Count > 0 && func.Args[0] is KeywordRefNode targetRef)
                        targets.Add(targetRef.Name);
                }
                // Recurse into all args (nested functions may have INDEX too)
                foreach (var arg in func.Args)
                    CollectIndexTargetsRecursive(arg, targets);
                return;
            }

            if (node is BinaryOpNode binary)
            {
                CollectIndexTargetsRecursive(binary.Left, targets);
                CollectIndexTargetsRecursive(binary.Right, targets);
                return;
            }

            if (node is UnaryOpNode unary)
            {
                CollectIndexTargetsRecursive(unary.Operand, targets);
                return;
            }

            if (node is LetNode let)
            {
                foreach (var binding in let.Bindings)
                    CollectIndexTargetsRecursive(binding.Value, targets);
                CollectIndexTargetsRecursive(let.Result, targets);
            }
        }

        // ── Collect names from input bindings ──

        private static void CollectInputKeywordNames(
            DORROVAN.Shared.Models.FormulaNode node,
            DORROVAN.Shared.Models.SpreadsheetConfig config,
            KeywordManifest manifest,
            HashSet<string> names)
        {
            // Walks the generation tree depth-first; Attribute nodes are leaves, and their
            // children are not visited.
            if (node == null) return;

            // An Attribute node with an empty BindingId is not treated as a leaf; it falls through
            // and its children are walked.
            if (node.Type == DORROVAN.Shared.Models.FormulaNodeType.Attribute &&
                !string.IsNullOrEmpty(node.BindingId))
            {
                // An unresolved binding or keyword adds nothing, but the node still ends the walk
                // of that branch.
                var binding = config.GetBinding(node.BindingId);
                if (binding != null)
                {
                    var kw = manifest.GetKeyword(binding.KeywordId);
                    if (kw != null && !string.IsNullOrEmpty(kw.Name))
                        names.Add(kw.Name);
                }
                return;
            }

            if (node.Children != null)
            {
                foreach (var child in node.Children)
                    CollectInputKeywordNames(child, config, manifest, names);
            }
        }

        // ── Levenshtein distance for "did you mean?" suggestions ──

        public static string[] FindSimilarNames(string name, HashSet<string> candidates)
        {
            // Empty input or no candidates gives an empty array, never null.
            if (string.IsNullOrEmpty(name) || candidates == null || candidates.Count == 0)
                return Array.Empty<string>();

            // The allowed distance grows with name length, with a floor of 2. "Colr" (4 chars)
            // allows 2 and finds "Color" at distance 1; a 12-character name allows 4.
            int maxDist = Math.Max(2, name.Length / 3);
            var scored = new List<(string name, int dist)>();
            foreach (var c in candidates)
            {
                // Both sides are lowercased, so case differences cost nothing, in line with the
                // case-insensitive name sets.
                int d = LevenshteinDistance(name.ToLowerInvariant(), c.ToLowerInvariant());
                if (d <= maxDist)
                    scored.Add((c, d));
            }

            // Closest names come first and at most three are returned. List.Sort is not stable, so
            // candidates at equal distance have no fixed order.
            scored.Sort((a, b) => a.dist.CompareTo(b.dist));
            var result = new string[Math.Min(scored.Count, 3)];
            for (int i = 0; i < result.Length; i++)
                result[i] = scored[i].name;
            return result;
        }

        /// <summary>
        /// Edit distance with unit cost for insert, delete and substitute. dp[i, j] is the cost of
        /// turning the first i chars of a into the first j chars of b; the first row and column
        /// count pure insertions or deletions. Example: "colr" to "color" costs 1, one insertion.
        /// The table holds (a.Length+1)×(b.Length+1) ints.
        /// </summary>
        private static int LevenshteinDistance(string a, string b)
        {
            // An empty side costs the length of the other side; two empty strings give 0.
            if (string.IsNullOrEmpty(a)) return b?.Length ?? 0;
            if (string.IsNullOrEmpty(b)) return a.Length;

            var dp = new int[a.Length + 1, b.Length + 1];
            for (int i = 0; i <= a.Length; i++) dp[i, 0] = i;
            for (int j = 0; j <= b.Length; j++) dp[0, j] = j;

            for (int i = 1; i <= a.Length; i++)
            {
                for (int j = 1; j <= b.Length; j++)
                {
                    int cost = a[i - 1] == b[j - 1] ? 0 : 1;
                    // Each cell takes the cheapest of: deleting from a, inserting from b, or
                    // matching or substituting the current characters.
                    dp[i, j] = Math.Min(
                        Math.Min(dp[i - 1, j] + 1, dp[i, j - 1] + 1),
                        dp[i - 1, j - 1] + cost);
                }
            }
            return dp[a.Length, b.Length];
        }
    }
}
