using System;
using System.Collections.Generic;
using System.Linq;
using DORROVAN.Shared.Data.Expressions;
using DORROVAN.Shared.Models;
namespace DORROVAN.Shared.Data
{
    /// <summary>
    /// Point-in-time usage of one keyword, by manifest Id (rename-safe) and/or by name (the
    /// name-keyed computation namespace, which cannot be ID-qualified reliably).
    /// </summary>
    public static class KeywordUsageScanner
    {
        /// <summary>
        /// Find every place a keyword is referenced, across the deck/template object trees ALREADY
        /// LOADED into <paramref name="ctx"/>. A load-free scan: nothing is checked out or fetched
        /// while it runs. <paramref name="keywordId"/> drives the ID-keyed passes (bindings,
        /// formulas, values); <paramref name="keywordName"/> drives the name-keyed passes over
        /// template/subdeck columns, attribute values, shared attributes and card template
        /// attribute defaults. Pure — testable. Only escapes are a null context or an empty
        /// (id AND name) addressing pair; neither Name nor Id is required on its own.
        /// </summary>
        public static List<KeywordUsage> FindUsages(AssetUsageScanContext ctx, KeywordManifest manifest, string keywordId, string keywordName)
        {
            var results = new List<KeywordUsage>();
            // A null context yields an empty list rather than throwing, so callers can always
            // enumerate the result.
            if (ctx == null) return results;
            bool hasId = !string.IsNullOrEmpty(keywordId);
            bool hasName = !string.IsNullOrWhiteSpace(keywordName);
            // Either key alone is enough; the ID passes and the name passes are gated
            // independently below.
            if (!hasId && !hasName) return results;

            // Matching trims both sides and ignores case, so " Fire " matches "fire"; blank
            // candidates never match.
            bool NameMatches(string candidate) =>
                hasName && !string.IsNullOrWhiteSpace(candidate) && string.Equals(candidate.Trim(), keywordName.Trim(), StringComparison.OrdinalIgnoreCase);

            // ── decks ──
            if (ctx.Decks != null)
            {
                foreach (var d in ctx.Decks)
                {
                    // Skip unloaded or null deck entries so one missing load does not abort the
                    // whole scan.
                    if (d?.Deck == null) continue;

                    // ID-keyed occurrences (bindings / formulas / carrying card values) are
                    // counted on the deck object model.
                    if (hasId && manifest != null)
                    {
                        // ID passes need the manifest as well as the Id; without it only the name
                        // passes run for this deck.
                        var u = KeywordReferenceFinder.CountKeyword(d.Deck, manifest, keywordId);
                        // Each nonzero category becomes one aggregated row with its count, e.g. 3
                        // bindings give "3 keyword bindings" with Count 3.
                        if (u.Bindings > 0) results.Add(Deck(d, KeywordUsageKind.DeckBinding, $"{Plural(u.Bindings, "keyword binding")}", u.Bindings));
                        if (u.Formulas > 0) results.Add(Deck(d, KeywordUsageKind.Formula, $"{Plural(u.Formulas, "computed formula")}", u.Formulas));
                        if (u.CardValues > 0) results.Add(Deck(d, KeywordUsageKind.CardValue, $"{Plural(u.CardValues, "card")} carrying a value", u.CardValues));
                    }

                    // Name passes run even when the ID passes also ran, so the same keyword can
                    // appear both by Id and by name.
                    ScanDeckByName(d, NameMatches, results);
                }
            }

            // ── card templates (assigned, not extracted) ──
            if (ctx.CardTemplates != null)
            {
                foreach (var t in ctx.CardTemplates)
                {
                    if (t == null) continue;
                    ScanCardTemplate(t, NameMatches, results);
                }
            }

            return results;
        }

        /// <summary>
        /// Appends "s" for any count other than 1, so 0 gives "0 cards" and 1 gives "1 card".
        /// </summary>
        static string Plural(int n, string noun) => $"{n} {noun}{(n == 1 ? "" : "s")}";

