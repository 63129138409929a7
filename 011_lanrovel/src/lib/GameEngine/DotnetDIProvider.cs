/*
 * Builds dependency-injection containers for two flows. The invitation provider holds only the
 * login and the TablesMgr client. The game-engine provider first optionally pulls the asset
 * configuration from the server, then registers logging, login, catalogs, options, websocket, HTTP
 * clients, lobby, engine and plugin host. Caller-supplied callbacks insert platform-specific
 * plugin-build and assembly-loader registrations at fixed points. Each call returns a new provider
 * that the caller owns and must dispose.
 */
using lanrovel.client.CatalogsMgr;
using lanrovel.client.FSM;
using lanrovel.client.GameEngineCatalog;
using lanrovel.client.Network;
using lanrovel.plugins.host;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.Options;

namespace lanrovel.lib.GameEngine;

public static class DotnetDIProvider
{
    /// <summary>
    /// Settings-free DI provider for the invitation flow
    /// </summary>
    /// <returns></returns>
    public static ServiceProvider BuildInvitationProvider(ILogin login, string tablesMgrEndpoint)
    {
        var sc = new ServiceCollection();
        sc.AddSingleton(provider => login);
        sc.AddTablesMgrClient(tablesMgrEndpoint);

        return sc.BuildServiceProvider();
    }

    /// <summary>
    /// Builds the DI provider for the game engine.
    /// Async to allow fetching the asset configuration from the server.
    /// </summary>
    public static async Task<ServiceProvider> BuildGameEngineProvider(
        bool isTestingMode,
        ILogin login,
        ILoggerFactory loggerFactory,
        CatalogsMgrConfig catalogsMgrConfig,
        string usersMgrEndpoint,
        string tablesMgrEndpoint,
        Action<IServiceCollection> registerAssemblyLoader,
        Action<IServiceCollection> registerPluginBuild)
    {
        // The comparison ignores case, so "Server-Defined" also triggers the fetch; it is awaited
        // before any registration happens.
        if (string.Equals(catalogsMgrConfig.AssetStoreType, "server-defined", StringComparison.OrdinalIgnoreCase))
        {
            await CatalogConfigHelper.Instance.SetAssetConfigFromServer(catalogsMgrConfig);
        }

        // initCommand is never assigned, so the options always carry a null InitCommand.
        string? initCommand = null;
        IOptions<GameEngineOptions> gameEngineOptions = Options.Create(new GameEngineOptions
        {
            InitCommand = initCommand,
            IsTestMode = isTestingMode,
        });

        var sc = new ServiceCollection();

        // Logging
        sc.AddSingleton(loggerFactory);
        // Registers a non-generic ILogger with category "GameEngine", created from the factory
        // registered just above.
        sc.AddSingleton(sp =>
                        {
                            var loggerFactory = sp.GetRequiredService<ILoggerFactory>();
                            return loggerFactory.CreateLogger("GameEngine")   ;
                        });

        // Register open generic ILogger<T> so logging categories expand correctly
        sc.AddSingleton(typeof(ILogger<>), typeof(Logger<>));

        // The factory lambdas return the same captured instance on every resolution.
        sc.AddSingleton(provider => login);

        sc.AddSingleton(provider => catalogsMgrConfig);
        sc.AddCatalogsMgr();
        // Game-project catalog
        sc.AddSingleton<IGameProjectCatalog, GameProjectCatalogImpl>();

        sc.AddSingleton(provider => gameEngineOptions);

        sc.AddBgWebSocket();

        // A typed HttpClient with a JSON Accept header and a 100-second timeout; new Uri throws if
        // usersMgrEndpoint is not an absolute URI.
        sc.AddHttpClient<IUsersMgrClient, UsersMgrClientImpl>(client =>
        {
            client.BaseAddress = new Uri(usersMgrEndpoint);
            client.DefaultRequestHeaders.Accept.ParseAdd("application/json");
            client.Timeout = TimeSpan.FromSeconds(100);
        });

        // TablesMgr HTTP surface
        sc.AddTablesMgrClient(tablesMgrEndpoint);

        // Runs before the engine registrations, so a service the callback registers that is also
        // registered later is resolved from the later registration.
        registerPluginBuild(sc);

        sc.AddLobbyInGame();

        sc.AddSingleton<IGameEngineCatalog, GameEngineCatalogImpl>();

        sc.AddGameEngine(ServiceLifetime.Singleton);

        sc.AddDirectPluginHost();

        // Register platform plugin loader
        registerAssemblyLoader(sc);

        return sc.BuildServiceProvider();
    }
}
