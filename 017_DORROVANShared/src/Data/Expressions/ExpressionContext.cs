using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using DORROVAN.Shared.Models;

namespace DORROVAN.Shared.Data.Expressions
{
    /// <summary>
    /// Dual context for expression evaluation.
    /// Two access paths: generated row (live values) and deck state (references, manifest).
    /// Merge is one-directional: manifest is source of truth.
    /// </summary>
    public class ExpressionContext
    {
        /// <summary>
        /// The generated row being evaluated — resolves keyword refs by generation-time
        /// KeywordValueId mapping.
        /// </summary>
        public GeneratedRow Row;

        /// <summary>Zero-based row index.</summary>
        public int RowIndex;

        /// <summary>Total rows in this generation.</summary>
        public int TotalRows;

        /// <summary>Row quantity (from count column or bag quantity). Default 1.</summary>
        public int RowQuantity = 1;

        /// <summary>
        /// Computed cell values resolved so far in evaluation order.
        /// Key: output binding column identity (OutputId). Value: evaluated result.
        /// This chains computed columns with no reading-order restriction.
        /// </summary>
        public Dictionary<string, ExpressionValue> ComputedValues = new Dictionary<string, ExpressionValue>();

        /// <summary>Config for looking up bindings by name.</summary>
        public SpreadsheetConfig Config;

        /// <summary>Manifest for looking up keyword entries by name.</summary>
        public KeywordManifest Manifest;

        // ── Temporary LET scope ──
        private readonly Stack<Dictionary<string, ExpressionValue>> m_LetBindingStack =
            new Stack<Dictionary<string, ExpressionValue>>();
        /// <summary>
        /// If the stack is empty, a scope is created here. Without an earlier PushLetScope, the
        /// later PopLetBindings would remove that implicit scope.
        /// </summary>
        public void PushLetBinding(string name, ExpressionValue value)
        {
            if (m_LetBindingStack.Count == 0 || m_LetBindingStack.Peek() == null)
                m_LetBindingStack.Push(new Dictionary<string, ExpressionValue>(StringComparer.OrdinalIgnoreCase));
                
            // Assigning a name that already exists in the same scope overwrites it, so the last
            // binding with that name wins.
            m_LetBindingStack.Peek()[name] = value;
        }

        public void PopLetBindings()
        {
            if (m_LetBindingStack.Count > 0)
                m_LetBindingStack.Pop();
        }

        /// <summary>
        /// Each LET evaluation pushes exactly one scope and must pop it again, or its bindings
        /// would leak into later references.
        /// </summary>
        public void PushLetScope()
        {
            m_LetBindingStack.Push(new Dictionary<string, ExpressionValue>(StringComparer.OrdinalIgnoreCase));
        }

        public bool TryResolveLetBinding(string name, out ExpressionValue value)
        {
            // The stack enumerates from the innermost scope outward, so inner LET names shadow
            // outer ones.
            foreach (var scope in m_LetBindingStack)
            {
                if (scope != null && scope.TryGetValue(name, out value))
                    return true;
            }
            value = default;
            return false;
        }

