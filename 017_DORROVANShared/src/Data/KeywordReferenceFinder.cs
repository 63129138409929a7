/*
 * Counts the places in a deck that refer to a keyword or to some of its values, returning the
 * counts as a Usage. EnumerateBindings walks the keyword bindings of template and generation-group
 * spreadsheet configs, and EnumerateCardValues walks the value entries of generated cards. The
 * Count methods filter these two streams. Formula references are found by parsing computed
 * bindings against the manifest's keyword names and then asking ExpressionRenamer whether the tree
 * names the keyword. Null decks, groups, cards and collections are skipped, so a missing deck
 * gives an all-zero Usage.
 */
using DORROVAN.Shared.Data.Expressions;
using DORROVAN.Shared.Models;

namespace DORROVAN.Shared.Data;

/// <summary>
/// A loaded deck's outstanding references to a keyword/value.
/// </summary>
public static class KeywordReferenceFinder
{
    /// <summary>Usage counts for one keyword inside one loaded deck.</summary>
    public readonly struct Usage(int bindings, int formulas, int cardValues)
    {
        /// <summary>
        /// CardValues holds a count of distinct cards, not value entries, so Total mixes bindings,
        /// formulas and cards.
        /// </summary>
        public int Bindings { get; } = bindings;
        public int Formulas { get; } = formulas;
        public int CardValues { get; } = cardValues;
        public int Total => Bindings + Formulas + CardValues;
    }
    // ── keyword usages ───────────────────────────────────────────────────

    /// <summary>Every binding across the deck's templates and generation groups.</summary>
    public static IEnumerable<KeywordBinding> EnumerateBindings(DeckDefinition? deck)
    {
        // Template bindings are yielded before generation-group bindings, and null templates or
        // configs are passed over.
        if (deck?.Templates is { } templates)
        {
            foreach (var template in templates)
            {
                var bindings = template?.SpreadsheetConfig?.KeywordBindings;
                if (bindings == null) continue;
                foreach (var b in bindings) yield return b;
            }
        }
        if (deck?.GenerationGroups is { } groups)
        {
            foreach (var group in groups)
            {
                var bindings = group?.SpreadsheetConfig?.KeywordBindings;
                if (bindings == null) continue;
                foreach (var b in bindings) yield return b;
            }
        }
    }

    /// <summary>
    /// Every generated card's <see cref="CardValueEntry"/>, each with its owning card.
    /// </summary>
    public static IEnumerable<(CardInstanceData Card, CardValueEntry Value)> EnumerateCardValues(DeckDefinition? deck)
    {
        // Only generation groups hold card instances, so templates add nothing here.
        if (deck?.GenerationGroups is not { } groups)
            yield break;
        foreach (var group in groups)
        {
            if (group?.CardInstances is not { } cards) continue;
            foreach (var card in cards)
            {
                if (card?.CurrentCardValues is not { } values) continue;
                foreach (var value in values)
                    yield return (card, value);
            }
        }
    }

    public static Usage CountKeyword(DeckDefinition? deck, KeywordManifest? manifest, string keywordId)
    {
        // default(Usage) has all three counts at zero.
        if (deck == null || string.IsNullOrEmpty(keywordId)) return default;

        int bindings = 0;
        foreach (var b in EnumerateBindings(deck))
            if (b != null && b.KeywordId == keywordId)
                bindings++;

        int formulas = 0;
        // Formulas name keywords rather than ids, so a keyword missing from the manifest or
        // without a name counts zero formulas.
        var keywordName = manifest?.GetKeyword(keywordId)?.Name;
        if (manifest != null && !string.IsNullOrEmpty(keywordName))
        {
            // Each computed binding adds one, however many times its formula names the keyword.
            foreach (var (_, ast) in EnumerateFormulaAsts(deck, manifest))
                if (ExpressionRenamer.ContainsKeywordRef(ast, keywordName)) formulas++;
        }

        // A set, so a card with two entries for this keyword counts once.
        var cardCards = new HashSet<CardInstanceData>();
        foreach (var (card, value) in EnumerateCardValues(deck))
            if (value?.KeywordId == keywordId) cardCards.Add(card);

        return new Usage(bindings, formulas, cardCards.Count);
    }

