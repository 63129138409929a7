using DORROVAN.Shared.Data;
using lanrovel.lib.GameEngine;
using lanrovel.lib.GameEngine.Simulation;
using lanrovel.lib.RuleEngine.Autoplay;
using lanrovel.plugins.host;
using lanrovel.plugins.models;
using lanrovel.PluginsMgr;
using lanrovel.shared.BGUI;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace lanrovel.lib.BotRunner;

/// <summary>
/// Assembles a project into a runnable simulation and starts its games headless.
/// </summary>
public sealed class SavedProjectRunner : IAsyncDisposable
{
  private readonly ServiceProvider _provider;
  private readonly ISimulationHost _engine;
  private readonly PreparedSimulation _prepared;

  private SavedProjectRunner(
      ServiceProvider provider, ISimulationHost engine, PreparedSimulation prepared,
      DORROVAN.Shared.Data.AssembledProject project, List<DorrovanComponentInfo> components,
      List<DeckInfo> decks, List<PluginResource> plugins, List<PluginOverlayNote> notes)
  {
    _provider = provider;
    _engine = engine;
    _prepared = prepared;
    Project = project;
    Components = components;
    Decks = decks;
    Plugins = plugins;
    Notes = notes;
  }

  /// <summary>The assembled project — the setup JSON plus the world its names
  /// resolve to.</summary>
  public AssembledProject Project { get; }

  /// <summary>The componentization the bots play with — the compiled world's components
  /// (<see cref="CompiledWorld.ToEngine"/>), after any component adjustment. The setup
  /// compiles once and each game starts from it.</summary>
  public List<DorrovanComponentInfo> Components { get; }

  /// <summary>The decks the bots play from, as the compiled world yields them.</summary>
  public List<DeckInfo> Decks { get; }

  /// <summary>The game's plugins with the <b>builtin</b> (core) ones overlaid from the
  /// core catalogue's live writes (<see cref="DORROVAN.Shared.Data.LiveBuiltinPluginOverlay"/>).</summary>
  public List<PluginResource> Plugins { get; }

  /// <summary>The builtin overlay's notes.</summary>
  public List<PluginOverlayNote> Notes { get; }

  /// <summary>
  /// Assemble the project (<see cref="BundleAssembler.AssembleAsync"/>), compile its
  /// setup and stand up the engine over that world.
  ///
  /// <para><paramref name="adjustPlugins"/> rewrites the compiled plugin list before the
  /// engine builds, so a study can compare rule models over the same deal and policy.</para>
  ///
  /// <para><paramref name="adjustComponents"/> is its componentization twin: it rewrites
  /// the compiled world's components, which everything downstream reads.</para>
  ///
  /// <para><paramref name="adjustTimeline"/> rewrites the setup JSON before it is read.</para>
  /// </summary>
  public static async Task<SavedProjectRunner> LoadAsync(
      IProjectAssetSource source, string game, string playfield,
      Func<List<CompiledPluginSpec>, List<CompiledPluginSpec>>? adjustPlugins = null,
      Action<List<DorrovanComponentInfo>>? adjustComponents = null,
      Func<string, string>? adjustTimeline = null)
  {
    var project = await DORROVAN.Shared.Data.BundleAssembler.AssembleAsync(source, game, playfield);

    var setupJson = project.SetupTimelineJson;
    // The setup JSON is rewritten before the strict reader runs, so the rewritten text must still
    // pass strict reading.
    if (adjustTimeline != null) setupJson = adjustTimeline(setupJson);
    var timeline = DORROVAN.Shared.Data.SetupTimelineStrictReader.Read(setupJson);
    var compiled = DORROVAN.Shared.Data.SetupCompiler.Compile(timeline, project.CompileOptions());
    // Felt rules are wired after compiling because they need both the timeline and the compiled
    // result.
    DORROVAN.Shared.Data.SetupCompiler.WireFeltRules(timeline, compiled);

    var (components, decks) = DORROVAN.Shared.Data.CompiledWorld.ToEngine(compiled);
    // Components are adjusted in place after conversion and before any game, so every game started
    // from this runner sees the same adjusted list.
    adjustComponents?.Invoke(components);
    // The builtin overlay is applied to the compiled plugin list first; the caller's adjustment
    // then sees the overlaid specs, and a null result falls back to them.
    var (pluginSpecs, notes) = await DORROVAN.Shared.Data.LiveBuiltinPluginOverlay.ApplyAsync(
        compiled.Components, compiled.Plugins, BuiltinPluginSources.ReadLiveAsync);
    var plugins = DORROVAN.Shared.Data.CompiledWorld.ToPluginResources(
        adjustPlugins?.Invoke(pluginSpecs) ?? pluginSpecs);

    // Per-process services only: a headless engine never touches the server, so the
    // lobby and login seams are offline stand-ins.
    var services = new ServiceCollection();
    services.AddLogging();
    // An empty init command keeps the engine from running a startup command.
    services.Configure<GameEngineOptions>(o => o.InitCommand = "");
    // Registered as instances so the engine's dependencies on lobby and login resolve without a
    // network.
    services.AddSingleton<lanrovel.client.FSM.ILobbyInGame>(new OfflineLobbyInGame());
    services.AddSingleton<lanrovel.client.Network.ILogin>(new OfflineLogin());
    services.AddBuiltinPluginBuild();
    services.AddDirectPluginHost();
    services.AddGameEngine(ServiceLifetime.Singleton);
    var provider = services.BuildServiceProvider();

    try
    {
      // A game engine lacking ISimulationHost is rejected here, while the provider can still be
      // disposed.
      var engine = provider.GetRequiredService<lanrovel.shared.BGUI.IGameEngine>() as ISimulationHost
          ?? throw new InvalidOperationException("The game engine does not support simulation runs (ISimulationHost).");

      var prepared = await engine.PrepareSimulationAsync(plugins);
      return new SavedProjectRunner(provider, engine, prepared, project, components, decks, plugins, notes);
    }
    catch
    {
      // The provider owns the engine and its singletons; if preparing fails, it is disposed before
      // rethrowing, since no runner exists to dispose it.
      await provider.DisposeAsync();
      throw;
    }
  }