        /// <summary>
        /// Resolve a keyword reference by keyword name and generated row.
        /// </summary>
        /// <param name="keywordName">Keyword entry name.</param>
        /// <param name="accessor">Optional accessor (.label, .index), null for automatic.</param>
        public ExpressionValue ResolveKeywordRef(string keywordName, string accessor)
        {
            // 1. Special case: Quantity — returns RowQuantity
            if (string.Equals(keywordName, "Quantity", StringComparison.OrdinalIgnoreCase))
                return ExpressionValue.FromNumber(RowQuantity);

            // Quantity is answered before this check, so it still resolves when there is no row,
            // config or manifest.
            if (Row == null || Config == null || Manifest == null)
                return ExpressionValue.Error(ExpressionError.MissingRef(keywordName));

            // 2. Check Row.Cells first — generated values (authoritative for non-computed)
            foreach (var kvp in Row.Cells)
            {
                string bindingId = kvp.Key;
                var cell = kvp.Value;
                var binding = Config.GetBinding(bindingId);
                if (binding == null) continue;

                var keyword = Manifest.GetKeyword(binding.KeywordId);
                if (keyword == null) continue;

                if (!string.Equals(keyword.Name, keywordName, StringComparison.OrdinalIgnoreCase))
                    continue;

                // A computed cell marked null yields null, not an error.
                if (cell.IsComputed && cell.IsNull)
                    return ExpressionValue.Null();

                // Raw-as-value: resolve from computed raw, not from keyword pool
                if (cell.IsComputed && cell.KeywordValueId == null)
                {
                    // A cell whose own formula failed passes its error on, not its error text.
                    if (!string.IsNullOrEmpty(cell.ErrorCode))
                        return ExpressionValue.Error(new ExpressionError(cell.ErrorCode, cell.ComputedRaw, cell.ComputedLabel ?? cell.ComputedRaw));
                    string computedRaw = cell.ComputedRaw ?? "";
                    return ResolveAccessor(accessor, computedRaw, computedRaw, 0);
                }
                
                // A generated cell with no value id counts as empty.
                if (string.IsNullOrEmpty(cell.KeywordValueId))
                    return ExpressionValue.Null();

                // An id that is no longer in the keyword's pool is reported as stale, so it is not
                // silently treated as empty.
                var kVal = keyword.GetValue(cell.KeywordValueId);
                if (kVal == null)
                    return ExpressionValue.Error(ExpressionError.StaleRef(keywordName));

                int indexInSelection = FindIndexInSelection(binding, cell.KeywordValueId);
                return ResolveAccessor(accessor, kVal.Raw, kVal.Label, indexInSelection);
            }

            // 3. Check ComputedValues — keyword of previously evaluated computed columns
            foreach (var kvp in ComputedValues)
            {
                string bindingId = kvp.Key;
                var binding = Config.GetBinding(bindingId);
                if (binding == null) continue;

                var keyword = Manifest.GetKeyword(binding.KeywordId);
                if (keyword == null) continue;

                if (!string.Equals(keyword.Name, keywordName, StringComparison.OrdinalIgnoreCase))
                    continue;

                var val = kvp.Value;
                if (val.IsNull)
                    return ExpressionValue.Null();
                if (val.IsError)
                    return val;

                if (val.Kind == ExpressionValueKind.KeywordValue && val.KVValue != null)
                    return ResolveAccessor(accessor, val.KVValue.Raw, val.KVValue.Label, 0);

                string raw = val.AsString();
                return ResolveAccessor(accessor, raw, raw, 0);
            }

            // 4. Fall back to deck state — keyword for non-computed, non-generated keywords
            //    (e.g. template refs to keywords not in any output column)
            if (Config != null && Config.KeywordBindings != null)
            {
                foreach (var binding in Config.KeywordBindings)
                {
                    if (binding == null || string.IsNullOrEmpty(binding.KeywordId))
                        continue;
                    if (binding.SelectedValueIds == null || binding.SelectedValueIds.Count == 0)
                        continue;

                    var keyword = Manifest.GetKeyword(binding.KeywordId);
                    if (keyword == null) continue;

                    if (string.Equals(keyword.Name, keywordName, StringComparison.OrdinalIgnoreCase))
                    {
                        // Index through the selected values with wrap-around
                        int selIndex = RowIndex % binding.SelectedValueIds.Count;
                        string selectedId = binding.SelectedValueIds[selIndex];
                        if (string.IsNullOrEmpty(selectedId))
                            return ExpressionValue.Null(); // EMPTY sentinel

                        var kVal = keyword.GetValue(selectedId);
                        if (kVal == null)
                            return ExpressionValue.Error(ExpressionError.StaleRef(keywordName));

                        int indexInSelection = selIndex + 1; // 1-based
                        return ResolveAccessor(accessor, kVal.Raw, kVal.Label, indexInSelection);
                    }
                }
            }

            // Check if keyword exists in any manifest bundle but not bound to this scope
            bool foundInManifest = false;
            // The manifest is searched only to choose between two error messages, not to resolve a
            // value.
            if (Manifest.Keywords != null)
            {
                foreach (var kw in Manifest.Keywords)
                {
                    if (kw != null && kw.Name != null && string.Equals(kw.Name, keywordName, StringComparison.OrdinalIgnoreCase))
                    {
                        foundInManifest = true;
                        break;
                    }
                }
            }

            string errTip;
            string errMessage;
            
            if (foundInManifest)
            {
                errMessage = $"Keyword '{keywordName}' exists but is not bound to this template";
                errTip = "Add it to the deck's formula tree so it appears as a column";
            }
            else
            {
                var sb = new System.Text.StringBuilder("Available keywords: ");
                int count = 0;
                if (Manifest.Keywords != null)
                {
                    foreach (var kw in Manifest.Keywords)
                    {
                        if (kw != null && kw.Name != null)
                        {
                            if (count > 0) sb.Append(", ");
                            sb.Append(kw.Name);
                            // The tip lists at most ten names and appends "..." when there are
                            // more.
                            if (++count >= 10) { sb.Append("..."); break; }
                        }
                    }
                }
                if (count == 0) sb.Append("(none)");
                
                errMessage = $"Keyword '{keywordName}' not found";
                errTip = sb.ToString();
            }

            // Not found — produce descriptive error with available keywords
            return ExpressionValue.Error(new ExpressionError(
                ExpressionError.ERR_UNKNOWN_REF, "Unknown",
                errMessage,
                null, errTip));
        }

