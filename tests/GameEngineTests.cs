using System.Reflection;
using lanrovel.client.FSM;
using lanrovel.client.Network;
using lanrovel.lib.GameEngine;
using lanrovel.lib.GameEngine.Simulation;
using lanrovel.lib.RuleEngine.Autoplay;
using lanrovel.plugins.host;
using lanrovel.plugins.models;
using lanrovel.plugins.ruleengine;
using lanrovel.PluginsMgr;
using lanrovel.shared.BGUI;
using lanrovel.shared.PluginsMgr;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json.Linq;

namespace lanrovel.Tests;

public class GameEngineTests
{
    // Two seats take turns to run "draw"; the game ends once they have drawn as often as the common
    // pile holds cards, and the seat that drew last wins. Each draw shows the next seat on the
    // whose-move label.
    private const string DrawRaceSource = """
        using System.Collections.Generic;
        using System.Threading.Tasks;
        using lanrovel.plugins.interfaces;
        using lanrovel.plugins.models;

        public sealed class DrawRaceManipulation : IManipulation
        {
            private ISortHandManipulatorHost _host;
            private int _seat = 1, _draws, _last;

            public void InitializeFromPlugin(ISortHandManipulatorHost host) { _host = host; _seat = 1; _draws = 0; }

            public List<ManipulationFunction> GetFunctions()
                => new() { new ManipulationFunction { UID = "draw", Name = "Draw", AcceptedContexts = new() { "WIDGET" } } };

            private bool Over => _draws > 0 && _draws >= _host.GetPileByAddress(0, 0, 0).Count;

            public Task<bool> ExecuteFunction(ManipulationCommand command, PluginConfig config)
            {
                if (Over) return Task.FromResult(false);
                _draws++;
                _last = _seat;
                _seat = 3 - _seat;
                _host.SetEngineLabel(5, _seat.ToString());
                return Task.FromResult(true);
            }

            public string GetPublicStateJson() => Over
                ? "{\"status\":{\"outcome\":{\"over\":true,\"winner_kind\":\"seat\",\"winner\":[" + _last + "],\"reason\":\"drew last\"}}}"
                : "{\"status\":{\"engineMoves\":true,\"turnSeat\":" + _seat + ",\"actions\":[{\"run\":\"draw\",\"seat\":" + _seat + "}]}}";
        }
        """;

    private static readonly List<DorrovanComponentInfo> Components = new()
    {
        new("deck-1", "DeckOfCards", "", new ContainerAddress(5, 0, 9, 0)),
        new("pile", "LandingPad", "StockPile", new ContainerAddress(1, 0, 0, 0)),
    };

    private static readonly List<DeckInfo> Decks = new()
    {
        new() { DeckGuid = "deck-1", DeckName = "Deck", Cards = Enumerable.Range(1, 6).Select(i => new CardInfo { CardGuid = $"card-{i}", DisplayName = $"C{i}" }).ToList() },
    };

    private static readonly List<Rule_Engine_Player> Players = new() { new(1, "P1", "p1"), new(2, "P2", "p2") };

    // The engine as SavedProjectRunner builds it: offline lobby and login, in-process plugin build,
    // direct plugin host.
    private static async Task<(ServiceProvider Provider, ISimulationHost Host, PreparedSimulation Prepared)> PrepareAsync()
    {
        var services = new ServiceCollection();
        services.AddLogging();
        services.Configure<GameEngineOptions>(o => o.InitCommand = "");
        services.AddSingleton(Offline<ILobbyInGame>());
        services.AddSingleton(Offline<ILogin>());
        services.AddBuiltinPluginBuild();
        services.AddDirectPluginHost();
        services.AddGameEngine(ServiceLifetime.Singleton);
        var provider = services.BuildServiceProvider();
        var host = (ISimulationHost)provider.GetRequiredService<IGameEngine>();
        var prepared = await host.PrepareSimulationAsync(new List<PluginResource>
        {
            new("DrawRace", PluginConfig.Empty, new List<FileTextContent> { new("DrawRace.cs", DrawRaceSource) }),
        });
        return (provider, host, prepared);
    }

