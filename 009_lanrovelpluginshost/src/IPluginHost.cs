/*
 * Contract for loading plugin assemblies, registering their types under catalog names, and
 * wrapping registered plugins.
 */
using System;

namespace lanrovel.plugins.host;

public interface IPluginHost
{
    IPluginWrapper CreatePluginWrapper(string pluginCatalogName);
    Type AddCSAssembly(CSPluginAssembly pluginAssembly);
    void RegisterPlugin(string pluginCatalogName, Type pluginType);
}