        private static ExpressionValue ResolveAccessor(string accessor, string raw, string label, int indexInSelection)
        {
            // Accessors other than label and index, including "raw", fall through to the automatic
            // raw value.
            if (string.Equals(accessor, "label", StringComparison.OrdinalIgnoreCase))
                return ExpressionValue.FromString(label ?? raw ?? "");
            if (string.Equals(accessor, "index", StringComparison.OrdinalIgnoreCase))
                return ExpressionValue.FromNumber(indexInSelection);
            // Auto: resolve from raw value
            return ExpressionValue.Auto(raw);
        }

        /// <summary>Index into keyword pool by 1-based position with wrap-around.</summary>
        public ExpressionValue IndexKeywordPool(string keywordName, int index)
        {
            // Zero and negative indexes return empty instead of wrapping.
            if (index <= 0)
                return ExpressionValue.Null(); // EMPTY sentinel

            if (Manifest == null)
                return ExpressionValue.Error(ExpressionError.UnknownRef(keywordName));

            var entry = Manifest.FindByName(keywordName);
            if (entry == null)
                return ExpressionValue.Error(ExpressionError.UnknownRef(keywordName));

            if (entry.Values == null || entry.Values.Count == 0)
                return ExpressionValue.Error(ExpressionError.EmptyPool(keywordName));

            // Wrap-around: 1-based index into zero-based pool
            int poolSize = entry.Values.Count;
            // The extra + poolSize keeps the result non-negative. For example, index 5 in a pool
            // of 3 gives (4 % 3 + 3) % 3 = 1.
            int zeroIdx = ((index - 1) % poolSize + poolSize) % poolSize;
            return ExpressionValue.FromKeywordValue(entry.Values[zeroIdx]);
        }

        private static int FindIndexInSelection(KeywordBinding binding, string keywordValueId)
        {
            if (binding?.SelectedValueIds == null || string.IsNullOrEmpty(keywordValueId))
                return 0;

            int idx = binding.SelectedValueIds.IndexOf(keywordValueId);
            // A value that is not in the selection gives 0, which is the same result as having no
            // selection.
            return idx >= 0 ? idx + 1 : 0; // 1-based, 0 = unknown
        }
    }
}
