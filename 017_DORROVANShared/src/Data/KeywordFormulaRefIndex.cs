/*
 * Indexes the formula text of keyword bindings from decks passed to AddDeck, then answers
 * per-keyword reference counts from that stored snapshot without walking the decks again. AddDeck
 * copies each binding's computed main formula and its non-empty cell formulas into a private list.
 * Count tests each stored formula with ExpressionRenamer.FormulaNamesKeyword against a
 * known-keyword set built from Keywords. Only the strings are kept, so edits made to a deck after
 * it was added are not seen.
 */
using System;
using System.Collections.Generic;
using DORROVAN.Shared.Models;
using DORROVAN.Shared.Data.Expressions;

namespace DORROVAN.Shared.Data
{
    /// <summary>
    /// Counts references to a keyword across every formula-bearing
    /// binding of a set of decks. Bindings are collected ONCE per deck,
    /// so counting doesn't re-walk the decks per keyword. Same predicate
    /// the rename cascade uses (<see cref="ExpressionRenamer.FormulaNamesKeyword"/>);
    /// a binding's main formula and its cell formulas each count at most once.
    /// </summary>
    public sealed class KeywordFormulaRefIndex
    {
        public KeywordManifest Keywords { get; set; }

        public void AddDeck(DeckDefinition deck)
        {
            if (deck == null) return;
            // Counted before enumeration, so a deck with no formula-bearing bindings still counts
            // as indexed.
            DecksIndexed++;
            foreach (KeywordBinding binding in ExpressionRenamer.EnumerateBindings(deck))
            {
                if (binding == null) continue;
                // A non-computed binding's Formula is ignored, so only computed bindings
                // contribute a main formula.
                string formula = binding.IsComputed ? binding.Formula : null;
                string[] cellFormulas = null;
                if (binding.CellFormulas != null && binding.CellFormulas.Count > 0)
                {
                    var forms = new List<string>(binding.CellFormulas.Count);
                    foreach (CellFormulaEntry entry in binding.CellFormulas)
                        if (!string.IsNullOrEmpty(entry.Formula))
                            forms.Add(entry.Formula);
                    if (forms.Count > 0) cellFormulas = forms.ToArray();
                }
                // Bindings with nothing to test are dropped, so BindingsIndexed counts only
                // bindings carrying at least one formula.
                if (formula != null || cellFormulas != null)
                    _bindings.Add(new BindingFormulas(formula, cellFormulas));
            }
        }

        public int DecksIndexed { get; private set; }
        public int BindingsIndexed => _bindings.Count;

        public int Count(string keywordName)
        {
            if (string.IsNullOrEmpty(keywordName)) return 0;
            // Keywords is read on every call, so assigning it later changes subsequent counts
            // without re-indexing any deck.
            var known = ExpressionRenamer.BuildKnownKeywords(Keywords,
                new[] { keywordName });
            int count = 0;
            foreach (BindingFormulas binding in _bindings)
            {
                if (!string.IsNullOrEmpty(binding.Formula)
                    && ExpressionRenamer.FormulaNamesKeyword(binding.Formula, keywordName, known))
                    count++;
                // The break limits cell formulas to one count per binding; together with the main
                // formula, a binding adds at most 2, e.g. a matching main formula plus three
                // matching cells gives 2.
                if (binding.CellFormulas != null)
                    foreach (string cell in binding.CellFormulas)
                        if (ExpressionRenamer.FormulaNamesKeyword(cell, keywordName, known))
                        {
                            count++;
                            break;
                        }
            }
            return count;
        }

        private readonly List<BindingFormulas> _bindings =
            new List<BindingFormulas>();

        private readonly struct BindingFormulas
        {
            public BindingFormulas(string formula, string[] cellFormulas)
            {
                Formula = formula;
                CellFormulas = cellFormulas;
            }
            public readonly string Formula;
            public readonly string[] CellFormulas;
        }
    }
}