        static KeywordUsage Deck(ScannedDeck d, KeywordUsageKind kind, string detail, int count, bool byName = false,
            KeywordUsageScope scope = KeywordUsageScope.Container, string scopeName = null) => new()
            {
                Kind = kind, Container = AssetUsageContainer.Deck, ContainerPath = d.EnvelopePath,
                ContainerName = d.Name, Detail = detail, Count = count, ByName = byName,
                Scope = scope, ScopeName = scopeName,
            };

        /// <summary>
        /// Scan the deck's template/subdeck namespaces—per-column attribute bindings, templated
        /// attribute values, shared-attribute references. Name-only by nature (the namespace has no
        /// keyword Ids).
        /// </summary>
        private static void ScanDeckByName(ScannedDeck d, Func<string, bool> nameMatches, List<KeywordUsage> results)
        {
            // Each name hit is recorded as its own row with Count 1 and ByName set.
            var deck = d.Deck;
            void Add(KeywordUsageKind kind, string detail, KeywordUsageScope scope, string scopeName) =>
                results.Add(Deck(d, kind, detail, 1, byName: true, scope: scope, scopeName: scopeName));

            if (deck.Templates != null)
            {
                foreach (var t in deck.Templates)
                {
                    if (t == null) continue;
                    // Falls back to the template Id when the display name is empty, so the scope
                    // label is never blank for named templates.
                    string tName = string.IsNullOrEmpty(t.TemplateName) ? t.TemplateId : t.TemplateName;
                    ScanColumns(t.SpreadsheetConfig, KeywordUsageScope.Template, tName, nameMatches, Add);
                    ScanAttributes(t.Attributes, KeywordUsageScope.Template, tName, nameMatches, Add);
                    if (t.SharedAttributeReferences != null)
                        foreach (var s in t.SharedAttributeReferences)
                            if (s != null && nameMatches(s.AttributeName))
                                Add(KeywordUsageKind.SharedAttribute, $"shared attribute in template '{tName}'", KeywordUsageScope.Template, tName);
                }
            }

            if (deck.GenerationGroups != null)
            {
                foreach (var g in deck.GenerationGroups)
                {
                    if (g == null) continue;
                    // Same fallback for subdecks: an empty Name uses the group Id.
                    string gName = string.IsNullOrEmpty(g.Name) ? g.Id : g.Name;
                    ScanColumns(g.SpreadsheetConfig, KeywordUsageScope.Subdeck, gName, nameMatches, Add);
                    ScanAttributes(g.Attributes, KeywordUsageScope.Subdeck, gName, nameMatches, Add);
                }
            }
        }

        static void ScanColumns(SpreadsheetConfig cfg, KeywordUsageScope scope, string scopeName, Func<string, bool> nameMatches,
            Action<KeywordUsageKind, string, KeywordUsageScope, string> add)
        {
            if (cfg?.Columns == null) return;
            foreach (var c in cfg.Columns)
                if (c != null && nameMatches(c.AttributeName))
                    add(KeywordUsageKind.SpreadsheetColumn, $"spreadsheet column in {Where(scope, scopeName)}", scope, scopeName);
        }

        static void ScanAttributes(List<AttributeValueSet> attrs, KeywordUsageScope scope, string scopeName, Func<string, bool> nameMatches,
            Action<KeywordUsageKind, string, KeywordUsageScope, string> add)
        {
            if (attrs == null) return;
            foreach (var a in attrs)
                if (a != null && nameMatches(a.Attribute))
                    add(KeywordUsageKind.DeckAttribute, $"attribute values in {Where(scope, scopeName)}", scope, scopeName);
        }

        static string Where(KeywordUsageScope scope, string scopeName) =>
            scope == KeywordUsageScope.Subdeck ? $"subdeck '{scopeName}'" : $"template '{scopeName}'";

