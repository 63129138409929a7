/*
 * Declares the game engine catalog contract: create, update, delete and look up engines, and read
 * or replace each engine's plugin list. The plugin list DTOs map to snake_case JSON keys. The
 * list's language defaults to CSharp.
 */
using lanrovel.shared.CatalogsMgr.Models;
using Newtonsoft.Json;

namespace lanrovel.client.GameEngineCatalog;

public interface IGameEngineCatalog
{
    Task<GameEngine> CreateGameEngine(int minPlayers, int maxPlayers, string name, string description);
    Task<GameEngine> UpdateGameEngine(string gameEngineUid, int minPlayers, int maxPlayers, string name, string description);
    Task DeleteGameEngine(string gameEngineUid);

    Task<List<GameEngine>> GetGameEngineWithExactName(string name);
    Task<GameEngine?> GetGameEngine(string gameEngineUid);
    Task<List<GameEngine>> GetAllGameEngines();

    Task<PluginListDto?> GetPluginList(string gameEngineUid);
    Task SetPluginList(string gameEngineUid, PluginListDto pluginList);
}

public static class PluginLanguage
{
    public const string CSharp = "CSharp";
}

public class PluginListDto(List<PluginOptionsDto> plugins)
{
    [JsonProperty(Order = 1, PropertyName = "plugins")]
    public List<PluginOptionsDto> Plugins { get; set; } = plugins;

    [JsonProperty(Order = 2, PropertyName = "language")]
    public string Language { get; set; } = PluginLanguage.CSharp;
}

public class PluginOptionsDto(string pluginId)
{
    [JsonProperty(Order = 1, PropertyName = "plugin_id")]
    public string PluginId { get; set; } = pluginId;

    [JsonProperty(Order = 2, PropertyName = "config")]
    public Dictionary<string, object>? Config { get; set; }
}
