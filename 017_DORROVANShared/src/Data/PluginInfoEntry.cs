using System;
using System.Collections.Generic;
using System.Linq;
using lanrovel.shared.BGUI;

namespace DORROVAN.Shared.Data;

/// <summary>
/// Captured header description for a single plugin.
/// Serialized as part of <see cref="PlayfieldDefinition.PluginInfo"/>.
/// </summary>
[Serializable]
public class PluginInfoEntry
{
    /// <summary>True to keep this entry's data even when unreferenced by the playfield.</summary>
    public bool Pinned;

    /// <summary>
    /// UI surface this entry loads on: "Felt", "Editor", or "All".
    /// Empty falls back to legacy behavior: treat as Felt unless builtin, which loads as Editor.
    /// </summary>
    public string? Surface;

    /// <summary>
    /// Plugin is sourced from the shared workspace locals list and attached
    /// automatically by the editor.
    /// </summary>
    public bool AutoAttached;

    /// <summary>
    /// An empty Surface means user plugins match every surface and builtins only the Editor
    /// surface. An explicit "All" matches everything; otherwise the names must match, ignoring
    /// case.
    /// </summary>
    public bool MatchesSurface(string surface)
    {
        if (string.IsNullOrEmpty(Surface))
            return !IsBuiltin || string.Equals(surface, "Editor", StringComparison.OrdinalIgnoreCase);
        return string.Equals(Surface, "All", StringComparison.OrdinalIgnoreCase)
            || string.Equals(Surface, surface, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>Deterministic build-identity tag in the same Version format the plugins report.</summary>
    public string? CodeVersion;

    /// <summary>ISO-8601 (UTC) timestamp of when <see cref="CodeVersion"/> was baked.</summary>
    public string? BakedAtUtc;

    /// <summary>Display name of the plugin.</summary>
    public string Name = "";

    /// <summary>
    /// True for hardcoded builtin plugins. False for user-authored plugins, whose
    /// source is captured into <see cref="SourceFiles"/>.
    /// </summary>
    public bool IsBuiltin = true;

    /// <summary>Flavor text description — ignored by the code generator.</summary>
    public string Description = "";

    /// <summary>Source example / usage sample captured once at design time.</summary>
    public string UsageExample = "";

    /// <summary>
    /// Plain-language directive describing the workflow-level behavior this plugin is
    /// supposed to trigger (or explicitly NOT trigger) when wielded by an AI runner.
    /// </summary>
    public string AiPrompt = "";

    /// <summary>Interface section name (e.g. "IUiSortHand") for the filter dropdown.</summary>
    public string Section = "";

    /// <summary>
    /// Configurable property schema for this plugin (empty for non-configurable plugins).
    /// </summary>
    public lanrovel.plugins.models.PluginConfigField[] ConfigSchema = Array.Empty<lanrovel.plugins.models.PluginConfigField>();

    /// <summary>
    /// Source code captured at design time, keyed by filename.
    /// For builtins: master BGUI file plus any #include dependencies.
    /// For user plugins: every .cs file participating in the unit declaration.
    /// </summary>
    public Dictionary<string, string> SourceFiles = new();
}

/// <summary>
/// Lookups normalize the name through PluginKey.ToKey, so callers can pass any display form.
/// </summary>
public static class PluginInfoExtensions
{
    public static PluginInfoEntry? Find(this IReadOnlyDictionary<string, PluginInfoEntry> pluginInfo, string pluginName)
    {
        if (pluginInfo == null || string.IsNullOrEmpty(pluginName)) return null;
        pluginInfo.TryGetValue(PluginKey.ToKey(pluginName), out var info);
        return info;
    }

    public static PluginTypeSection? GetSection(this IReadOnlyDictionary<string, PluginInfoEntry> pluginInfo, string pluginName)
    {
        var entry = pluginInfo.Find(pluginName);
        if (entry == null) return null;
        // Returns null when the entry's Section matches no registered interface name.
        return PluginTypeSection.AllSections.FirstOrDefault(s => s.InterfaceName == entry.Section);
    }

    public static bool HasConfigSchema(this IReadOnlyDictionary<string, PluginInfoEntry> pluginInfo, string pluginName)
    {
        var info = pluginInfo.Find(pluginName);
        // A null or empty schema both count as not configurable.
        return info?.ConfigSchema != null && info.ConfigSchema.Length > 0;
    }

    public static lanrovel.plugins.models.PluginConfigField[]? GetConfigSchema(this IReadOnlyDictionary<string, PluginInfoEntry> pluginInfo, string pluginName)
    {
        var info = pluginInfo.Find(pluginName);
        return info?.ConfigSchema;
    }
}
