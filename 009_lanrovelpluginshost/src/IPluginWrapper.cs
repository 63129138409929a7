/*
 * Contract for a registered plugin: its type, its contract name and its instances.
 */
using System;

namespace lanrovel.plugins.host;

public interface IPluginWrapper
{
    string InterfaceName { get; }
    Type PluginType { get; }
    object CreateInstance();
    T GetTypedInterface<T>() where T : class;
}
