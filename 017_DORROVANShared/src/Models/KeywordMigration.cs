/*
 * Converts a generation group's legacy attribute lists into keyword bindings on its spreadsheet
 * config, resolving names and values against a keyword manifest that may gain new keywords and
 * values along the way. MigrateDeck chooses the groups that still need migration and looks up each
 * group's template. MigrateGroup merges the template's attributes into the group's list and turns
 * each attribute into a binding. It links each binding to the matching formula node and then
 * clears the legacy list. NeedsRepair and RepairBindings find, then drop, selected value IDs that
 * the manifest no longer recognizes.
 */
namespace DORROVAN.Shared.Models;

public static class KeywordMigration
{
    public static bool NeedsMigration(DeckGenerationGroup? group)
    {
        if (group == null) return false;
        // A group is migrated only if it still has legacy attributes and has no bindings; after
        // migration the attributes are cleared, so the same group is not migrated again.
        var hasStaleAttributes = group.Attributes != null && group.Attributes.Count > 0;
        var missingKeywordBindings = group.SpreadsheetConfig?.KeywordBindings == null
                                  || group.SpreadsheetConfig.KeywordBindings.Count == 0;
        return hasStaleAttributes && missingKeywordBindings;
    }

    public static bool NeedsRepair(DeckGenerationGroup? group, Data.KeywordManifest manifest)
    {
        // Bindings whose keyword is missing from the manifest are skipped and do not count as
        // needing repair.
        if (group?.SpreadsheetConfig?.KeywordBindings == null || manifest == null) return false;
        foreach (var binding in group.SpreadsheetConfig.KeywordBindings)
        {
            if (binding.SelectedValueIds is not { Count: > 0 }) continue;
            var keyword = manifest.GetKeyword(binding.KeywordId);
            if (keyword == null) continue;
            // A keyword with no values at all combined with any selection counts as broken.
            if (keyword.Values.Count == 0 && binding.SelectedValueIds.Count > 0)
                return true;
            foreach (var valueId in binding.SelectedValueIds)
                if (keyword.GetValue(valueId) == null)
                    return true;
        }
        return false;
    }

    public static void RepairBindings(DeckGenerationGroup? group, Data.KeywordManifest manifest)
    {
        if (group?.SpreadsheetConfig?.KeywordBindings == null || manifest == null) return;
        foreach (var binding in group.SpreadsheetConfig.KeywordBindings)
        {
            if (binding.SelectedValueIds is not { Count: > 0 }) continue;
            var keyword = manifest.GetKeyword(binding.KeywordId);
            if (keyword == null) continue;
            // The loop runs backwards so that RemoveAt does not shift indexes still to be visited:
            // with [a,x,b] where x is unknown, b is kept, x is removed and a is kept, giving
            // [a,b].
            for (int i = binding.SelectedValueIds.Count - 1; i >= 0; i--)
            {
                if (keyword.GetValue(binding.SelectedValueIds[i]) == null)
                    binding.SelectedValueIds.RemoveAt(i);
            }
        }
    }

