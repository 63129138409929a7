/*
 * Contract for loading a plugin resource into a plugin host, with optional progress reporting.
 */
using lanrovel.plugins.host;
using lanrovel.shared.BGUI;

namespace lanrovel.plugins.client;

public interface IPluginAssemblyLoader
    {
        Task LoadAssembly(IPluginHost pluginHost, PluginResource pluginRef, IProgress<PluginLoadProgress>? progress = null);
    }
