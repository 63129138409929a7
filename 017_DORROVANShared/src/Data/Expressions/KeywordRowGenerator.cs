using System;
using System.Collections.Generic;
using System.Linq;
using DORROVAN.Shared.Models;

namespace DORROVAN.Shared.Data.Expressions
{
    /// <summary>
    /// Pure row-generation engine for card generation.
    /// Inner (.) operators zip (pad by cycling); * cross products.
    /// Hardcoded safety cap of 250 rows.
    /// </summary>
    public static class KeywordRowGenerator
    {
        /// <summary>
        /// This cap applies at every stage: cartesian fold, inner zip, final trim, count estimate
        /// and multi-formula total.
        /// </summary>
        public const int MaxRows = 250;

        /// <summary>
        /// Generates all rows for a formula expression tree.
        /// outputBindingIds: bindings that are output-only — row count driven by the multiplication formula,
        /// and their values are filled from their own SelectedValueIds (cycling if needed).
        /// </summary>
        public static List<GeneratedRow> GenerateAllRows(
            FormulaNode formula,
            SpreadsheetConfig config,
            List<string> outputBindingIds = null,
            KeywordManifest manifest = null)
        {
            if (formula == null || config == null)
                return new List<GeneratedRow>();

            // Expansion already stops at the cap inside products and zips; the trim below is for
            // anything left over.
            List<GeneratedRow> rows = ExpandNode(formula, config, manifest);

            // Apply safety cap
            if (rows.Count > MaxRows)
                rows = rows.GetRange(0, MaxRows);

            // Row keys come only from the formula's input bindings, so they are computed before
            // output columns are added.
            HashSet<string> inputIds = RowIdentity.GetMultiplicationInputBindingIds(new[] { formula });

            for (int i = 0; i < rows.Count; i++)
                rows[i].RowKey = RowIdentity.ComputeRowKey(rows[i].Cells, inputIds);

            // Fill output-only binding columns using cycling
            if (outputBindingIds != null && outputBindingIds.Count > 0)
                FillOutputColumns(rows, outputBindingIds, config, manifest);

            // Evaluate computed column formulas and cell formulas against each generated row
            if (manifest != null)
            {
                var columnsToEval = new List<string>();
                // Leaf bindings with cell formulas or computed values are evaluated before
                // output-only columns, in formula order.
                CollectCellFormulaBindingIds(formula, config, columnsToEval);
                if (outputBindingIds != null)
                    foreach (string id in outputBindingIds)
                        if (!string.IsNullOrEmpty(id) && !columnsToEval.Contains(id))
                            columnsToEval.Add(id);
                if (columnsToEval.Count > 0)
                    ComputedColumnEvaluator.EvaluateComputedColumns(rows, columnsToEval, config, manifest);
            }

            return rows;
        }

        /// <summary>
        /// Convenience overload: generates rows for all formulas in a deck template's CardGenerationFormulas.
        /// </summary>
        public static List<GeneratedRow> GenerateAllRows(DeckTemplateEntry template, KeywordManifest manifest = null)
        {
            if (template == null)
                return new List<GeneratedRow>();

            SpreadsheetConfig config = template.SpreadsheetConfig;
            if (config == null)
                return new List<GeneratedRow>();

            List<GeneratedRow> allRows = new List<GeneratedRow>();

            if (template.CardGenerationFormulas != null)
            {
                foreach (FormulaNode formula in template.CardGenerationFormulas)
                {
                    // Per-formula output bindings are not passed here, so only formula columns and
                    // their cell formulas are filled.
                    List<GeneratedRow> rows = GenerateAllRows(formula, config, null, manifest);
                    allRows.AddRange(rows);
                    // The total across all formulas is capped, so later formulas are skipped once
                    // 250 rows are reached.
                    if (allRows.Count >= MaxRows)
                    {
                        allRows = allRows.GetRange(0, MaxRows);
                        break;
                    }
                }
            }

            return allRows;
        }

        /// <summary>
        /// Returns the count of rows a formula will generate without building the full row objects.
        /// </summary>
        public static int CountRows(FormulaNode formula, SpreadsheetConfig config)
        {
            if (formula == null || config == null) return 0;
            // The count skips leaves with no selected values, as expansion does, so it matches the
            // rows built before output filling.
            return CountNode(formula, config);
        }

        // ---------------------------------------------------------------
        // Private: node expansion
        // ---------------------------------------------------------------