    public static void MigrateGroup(DeckGenerationGroup? group, DeckTemplateEntry? template, Data.KeywordManifest manifest)
    {
        if (group == null || manifest == null) return;

        group.SpreadsheetConfig ??= new SpreadsheetConfig();

        // When the group has attributes, this is the group's own list, so template entries are
        // added to it before it is cleared at the end; otherwise a temporary list is used.
        var combinedAttributes = group.Attributes ?? new();

        if (template?.Attributes != null)
        {
            foreach (var tAttr in template.Attributes)
            {
                // On a name clash, ignoring case, the group's attribute wins: a group "Color"
                // keeps its values and a template "color" is skipped.
                if (!combinedAttributes.Exists(a => string.Equals(a.Attribute, tAttr.Attribute, StringComparison.OrdinalIgnoreCase)))
                    combinedAttributes.Add(tAttr);
            }
        }

        if (template?.SharedAttributeReferences != null)
        {
            foreach (var sharedRef in template.SharedAttributeReferences)
            {
                if (!combinedAttributes.Exists(a => string.Equals(a.Attribute, sharedRef.AttributeName, StringComparison.OrdinalIgnoreCase)))
                {
                    // A shared reference yields an attribute with no values, and its Kind is taken
                    // from the keyword, which is created as Text if it does not exist.
                    var entry = manifest.GetOrCreateKeyword(sharedRef.AttributeName, Data.ValueKind.Text);
                    if (entry == null) continue;
                    combinedAttributes.Add(new AttributeValueSet
                    {
                        Attribute = sharedRef.AttributeName,
                        Kind = entry.Type.ToString(),
                    });
                }
            }
        }

        foreach (var attr in combinedAttributes)
        {
            if (string.IsNullOrEmpty(attr.Attribute)) continue;

            // Text is the kind when the attribute has none, and a non-empty kind is parsed
            // case-insensitively.
            Data.ValueKind kind = Data.ValueKind.Text;
            if (!string.IsNullOrEmpty(attr.Kind))
                Enum.TryParse(attr.Kind, true, out kind);

            // An existing keyword is reused with its own type; the parsed kind matters only when a
            // keyword is created.
            var keyword = manifest.FindByName(attr.Attribute);
            if (keyword == null)
            {
                keyword = manifest.GetOrCreateKeyword(attr.Attribute, kind);
                if (keyword == null) continue;
            }

            var valueIds = new List<string>();
            // Each enabled value name maps to a value ID, and values missing from the keyword are
            // created.
            foreach (var valName in attr.GetEnabledValues())
            {
                var kv = keyword.FindOrCreateValue(valName);
                valueIds.Add(kv.Id);
            }

            // Each attribute gets a fresh GUID unless a matching formula node already carries a
            // BindingId; a node without one is given the new GUID, so the binding and the node
            // always share an ID.
            var bindingId = Guid.NewGuid().ToString();

            // Reuse the matching FormulaNode's BindingId, or assign the new one to it
            var matchingFormula = FindFormulaNodeByName(group.CardGenerationFormulas, attr.Attribute);
            if (matchingFormula != null)
            {
                if (!string.IsNullOrEmpty(matchingFormula.BindingId))
                {
                    bindingId = matchingFormula.BindingId;
                }
                else
                {
                    matchingFormula.BindingId = bindingId;
                }
            }

            var binding = new Data.KeywordBinding(bindingId, keyword.Id)
            {
                RawInput = string.IsNullOrEmpty(attr.RawInput) ? null : attr.RawInput,
                SelectedValueIds = valueIds
            };

            group.SpreadsheetConfig.KeywordBindings.Add(binding);
        }

        group.Attributes?.Clear();
    }

    public static bool MigrateDeck(DeckDefinition deckDef, Data.KeywordManifest manifest)
    {
        if (deckDef == null || manifest == null) return false;
        var anyMigrated = false;

        if (deckDef.GenerationGroups != null)
        {
            foreach (var group in deckDef.GenerationGroups)
            {
                if (!NeedsMigration(group)) continue;
                // Templates are matched by TemplateId; with no match, only the group's own
                // attributes are migrated.
                var template = deckDef.Templates?.Find(t => t.TemplateId == group.TemplateId);
                MigrateGroup(group, template, manifest);
                anyMigrated = true;
            }
        }

        // Returns true when at least one group was migrated.
        return anyMigrated;
    }

    /// <summary>
    /// Root formulas are searched in list order, and the first matching node in any tree is
    /// returned.
    /// </summary>
    private static FormulaNode? FindFormulaNodeByName(List<FormulaNode>? formulas, string attributeName)
    {
        if (formulas == null) return null;
        foreach (var formula in formulas)
        {
            var match = FindNodeByName(formula, attributeName);
            if (match != null) return match;
        }
        return null;
    }

    /// <summary>
    /// Depth-first search that returns the first Attribute node whose AttributeName matches
    /// ignoring case; other node types are descended into but never matched.
    /// </summary>
    private static FormulaNode? FindNodeByName(FormulaNode? node, string attributeName)
    {
        if (node == null) return null;
        if (node.Type == FormulaNodeType.Attribute
            && string.Equals(node.AttributeName, attributeName, StringComparison.OrdinalIgnoreCase))
            return node;
        if (node.Children != null)
        {
            foreach (var child in node.Children)
            {
                var match = FindNodeByName(child, attributeName);
                if (match != null) return match;
            }
        }
        return null;
    }
}
