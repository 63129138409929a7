using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;
using DORROVAN.Shared.Data;
using DORROVAN.Shared.Models;

namespace DORROVAN.Shared.Data.Expressions
{
    /// <summary>
    /// Stable fingerprint of which indicator options formed a row key. The key is
    /// order-insensitive (picks are sorted before hashing).
    /// </summary>
    public static class RowIdentity
    {
        /// <summary>
        /// Computes the row key for one product's effective per-row values
        /// (<c>bindingId:keywordValueId</c> joined by <c>'\n'</c>, sorted ordinally,
        /// SHA256 + lowercase hex, first 16 bytes).
        /// </summary>
        /// <param name="values">
        /// The product's resolved effective value list. Null or empty yields "".
        /// Entries that are <c>null</c> or have a null/empty <c>KeywordValueId</c>
        /// are skipped.
        /// </param>
        /// <param name="multiplicationInputBindingIds">
        /// Optional whitelist: when non-null, only entries whose
        /// <c>BindingId</c> is contained are hashed. Pass null to include every
        /// non-empty entry.
        /// </param>
        public static string ComputeRowKey(
            List<CardValueEntry> values,
            HashSet<string> multiplicationInputBindingIds = null)
        {
            // Returning "" rather than hashing an empty string keeps "no picks" distinguishable
            // from any real 32-char key, so callers can test for an empty key.
            if (values == null || values.Count == 0)
            {
                return "";
            }

            var picks = new List<string>(values.Count);
            for (int i = 0; i < values.Count; i++)
            {
                CardValueEntry v = values[i];
                // A pick without a selected keyword value contributes nothing, so a row with {a:1,
                // b:(none)} keys the same as {a:1}.
                if (v == null || string.IsNullOrEmpty(v.KeywordValueId))
                {
                    continue;
                }
                // A null whitelist means every binding counts. An empty set means none count, and
                // the result is then "".
                if (multiplicationInputBindingIds == null ||
                    multiplicationInputBindingIds.Contains(v.BindingId))
                {
                    // The ':' separator is not escaped, so a binding id containing ':' can encode
                    // the same string as a different id/value split.
                    picks.Add(v.BindingId + ":" + v.KeywordValueId);
                }
            }

            return HashPicks(picks);
        }

        /// <summary>
        /// Computes the row key from a per-row cells dictionary (dictionary key is the
        /// indicator binding id), identical in encoding to the list overload. Cell entries
        /// with null/empty selection or an empty binding id are skipped.
        /// </summary>
        public static string ComputeRowKey(
            Dictionary<string, CellValue> cells,
            HashSet<string> multiplicationInputBindingIds = null)
        {
            if (cells == null || cells.Count == 0)
            {
                return "";
            }

            var picks = new List<string>(cells.Count);
            foreach (KeyValuePair<string, CellValue> kv in cells)
            {
                CellValue cell = kv.Value;
                string bindingId = kv.Key;
                // Unlike the list overload, the cell itself is not null-checked. Only the binding
                // id and the selection are tested here.
                if (string.IsNullOrEmpty(bindingId) ||
                    string.IsNullOrEmpty(cell.KeywordValueId))
                {
                    continue;
                }
                if (multiplicationInputBindingIds == null ||
                    multiplicationInputBindingIds.Contains(bindingId))
                {
                    // Same "bindingId:keywordValueId" encoding as the list overload, so a row
                    // built from cells and one built from entries hash alike.
                    picks.Add(bindingId + ":" + cell.KeywordValueId);
                }
            }

            return HashPicks(picks);
        }

        /// <summary>
        /// Sorts the encoded <c>bindingId:keywordValueId</c> picks ordinally,
        /// joins them with <c>'\n'</c>, and returns the lowercase hex of the
        /// first 16 bytes of SHA256 over that UTF-8 string ("" when empty).
        /// </summary>
        private static string HashPicks(List<string> picks)
        {
            // Callers that filtered every entry out end here and get "", the same as for null
            // input.
            if (picks.Count == 0)
            {
                return "";
            }

            // Sort ordinally so the key is stable regardless of input order.
            picks.Sort(StringComparer.Ordinal);

            // Joining with '\n' rather than concatenating keeps ["ab","c"] and ["a","bc"] from
            // producing the same input.
            var keyBuilder = new StringBuilder();
            for (int i = 0; i < picks.Count; i++)
            {
                if (i > 0)
                {
                    keyBuilder.Append('\n');
                }
                keyBuilder.Append(picks[i]);
            }

            // SHA256 truncated to 16 bytes = 32 hex chars.
            using (SHA256 sha256 = SHA256.Create())
            {
                // UTF-8 encoding is part of the key format. Changing it changes every stored key
                // for non-ASCII ids.
                byte[] bytes = sha256.ComputeHash(Encoding.UTF8.GetBytes(keyBuilder.ToString()));
                var hex = new StringBuilder(32);
                // Only the first 16 of the 32 digest bytes are used. Each byte gives two hex
                // digits, so the key is always 32 characters.
                for (int i = 0; i < 16; i++)
                {
                    hex.Append(bytes[i].ToString("x2"));
                }
                return hex.ToString();
            }
        }

        /// <summary>
        /// Collects the binding ids of the attribute nodes found under each formula's
        /// outer node. Returns null when none are found.
        /// </summary>
        public static HashSet<string> GetMultiplicationInputBindingIds(
            IEnumerable<FormulaNode> formulas)
        {
            if (formulas == null)
            {
                return null;
            }

            // Stays null until a binding id is found, so "no attribute nodes" returns null.
            // Callers then treat it as no filter at all, not as an empty whitelist.
            HashSet<string> result = null;
            foreach (FormulaNode formula in formulas)
            {
                if (formula == null)
                {
                    continue;
                }
                // Formulas without an outer node add nothing; they neither fail nor empty the set.
                FormulaNode calc = FormulaNode.FindOuterNodePublic(formula);
                if (calc == null)
                {
                    continue;
                }
                var indicatorNodes = new List<FormulaNode>();
                FormulaNode.CollectAttributeNodes(calc, indicatorNodes);
                foreach (FormulaNode attr in indicatorNodes)
                {
                    string bindingId = attr?.BindingId;
                    if (!string.IsNullOrEmpty(bindingId))
                    {
                        (result ?? (result = new HashSet<string>(StringComparer.Ordinal)))
                            .Add(bindingId);
                    }
                }
            }

            return result;
        }
    }
}