        private static List<GeneratedRow> ExpandNode(FormulaNode node, SpreadsheetConfig config, KeywordManifest manifest = null)
        {
            if (node == null) return new List<GeneratedRow>();

            if (node.Type == FormulaNodeType.Attribute)
                return ExpandLeaf(node, config, manifest);

            // Group node
            var childRowSets = new List<List<GeneratedRow>>();
            if (node.Children != null)
            {
                foreach (FormulaNode child in node.Children)
                {
                    List<GeneratedRow> childRows = ExpandNode(child, config, manifest);
                    // Children that yield no rows are dropped, so an empty binding does not zero
                    // out a product.
                    if (childRows.Count > 0)
                        childRowSets.Add(childRows);
                }
            }

            if (childRowSets.Count == 0) return new List<GeneratedRow>();
            // One remaining child is returned as is, without zipping or crossing.
            if (childRowSets.Count == 1) return childRowSets[0];

            if (node.Operator == FormulaOperator.Inner)
                return InnerZipCycle(childRowSets);
            else
                return CartesianProduct(childRowSets);
        }

        /// <summary>
        /// Expands a leaf node into one row per selected value of its binding.
        /// </summary>
        private static List<GeneratedRow> ExpandLeaf(FormulaNode node, SpreadsheetConfig config, KeywordManifest manifest = null)
        {
            KeywordBinding binding = config.GetBinding(node.BindingId);
            // A leaf whose binding is missing contributes no rows and is dropped by its parent
            // group.
            if (binding == null) return new List<GeneratedRow>();

            // Collect selected value ids
            var valueIds = binding.SelectedValueIds;
            if (valueIds == null || valueIds.Count == 0)
                return new List<GeneratedRow>(); // skip binding with no values selected

            var rows = new List<GeneratedRow>(valueIds.Count);
            for (int i = 0; i < valueIds.Count; i++)
            {
                var row = new GeneratedRow();
                // A leaf row holds a single cell keyed by its binding id.
                row.Cells[node.BindingId] = new CellValue
                {
                    BindingId      = node.BindingId,
                    KeywordValueId = valueIds[i],
                    InnerCycled    = false,
                    OutputCycled   = false,
                };
                rows.Add(row);
            }
            return rows;
        }

        /// <summary>
        /// Inner operator: pad shorter sets by cycling, stop at max child length.
        /// If A=[a0..a6] and B=[b0,b1], generates [a0b0,a1b1,...,a6b0].
        /// </summary>
        private static List<GeneratedRow> InnerZipCycle(List<List<GeneratedRow>> childRowSets)
        {
            if (childRowSets.Count == 0) return new List<GeneratedRow>();

            // Find max count
            int maxCount = 0;
            foreach (var set in childRowSets)
                if (set.Count > maxCount) maxCount = set.Count;

            if (maxCount == 0) return new List<GeneratedRow>();
            // Zips with more than 250 entries are cut at the cap.
            if (maxCount > MaxRows) maxCount = MaxRows;

            var result = new List<GeneratedRow>(maxCount);
            for (int i = 0; i < maxCount; i++)
            {
                var row = new GeneratedRow();
                foreach (var set in childRowSets)
                {
                    if (set.Count == 0) continue;
                    // Shorter sets repeat from the start: with 7 and 2 rows, row 5 takes B index 1
                    // and row 6 takes B index 0.
                    int src = i % set.Count;           // cycle: mark if wrapped
                    // Once a set has wrapped, every later row from it is marked cycled, including
                    // already-cycled nested values.
                    bool wrapped = (i >= set.Count);
                    foreach (var kv in set[src].Cells)
                        row.Cells[kv.Key] = new CellValue
                        {
                            BindingId      = kv.Value.BindingId,
                            KeywordValueId = kv.Value.KeywordValueId,
                            InnerCycled    = kv.Value.InnerCycled || wrapped,
                            OutputCycled   = false,
                        };
                }
                result.Add(row);
            }
            return result;
        }

        /// <summary>
        /// Cartesian product: multiplies all child row counts together.
        /// </summary>
        private static List<GeneratedRow> CartesianProduct(List<List<GeneratedRow>> groups)
        {
            if (groups.Count == 0) return new List<GeneratedRow>();

            // Fold left across all groups
            var result = new List<GeneratedRow>();

            // Seed with a single empty row
            result.Add(new GeneratedRow { CartesianBlockIndex = 0 });

            for (int g = 0; g < groups.Count; g++)
            {
                var group = groups[g];
                // This never triggers from ExpandNode, which drops empty child sets, but any empty
                // group would empty the product.
                if (group.Count == 0) return new List<GeneratedRow>();

                var newResult = new List<GeneratedRow>();
                for (int ri = 0; ri < result.Count; ri++)
                {
                    var existing = result[ri];
                    for (int gi = 0; gi < group.Count; gi++)
                    {
                        // The block index is the first group's value index and is inherited by all
                        // rows built from it; e.g. with A=[a0,a1] and B=[b0,b1,b2], rows a1·b* get
                        // block 1.
                        var merged = new GeneratedRow { CartesianBlockIndex = g == 0 ? gi : existing.CartesianBlockIndex };
                        foreach (var kv in existing.Cells)
                            merged.Cells[kv.Key] = kv.Value;
                        foreach (var kv in group[gi].Cells)
                            merged.Cells[kv.Key] = kv.Value;
                        newResult.Add(merged);

                        // Stopping at 250 mid-fold ends this group's crossing, and later groups
                        // still fold into the kept rows; e.g. 20×20 stops after 12½ A values.
                        if (newResult.Count >= MaxRows)
                        {
                            ri = result.Count; // hard cap inside fold
                            break;
                        }
                    }
                }
                result = newResult;
            }

            return result;
        }