    public static Usage CountValue(DeckDefinition? deck, KeywordManifest? manifest, string keywordId, string valueId)
    {
        // Formulas are not counted here. Only value selections on non-computed bindings and card
        // entries are counted.
        if (deck == null || string.IsNullOrEmpty(valueId)) return default;

        int bindings = 0;
        foreach (var b in EnumerateBindings(deck))
        {
            if (b == null || b.KeywordId != keywordId || b.IsComputed) continue;
            if (b.SelectedValueIds != null && b.SelectedValueIds.Contains(valueId)) bindings++;
        }

        var cardCards = new HashSet<CardInstanceData>();
        foreach (var (card, value) in EnumerateCardValues(deck))
            if (value?.KeywordValueId == valueId) cardCards.Add(card);

        return new Usage(bindings, formulas: 0, cardCards.Count);
    }

    /// <summary>Batch counterpart to <see cref="CountValue"/>.</summary>
    public static Usage CountValues(DeckDefinition? deck, IReadOnlyCollection<(string KeywordId, string ValueId)>? targets)
    {
        if (deck == null || targets == null || targets.Count == 0) return default;

        // Targets are grouped by keyword so that a binding matches only values of its own keyword,
        // while cards are matched against the flat valueIds set. Example: (A,x), (B,x), (A,y)
        // gives A:{x,y}, B:{x} and valueIds {x,y}.
        var byKeyword = new Dictionary<string, HashSet<string>>();
        var valueIds = new HashSet<string>();
        foreach (var (keywordId, valueId) in targets)
        {
            if (string.IsNullOrEmpty(keywordId) || string.IsNullOrEmpty(valueId)) continue;
            if (!byKeyword.TryGetValue(keywordId, out var ids)) byKeyword[keywordId] = ids = new HashSet<string>();
            ids.Add(valueId);
            valueIds.Add(valueId);
        }
        // When every target had an empty id, the result is all zero.
        if (byKeyword.Count == 0) return default;

        // A set together with the break below makes a binding that selects several targeted values
        // count once.
        var bindings = new HashSet<KeywordBinding>();
        foreach (var b in EnumerateBindings(deck))
        {
            if (b == null || b.IsComputed || b.SelectedValueIds == null) continue;
            if (string.IsNullOrEmpty(b.KeywordId) || !byKeyword.TryGetValue(b.KeywordId, out var ids)) continue;
            foreach (var id in b.SelectedValueIds)
            {
                if (!ids.Contains(id)) continue;
                bindings.Add(b);
                break;
            }
        }

        var cardCards = new HashSet<CardInstanceData>();
        foreach (var (card, value) in EnumerateCardValues(deck))
            if (value != null && value.KeywordValueId != null && valueIds.Contains(value.KeywordValueId))
                cardCards.Add(card);

        return new Usage(bindings.Count, formulas: 0, cardCards.Count);
    }

    /// <summary>
    /// Every computed binding's parsed <see cref="ExpressionNode"/>; formulas that do not
    /// parse are skipped.
    /// </summary>
    public static IEnumerable<(KeywordBinding Binding, ExpressionNode Expression)> EnumerateFormulaAsts(
        DeckDefinition? deck, KeywordManifest manifest)
    {
        if (deck == null) yield break;

        // The parser receives the manifest's keyword names, compared ignoring case.
        var knownKeywords = BuildKnownKeywordSet(manifest);
        foreach (var binding in EnumerateBindings(deck))
        {
            if (binding == null || !binding.IsComputed || string.IsNullOrEmpty(binding.Formula)) continue;

            // Formulas that fail to parse, or that parse to no expression, are left out without
            // error.
            var result = ExpressionParser.TryParse(binding.Formula, knownKeywords);
            if (!result.Success || result.Expression == null) continue;

            yield return (binding, result.Expression);
        }
    }

    private static HashSet<string> BuildKnownKeywordSet(KeywordManifest manifest)
    {
        var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // A null manifest or keyword list gives an empty name set, and unnamed keywords are left
        // out.
        if (manifest?.Keywords == null) return names;
        foreach (var k in manifest.Keywords)
            if (!string.IsNullOrEmpty(k?.Name)) names.Add(k.Name);
        return names;
    }
}