  /// <summary>Start one game from the prepared world and run it to completion.</summary>
  public async Task<HeadlessRunResult> PlayAsync(
      int seed, HeadlessRunOptions? options = null,
      Func<SimulationEngine, Task>? afterSetup = null)
  {
    var sim = await StartAsync(seed);
    // The hook runs after setup and before the first move, so it can change the start position.
    if (afterSetup != null) await afterSetup(sim);
    var opts = options ?? new HeadlessRunOptions();
    // Zero means unset: the seat count falls back to the project's seat count.
    if (opts.SeatCount == 0) opts.SeatCount = Project.Seats;

    var runner = new HeadlessGameRunner(
        sim.Engine, () => sim.Sink.CurrentFsm, () => sim.Sink.DequeueManipulation(), "p1");
    return await runner.RunAsync(opts);
  }

  /// <summary>Start a game (engine built fresh per game) without running it.</summary>
  public Task<SimulationEngine> StartAsync(int seed)
      => _engine.BuildSimulationEngineAsync(_prepared, Components, Decks, seed, Seats());

  /// <summary>Start a replay engine from the given seed.</summary>
  public Task<SimulationEngine> StartReplayAsync(int seed)
      => _engine.BuildReplayEngineAsync(_prepared, Components, Decks, seed, Seats());

  /// <summary>Bot seats are synthesized as p1..p{Seats}.</summary>
  public static string SeatUid(int seat) => $"p{seat}";

  /// <summary>
  /// Seats are numbered from 1, so a 3-seat project yields p1, p2 and p3 with indices 1 to 3.
  /// </summary>
  private List<lanrovel.plugins.models.Rule_Engine_Player> Seats()
      => Enumerable.Range(1, Project.Seats)
                   .Select(i => new lanrovel.plugins.models.Rule_Engine_Player
                   {
                     PlayerUid = SeatUid(i), PlayerIndex = i, Name = $"P{i}"
                   })
                   .ToList();

  /// <summary>Play several games from the prepared world: seed i is
  /// <paramref name="baseSeed"/> + i.</summary>
  public async Task<List<HeadlessRunResult>> PlayManyAsync(
      int count, int baseSeed, Func<HeadlessRunOptions>? options = null,
      Func<SimulationEngine, Task>? afterSetup = null)
  {
    var results = new List<HeadlessRunResult>(count);
    for (int i = 0; i < count; i++)
    {
      // Games run one after another; for baseSeed 100 and count 3 the seeds are 100, 101 and 102.
      // Options are made anew per game, so one game's SeatCount default does not carry over.
      results.Add(await PlayAsync(baseSeed + i, options?.Invoke(), afterSetup));
    }
    return results;
  }

  public ValueTask DisposeAsync() => _provider.DisposeAsync();
}