        /// <summary>
        /// Fills output-only binding columns using cycling from their own SelectedValueIds.
        /// Output columns are filled after the multiplication rows,
        /// cycling through their selected values.
        /// </summary>
        private static void FillOutputColumns(
            List<GeneratedRow> rows,
            List<string> outputBindingIds,
            SpreadsheetConfig config,
            KeywordManifest manifest = null)
        {
            int n = rows.Count;
            if (n == 0) return;

            foreach (string bindingId in outputBindingIds)
            {
                if (string.IsNullOrEmpty(bindingId)) continue;
                KeywordBinding binding = config.GetBinding(bindingId);
                if (binding == null) continue;

                // Computed columns have no selected values — evaluated later
                if (binding.IsComputed) continue;

                // Resolve value list: prefer SelectedValueIds, fall back to manifest all-values
                var valueIds = binding.SelectedValueIds;
                if (valueIds == null || valueIds.Count == 0)
                {
                    if (manifest != null)
                    {
                        // With no selection, every value the manifest lists for the keyword is
                        // cycled, in manifest order.
                        KeywordEntry kwEntry = manifest.GetKeyword(binding.KeywordId);
                        if (kwEntry?.Values != null && kwEntry.Values.Count > 0)
                        {
                            valueIds = new List<string>(kwEntry.Values.Count);
                            foreach (KeywordValue kv in kwEntry.Values)
                                valueIds.Add(kv.Id);
                        }
                    }
                    // A binding with no values anywhere leaves its column unset in every row.
                    if (valueIds == null || valueIds.Count == 0) continue;
                }

                for (int i = 0; i < n; i++)
                {
                    // With 3 values over 8 rows the pattern is v0 v1 v2 v0 v1 v2 v0 v1; rows 3 to
                    // 7 are marked output-cycled.
                    int src = i % valueIds.Count;
                    rows[i].Cells[bindingId] = new CellValue
                    {
                        BindingId      = bindingId,
                        KeywordValueId = valueIds[src],
                        InnerCycled    = false,
                        OutputCycled   = i >= valueIds.Count,
                    };
                }
            }
        }

        // ---------------------------------------------------------------
        // Private: count estimation (no row allocation)
        // ---------------------------------------------------------------

        private static int CountNode(FormulaNode node, SpreadsheetConfig config)
        {
            if (node == null) return 0;

            if (node.Type == FormulaNodeType.Attribute)
            {
                KeywordBinding b = config.GetBinding(node.BindingId);
                // Uses only selected values; unlike output filling there is no fallback to all
                // manifest values.
                return b?.SelectedValueIds?.Count ?? 0;
            }

            if (node.Children == null || node.Children.Count == 0) return 0;

            var childCounts = new List<int>();
            foreach (FormulaNode child in node.Children)
            {
                int c = CountNode(child, config);
                if (c > 0) childCounts.Add(c);
            }

            if (childCounts.Count == 0) return 0;

            if (node.Operator == FormulaOperator.Outer)
            {
                // Cartesian: multiply all
                long product = 1;
                foreach (int c in childCounts)
                {
                    product *= c;
                    // The running product is checked each step, so large counts return 250 early
                    // without overflowing.
                    if (product > MaxRows) return MaxRows;
                }
                return (int)Math.Min(product, MaxRows);
            }
            else
            {
                // Inner zip: max
                return Math.Min(childCounts.Max(), MaxRows);
            }
        }

        /// <summary>
        /// Recursively collects the binding ids of leaf nodes whose bindings have cell formulas
        /// or are computed columns.
        /// </summary>
        private static void CollectCellFormulaBindingIds(FormulaNode node, SpreadsheetConfig config, List<string> dest)
        {
            if (node == null || config == null) return;
            if (node.Type == FormulaNodeType.Attribute && !string.IsNullOrEmpty(node.BindingId))
            {
                var b = config.GetBinding(node.BindingId);
                // Only bindings reached as leaves of this formula are collected; duplicates are
                // skipped to keep evaluation single.
                if (b != null && (b.HasCellFormulas || b.IsComputed))
                {
                    if (!dest.Contains(node.BindingId))
                        dest.Add(node.BindingId);
                }
            }
            if (node.Children != null)
                foreach (FormulaNode child in node.Children)
                    CollectCellFormulaBindingIds(child, config, dest);
        }
    }
}