    private static Task<HeadlessRunResult> PlayAsync(SimulationEngine sim)
        => new HeadlessGameRunner(sim.Engine, () => sim.Sink.CurrentFsm, () => sim.Sink.DequeueManipulation(), "p1")
            .RunAsync(new HeadlessRunOptions { SeatCount = 2 });

    [Fact]
    public async Task SimulationFromCompiledRulePlaysToItsEnd()
    {
        var (provider, host, prepared) = await PrepareAsync();
        await using var _ = provider;

        var sim = await host.BuildSimulationEngineAsync(prepared, Components, Decks, 7, Players);
        // The opening deal put the compiled deck on the pile the sink reported.
        Assert.Equal(6, sim.Engine.REng_GetState().Containers.Single(c => c.ContainerId == "pile").Cards.Count);
        Assert.Equal("7", sim.Sink.Labels[UIUpdate.LabelCacheKey(0, 13, 0)]);

        var result = await PlayAsync(sim);

        Assert.True(result.ReachedTerminal, result.StuckReason);
        Assert.Equal("p2", result.Outcome!.WinnerToken);
        Assert.Equal(new[] { 1, 2, 1, 2, 1, 2 }, result.MoveScript.Select(a => a.Seat));
        // The seat came from the sink's FSM snapshot once the rules showed whose move it is.
        Assert.StartsWith("Game FSM in State", result.FinalPhase);
        Assert.Equal(6, sim.Sink.SentTurns.Count);
        Assert.All(sim.Sink.SentTurns, t => Assert.Equal("p1", t.Author));
    }

    [Fact]
    public async Task ReplayAppliesStoredTurnsInOrderAndStopsAtAMarker()
    {
        var (provider, host, prepared) = await PrepareAsync();
        await using var _ = provider;
        var played = await host.BuildSimulationEngineAsync(prepared, Components, Decks, 7, Players);
        await PlayAsync(played);
        // The turns as the table stores them: numbered from 0, payloads as JSON.
        var stored = played.Sink.SentTurns
            .Select((t, i) => (IValidTurn)new ValidTurn(JToken.Parse(t.Payload), i, "", t.Author, "ordered"))
            .ToList();

        var replay = await host.BuildReplayEngineAsync(prepared, Components, Decks, 7, Players);
        Assert.True(replay.IsReplay);
        Assert.Equal(StoredTurnStep.NotForward, replay.ApplyStoredTurn(stored[1]));
        foreach (var turn in stored)
            Assert.Equal(StoredTurnStep.Applied, replay.ApplyStoredTurn(turn));
        Assert.Equal("p2", GameVerdicts.Read(replay.Engine.REng_GetPluginPublicStates()).Outcome!.WinnerToken);

        var reset = new ValidTurn(JToken.FromObject(new GameResetMove { MoveType = MoveTypes.GameReset, Seed = 8 }), stored.Count, "", "p1", "ordered");
        Assert.Equal(StoredTurnStep.HardReset, replay.ApplyStoredTurn(reset));
        // A played game is not fed stored turns.
        Assert.Throws<InvalidOperationException>(() => played.ApplyStoredTurn(stored[0]));
    }

    // An interface whose events take any handler and whose other members throw.
    private static T Offline<T>() where T : class => DispatchProxy.Create<T, OfflineProxy>();

    public class OfflineProxy : DispatchProxy
    {
        protected override object? Invoke(MethodInfo? method, object?[]? args)
            => method!.Name.StartsWith("add_") || method.Name.StartsWith("remove_") ? null
               : method.Name == nameof(IAsyncDisposable.DisposeAsync) ? ValueTask.CompletedTask
               : throw new NotSupportedException(method.Name + ": offline");
    }
}
