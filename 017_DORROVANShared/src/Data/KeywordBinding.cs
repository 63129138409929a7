using System;
using System.Collections.Generic;

namespace DORROVAN.Shared.Data
{
    /// <summary>
    /// Per-card-record keyword value selection. One per keyword the user has
    /// checked from the shared manifest. Mirrors engine-side KeywordMapStore entries.
    /// Keyword binding serialized per record per page.
    /// </summary>
    public class KeywordBinding
    {
        /// <summary>
        /// Stable ID for addressing this binding (required by cell-formula targeting).
        /// </summary>
        public string BindingId = "";

        /// <summary>Manifest KeywordEntry.Id this binding belongs to.</summary>
        public string KeywordId;

        /// <summary>
        /// User-typed raw input string, e.g. "Blue, Green" or "a:2".
        /// Null/empty means this binding has not been configured yet.
        /// </summary>
        public string RawInput;

        /// <summary>
        /// Optional spreadsheet formula. When set, the value is computed at finalization.
        /// Overrides the literal RawInput. Examples: "D4", "IF(A2=1,Blue,Red)"
        /// </summary>
        public string Formula;

        /// <summary>
        /// Per-cell formula overrides keyed by row index.
        /// When a row has no cell formula, falls back to the binding-level Formula.
        /// </summary>
        public List<CellFormulaEntry> CellFormulas;

        /// <summary>True when this binding has a formula that needs evaluation.</summary>
        public bool IsComputed => !string.IsNullOrEmpty(Formula);

        /// <summary>True when this binding has any per-cell formulas.</summary>
        public bool HasCellFormulas => CellFormulas is { Count: > 0 };

        /// <summary>Get the cell-level formula for a given row index, or null if not found.</summary>
        public string GetCellFormula(int rowIndex)
        {
            // With no row key, only legacy entries that have an empty RowKey can match, by row
            // index.
            return GetCellFormulaForRow(rowIndex, null);
        }

        /// <summary>
        /// Get the cell-level formula for a row, keyed by stable RowKey when available.
        /// Falls back to positional index for legacy entries.
        /// </summary>
        public string GetCellFormulaForRow(int rowIndex, string rowKey)
        {
            // Returns null both when there are no cell formulas and when no row matches. The
            // caller then falls back to the binding-level Formula.
            if (CellFormulas == null) return null;

            // Key-based lookup first (preferred — survives insert/delete)
            if (!string.IsNullOrEmpty(rowKey))
            {
                // When a row key is given, an entry with that key takes priority over a legacy
                // entry at the same index.
                for (var i = 0; i < CellFormulas.Count; i++)
                {
                    if (string.Equals(CellFormulas[i].RowKey, rowKey, StringComparison.Ordinal))
                        return CellFormulas[i].Formula;
                }
            }

            // Positional fallback for legacy entries without RowKey
            for (var i = 0; i < CellFormulas.Count; i++)
            {
                // Entries that have a RowKey never match by index, so inserting or deleting rows
                // cannot pick up the wrong keyed formula.
                if (string.IsNullOrEmpty(CellFormulas[i].RowKey) && CellFormulas[i].RowIndex == rowIndex)
                    return CellFormulas[i].Formula;
            }

            return null;
        }

        /// <summary>Set or clear a per-cell formula. Pass null/empty to clear.</summary>
        public void SetCellFormula(int rowIndex, string formula)
        {
            SetCellFormulaForRow(rowIndex, null, formula);
        }

        /// <summary>Set or clear a per-cell formula keyed by stable RowKey.</summary>
        public void SetCellFormulaForRow(int rowIndex, string rowKey, string formula)
        {
            bool hasKey = !string.IsNullOrEmpty(rowKey);

            // A null or empty formula means clear. Every match is removed, both the keyed entry
            // and any legacy entry at the same index, so no stale formula is left behind.
            if (string.IsNullOrEmpty(formula))
            {
                if (CellFormulas == null) return;
                // The loop runs backwards so RemoveAt does not shift entries that have not been
                // checked yet.
                for (var i = CellFormulas.Count - 1; i >= 0; i--)
                {
                    var isMatch = (hasKey && string.Equals(CellFormulas[i].RowKey, rowKey, StringComparison.Ordinal))
                              || (string.IsNullOrEmpty(CellFormulas[i].RowKey) && CellFormulas[i].RowIndex == rowIndex);
                    if (isMatch) CellFormulas.RemoveAt(i);
                }
                return;
            }

            CellFormulas ??= new List<CellFormulaEntry>();
            // Only the first match is replaced, and the replacement always takes the new key. A
            // legacy entry that matches becomes a keyed one; with no match, a new entry is
            // appended.
            for (var i = 0; i < CellFormulas.Count; i++)
            {
                var isMatch = (hasKey && string.Equals(CellFormulas[i].RowKey, rowKey, StringComparison.Ordinal))
                          || (string.IsNullOrEmpty(CellFormulas[i].RowKey) && CellFormulas[i].RowIndex == rowIndex);
                if (isMatch)
                {
                    CellFormulas[i] = new CellFormulaEntry { RowIndex = rowIndex, RowKey = rowKey, Formula = formula };
                    return;
                }
            }
            CellFormulas.Add(new CellFormulaEntry { RowIndex = rowIndex, RowKey = rowKey, Formula = formula });
        }

        /// <summary>
        /// Backfill RowKey on all CellFormulas that don't have one, using the provided resolver.
        /// Returns the number of entries upgraded.
        /// </summary>
        public int UpgradeCellFormulaRowKeys(Func<int, string> rowKeyForIndex)
        {
            // Returns 0 and changes nothing when there are no entries or no resolver.
            if (CellFormulas == null || rowKeyForIndex == null) return 0;
            var upgraded = 0;
            for (var i = 0; i < CellFormulas.Count; i++)
            {
                if (string.IsNullOrEmpty(CellFormulas[i].RowKey))
                {
                    // If the resolver returns null or empty, that entry stays legacy and is not
                    // counted in the total.
                    var key = rowKeyForIndex(CellFormulas[i].RowIndex);
                    if (!string.IsNullOrEmpty(key))
                    {
                        CellFormulas[i] = new CellFormulaEntry
                        {
                            RowIndex = CellFormulas[i].RowIndex,
                            RowKey = key,
                            Formula = CellFormulas[i].Formula,
                        };
                        upgraded++;
                    }
                }
            }
            return upgraded;
        }

        /// <summary>The user's selected values, in the order they were resolved.</summary>
        public List<string> SelectedValueIds = [];

        public KeywordBinding()
        {
            // Each new binding gets a fresh GUID so cell-formula targeting has a stable address.
            BindingId = Guid.NewGuid().ToString();
            SelectedValueIds = [];
        }

        public KeywordBinding(string bindingId, string keywordId)
        {
            // A null id is replaced with a fresh GUID, so BindingId is never null after this
            // constructor.
            BindingId = bindingId ?? Guid.NewGuid().ToString();
            KeywordId = keywordId;
            SelectedValueIds = [];
        }

        public override string ToString()
        {
            return $"KeywordBinding({BindingId}, kw={KeywordId}, {SelectedValueIds?.Count ?? 0} selected)";
        }

    }
}
