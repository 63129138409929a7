using lanrovel.plugins.models;
using lanrovel.shared.PluginsMgr;
using lanrovel.shared.ClientServer.Common;

namespace lanrovel.shared.BGUI;

/// <summary>
/// Cross-module plugin handle: the plugin's name, its config and the project files
/// delivered with it.
/// </summary>
public sealed class PluginResource
{
    /// <summary>
    /// Readonly fields: the handle cannot be altered after construction.
    /// </summary>
    public readonly string PluginName;
    public readonly PluginConfig Config;
    /// <summary>Non-code project files delivered with this plugin.
    /// Null or empty when the backend provides none.</summary>
    public readonly List<FileTextContent>? SourceFiles;

    /// <summary>
    /// sourceFiles is stored as given, without a copy; null is allowed.
    /// </summary>
    public PluginResource(string pluginName, PluginConfig config, List<FileTextContent>? sourceFiles)
    {
        PluginName = pluginName;
        Config = config;
        SourceFiles = sourceFiles;
    }
}
