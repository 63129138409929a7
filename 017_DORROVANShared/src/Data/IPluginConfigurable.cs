/*
 * Lets a type expose, replace and look up by plugin name its plugin configuration entries.
 */
namespace DORROVAN.Shared.Data;

public interface IPluginConfigurable
{
    List<PluginConfigEntry> GetPluginConfigs();
    void SetPluginConfigs(List<PluginConfigEntry> configs);
    PluginConfigEntry? GetPluginConfig(string pluginName);
}
