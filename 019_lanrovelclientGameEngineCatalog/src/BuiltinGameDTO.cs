/*
 * Describes a built-in game in JSON with snake_case keys: name, description, player bounds and a
 * plugin list.
 */
using Newtonsoft.Json;

namespace lanrovel.client.GameEngineCatalog;

public sealed class BuiltinGameDTO
{
    [JsonProperty(Order = 1, PropertyName = "name")]
    public string Name { get; set; } = string.Empty;

    [JsonProperty(Order = 1, PropertyName = "description")]
    public string Description { get; set; } = string.Empty;

    [JsonProperty(Order = 1, PropertyName = "min_players")]
    public int MinPlayers { get; set; }

    [JsonProperty(Order = 1, PropertyName = "max_players")]
    public int MaxPlayers { get; set; }

    [JsonProperty(Order = 1, PropertyName = "plugin_list")]
    public PluginListDto PluginList { get; set; } = new(plugins: []);
}
