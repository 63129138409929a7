using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

using lanrovel.shared.BGUI;

namespace lanrovel.plugins.ruleengine;

// Which rule plugins a game uses that are not loaded.
//
// The component's EnabledPlugins and each RuleInstance's plugin are the whole
// of what the game was authored to run on, and a plugin that has not been
// loaded is one whose functions cannot run at all. Naming the missing plugins
// as soon as a game loads puts the reason in front of the host.

/// <summary>Names the rule plugins a set of component definitions uses that a set of loaded plugins lacks.</summary>
public static class PluginUse
{
    /// <summary>The plugin names, ordered by their plugin keys, that <paramref name="componentProperties"/> use and <paramref name="loaded"/> lack; empty when every plugin the components use is loaded.</summary>
    public static List<string> Missing(IEnumerable<IReadOnlyDictionary<string, string>> componentProperties, IEnumerable<string> loaded)
    {
        // Names are compared by plugin key, so two spellings that map to one key count as the same
        // plugin.
        var have = new HashSet<string>(loaded.Select(n => PluginKey.ToKey(n ?? "")));
        var used = new SortedDictionary<string, string>(StringComparer.Ordinal) { };
        // The first spelling seen for a key is the one reported; blank names are ignored.
        void Use(string? name) { if (!string.IsNullOrWhiteSpace(name)) used.TryAdd(PluginKey.ToKey(name), name); }
        foreach (var entry in componentProperties ?? Array.Empty<IReadOnlyDictionary<string, string>>())
        {
            if (entry is null) continue;
            // A bad value abandons the rest of that entry, so broken EnabledPlugins JSON also
            // skips its RuleInstances.
            try
            {
                if (entry.TryGetValue("EnabledPlugins", out var enabled) && !string.IsNullOrEmpty(enabled))
                    foreach (var name in JsonConvert.DeserializeObject<List<string>>(enabled) ?? new())
                        Use(name);
                if (entry.TryGetValue("RuleInstances", out var rules) && !string.IsNullOrEmpty(rules))
                    foreach (var rule in JArray.Parse(rules).OfType<JObject>())
                        Use((string?)(rule["plugin"] ?? rule["Plugin"]));
            }
            catch (JsonException) { /* a value that does not parse reads as nothing */ }
        }
        // The SortedDictionary yields names in ordinal key order, so the list is stable across
        // calls.
        return used.Where(kv => !have.Contains(kv.Key)).Select(kv => kv.Value).ToList();
    }
}
