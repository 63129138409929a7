/*
 * Implements the game engine catalog on top of the "engines" catalog and its assets store. Engine
 * records are created, updated, deleted and read through the catalog API, and each create or
 * update also applies the same access control spec. Listing and exact-name lookup both page
 * through results with a cursor until none is returned. Each engine's plugin list is kept as a
 * JSON asset under one fixed name, which SetPluginList writes and GetPluginList reads back as the
 * latest version.
 */
using lanrovel.client.CatalogsMgr;
using lanrovel.shared.CatalogsMgr;
using lanrovel.shared.CatalogsMgr.Models;
using lanrovel.shared.ClientServer.Common;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;

namespace lanrovel.client.GameEngineCatalog;

public class GameEngineCatalogImpl : IGameEngineCatalog
{
    /// <summary>
    /// Shared asset name, so the list that SetPluginList saves is the one GetPluginList finds.
    /// </summary>
    private const string PluginListAssetName = "pluginList.json";

    private readonly ICatalogsMgrApi _catalogsMgrApi;
    private readonly ICatalogApi<GameEngine> _catalogApi;
    private readonly IAssetsApi _assetsApi;
    private readonly ILogger<GameEngineCatalogImpl> _logger;

    public GameEngineCatalogImpl(
        ICatalogsMgrApi catalogsMgrApi,
        ILogger<GameEngineCatalogImpl> logger)
    {
        _catalogsMgrApi = catalogsMgrApi;
        // The catalog and its assets API are resolved once here, so every method uses the same
        // catalog.
        _catalogApi = _catalogsMgrApi.GetCatalog<GameEngine>("engines");
        _assetsApi = _catalogApi.GetAssetsApi();
        _logger = logger;
    }

    async Task<GameEngine> IGameEngineCatalog.CreateGameEngine(int minPlayers, int maxPlayers, string name, string description)
    {
        var gameEngine = await _catalogApi.Create(UidPrefix: "game", new GameEngine.GameEngineBuilder()
            .WithName(name)
            .WithDescription(description)
            .WithPlayerRange(minPlayers, maxPlayers));

        // The engine must exist first, because the access control call targets its new Uid.
        await _catalogApi.SetAccessControl(catalogUid: gameEngine.Uid, new OneAccessControlSpec
        {
            TypePrefix = "a:",
            AccessLevel = "ro"
        });
        return gameEngine;
    }

    async Task<GameEngine> IGameEngineCatalog.UpdateGameEngine(string gameEngineUid, int minPlayers, int maxPlayers, string name, string description)
    {
        // A missing engine throws before access control or update run, so nothing is changed for
        // an unknown Uid.
        var existing = await _catalogApi.GetByUid(gameEngineUid)
            ?? throw new Exception($"GameEngine {gameEngineUid} not found");

        await _catalogApi.SetAccessControl(catalogUid: gameEngineUid, new OneAccessControlSpec
        {
            TypePrefix = "a:",
            AccessLevel = "ro"
        });

        // The builder starts from the stored record, and only name, description and player range
        // are overwritten.
        return await _catalogApi.Update(new GameEngine.GameEngineBuilder(existing)
            .WithName(name)
            .WithDescription(description)
            .WithPlayerRange(minPlayers, maxPlayers));
    }

    Task IGameEngineCatalog.DeleteGameEngine(string gameEngineUid)
        => _catalogApi.Delete(gameEngineUid);

    async Task<List<GameEngine>> IGameEngineCatalog.GetAllGameEngines()
    {
        var result = new List<GameEngine>();
        // A null cursor asks for the first page.
        string? cursor = null;
        do
        {
            var page = await _catalogApi.GetAll(20, cursor);
            if (page?.Items != null && page.Items.Count > 0)
            {
                result.AddRange(page.Items);
            }
            // A null page or an empty next cursor ends the loop. Items from every page before that
            // are kept.
            cursor = page?.NextCursor;
        } while (!string.IsNullOrEmpty(cursor));
        return result;
    }

    async Task<GameEngine?> IGameEngineCatalog.GetGameEngine(string gameEngineUid)
    {
        var gameEngine = await _catalogApi.GetByUid(gameEngineUid);
        if (gameEngine == null)
        {
            _logger.LogWarning("GameEngine {gameEngineUid} not found", gameEngineUid);
        }
        return gameEngine;
    }

    async Task<PluginListDto?> IGameEngineCatalog.GetPluginList(string gameEngineUid)
    {
        // Returns null when the engine has no plugin list asset, without reading any content.
        var assetInfo = await _assetsApi.GetLatestAssetInfo(gameEngineUid, PluginListAssetName);
        if (assetInfo == null)
        {
            return null;
        }
        var json = await _assetsApi.GetAsStringAsync(gameEngineUid, assetInfo);
        return JsonConvert.DeserializeObject<PluginListDto>(json);
    }

    async Task IGameEngineCatalog.SetPluginList(string gameEngineUid, PluginListDto pluginList)
    {
        // Indented JSON, written under the fixed asset name that GetPluginList reads.
        var json = JsonConvert.SerializeObject(pluginList, Formatting.Indented);

        await _assetsApi.SaveStringAssetAsync(gameEngineUid, PluginListAssetName, json);
    }

    async Task<List<GameEngine>> IGameEngineCatalog.GetGameEngineWithExactName(string name)
    {
        var result = new List<GameEngine>();
        string? cursor = null;
        do
        {
            var page = await _catalogApi.Search(new GameEngineSearchCriteria
            {
                Name = name,
                PageSize = 2,
                Cursor = cursor ?? ""
            });
            if (page?.Items != null && page.Items.Count > 0)
            {
                foreach (var gameEngine in page.Items)
                {
                    // Filter in-memory for an exact, case-sensitive match against the requested name.
                    if (gameEngine.Name == name)
                    {
                        result.Add(gameEngine);
                    }
                }
            }
            cursor = page?.NextCursor;
        } while (!string.IsNullOrEmpty(cursor));
        // Empty when no engine has exactly this name. Several matches are all returned.
        return result;
    }
}
