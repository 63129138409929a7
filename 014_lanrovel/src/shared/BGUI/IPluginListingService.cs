/*
 * Holds PluginItem, an immutable snapshot of one plugin's listing data, and IPluginListingService,
 * which returns these snapshots for a given plugin type. Every field is readonly and set only in
 * the constructor, so an item cannot change after it is built.
 */
using lanrovel.plugins.models;

namespace lanrovel.shared.BGUI;

public sealed class PluginItem
{
    public readonly string Name, Type, Uid, Owner, ModifiedAtDate;
    /// <summary>
    /// The array is stored by reference, so anyone holding the same array can still change its
    /// elements.
    /// </summary>
    public readonly PluginConfigField[] ConfigSchema;
    public readonly bool IsLoaded;
    public readonly string AllUsersAccess;
    public readonly bool OverridesBuiltIn;
    public readonly string? Description, UsageExample, AiPrompt;

    /// <summary>
    /// The last five parameters are optional: AllUsersAccess defaults to an empty string,
    /// OverridesBuiltIn to false, and the three text fields to null.
    /// </summary>
    public PluginItem(string name, string type, string uid, string owner,
        string modifiedAtDate, PluginConfigField[] configSchema, bool isLoaded,
        string allUsersAccess = "", bool overridesBuiltIn = false,
        string? description = null, string? usageExample = null, string? aiPrompt = null)
    { Name = name; Type = type; Uid = uid; Owner = owner; ModifiedAtDate = modifiedAtDate;
      ConfigSchema = configSchema; IsLoaded = isLoaded;
      AllUsersAccess = allUsersAccess; OverridesBuiltIn = overridesBuiltIn;
      Description = description; UsageExample = usageExample; AiPrompt = aiPrompt; }
}

/// <summary>
/// Lists plugins available for InstantiateWidget blocks.
/// </summary>
public interface IPluginListingService
{
    /// <summary>
    /// Lists the plugins of the given plugin type. Errors propagate to the caller.
    /// </summary>
    Task<List<PluginItem>> ListPlugins(string pluginType);
}