        /// <summary>
        /// Scan a card template the decks assign, for attribute defaults under this keyword's
        /// NAME. The template's Definition document is read directly as a CardDefinition.
        /// </summary>
        private static void ScanCardTemplate(ScannedDefinition t, Func<string, bool> nameMatches, List<KeywordUsage> results)
        {
            // Only definitions that are CardDefinition instances are scanned; any other definition
            // type is silently skipped.
            if (t.Definition is not CardDefinition cd || cd.AttributeDefaults == null) return;
            foreach (var ad in cd.AttributeDefaults)
            {
                // One row per matching default; duplicate defaults for the same name produce
                // duplicate rows.
                if (ad == null || !nameMatches(ad.AttributeName)) continue;
                results.Add(new KeywordUsage
                {
                    Kind = KeywordUsageKind.TemplateAttributeDefault,
                    Container = AssetUsageContainer.CardTemplate,
                    ContainerPath = t.EnvelopePath,
                    ContainerName = t.Name,
                    Detail = $"attribute default in '{t.Name}'",
                    ByName = true,
                });
            }
        }

        /// <summary>
        /// Index fast path: count the computed-keyword references whose TARGET is this name,
        /// from a formula-ref index instead of scanning every deck.
        /// Null when there is no index; callers fall back to <see cref="CountComputedFormulaRefs"/>.
        /// </summary>
        public static int? CountComputedFormulaRefsFromIndex(KeywordFormulaRefIndex index, string keywordName)
        {
            if (index == null) return null;
            // No index returns null so callers know to fall back, while a blank name returns 0
            // because nothing can target it.
            if (string.IsNullOrWhiteSpace(keywordName)) return 0;
            return index.Count(keywordName);
        }

        /// <summary>
        /// Count computed-keyword references to this NAME across every loaded deck. No writes.
        /// Null when the context has no deck loads.
        /// </summary>
        public static int? CountComputedFormulaRefs(AssetUsageScanContext ctx, string keywordName)
        {
            // Null distinguishes "no decks loaded" from a real count of zero.
            if (ctx?.Decks == null) return null;
            if (string.IsNullOrWhiteSpace(keywordName)) return 0;
            int count = 0;
            foreach (var d in ctx.Decks)
                if (d?.Deck != null)
                    count += ExpressionRenamer.CountComputedKeywordRefsInDeck(keywordName, d.Deck, ctx.Keywords);
            return count;
        }

        /// <summary>
        /// Names of other keywords that share a spreadsheet column with this one—the "these two
        /// are related" cue for binding-variant keywords. Scanned across every loaded deck's
        /// templates and collab subdecks; sorted, distinct, excludes the keyword itself.
        /// </summary>
        public static List<string> FindRelated(AssetUsageScanContext ctx, KeywordManifest manifest, string keywordId)
        {
            // The case-insensitive sorted set both deduplicates and orders names, so "Fire" and
            // "fire" collapse to one entry.
            var related = new SortedSet<string>(StringComparer.OrdinalIgnoreCase);
            if (ctx?.Decks == null || manifest?.Keywords == null || string.IsNullOrEmpty(keywordId))
                return new List<string>();
            void Scan(SpreadsheetConfig cfg)
            {
                if (cfg?.KeywordBindings == null) return;
                // A config contributes related names only if this keyword is itself bound in it.
                bool boundHere = false;
                foreach (var b in cfg.KeywordBindings)
                    if (b != null && string.Equals(b.KeywordId, keywordId, StringComparison.Ordinal)) { boundHere = true; break; }
                if (!boundHere) return;
                foreach (var b in cfg.KeywordBindings)
                {
                    // Skips the keyword's own bindings so it never lists itself as related.
                    if (b == null || b.KeywordId == null || string.Equals(b.KeywordId, keywordId, StringComparison.Ordinal)) continue;
                    var k = manifest.GetKeyword(b.KeywordId);
                    // Ids unknown to the manifest or with blank names are dropped rather than
                    // shown as raw Ids.
                    if (k != null && !string.IsNullOrWhiteSpace(k.Name)) related.Add(k.Name);
                }
            }
            foreach (var d in ctx.Decks)
            {
                if (d?.Deck == null) continue;
                if (d.Deck.Templates != null) foreach (var t in d.Deck.Templates) Scan(t?.SpreadsheetConfig);
                if (d.Deck.GenerationGroups != null) foreach (var g in d.Deck.GenerationGroups) Scan(g?.SpreadsheetConfig);
            }
            // Copying the set keeps the sorted, distinct order in the returned list.
            return new List<string>(related);
        }
    }
}
