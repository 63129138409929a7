using DORROVAN.Shared.Data;
using lanrovel.client.FSM;
using lanrovel.lib.BotRunner;
using lanrovel.lib.GameEngine;
using lanrovel.lib.GameEngine.Simulation;
using lanrovel.plugins.models;
using lanrovel.plugins.ruleengine;
using lanrovel.shared.BGUI;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.Options;
using Newtonsoft.Json.Linq;
using System.Reflection;

namespace lanrovel.Tests;

public class GameEngineTests
{
    /// <summary>
    /// The saved project is read from the data folder beside the test binaries.
    /// </summary>
    private static readonly string Project = Path.Combine(AppContext.BaseDirectory, "data", "highcard");

    [Fact]
    public async Task ReplayAppliesStoredTurnsInOrderAndStopsAtAMarker()
    {
        // The engine as botrun joins it, over the saved project in data/highcard.
        await using var runner = await SavedProjectRunner.LoadAsync(new DirectoryProjectAssetSource(Project), "highcard", null);
        SimulationEngine played = null!;
        // Seed 7; afterSetup keeps the played engine so its sent turns can be read.
        var result = await runner.PlayAsync(7, afterSetup: sim => { played = sim; return Task.CompletedTask; });
        // The turns as the table stores them: numbered from 0, payloads as JSON.
        var stored = played.Sink.SentTurns
            .Select((t, i) => (IValidTurn)new ValidTurn(JToken.Parse(t.Payload), i, "", t.Author, "ordered"))
            .ToList();

        // Same seed 7 as the played game, so the stored turns replay onto the same setup.
        var replay = await runner.StartReplayAsync(7);
        Assert.True(replay.IsReplay);
        // stored[1] before stored[0] is out of order and gives NotForward; the loop below can
        // still apply every turn from 0.
        Assert.Equal(StoredTurnStep.NotForward, replay.ApplyStoredTurn(stored[1]));
        foreach (var turn in stored)
            Assert.Equal(StoredTurnStep.Applied, replay.ApplyStoredTurn(turn));
        // The replayed engine's public plugin states must give the same winner as the played game.
        Assert.Equal(result.Outcome!.WinnerToken, GameVerdicts.Read(replay.Engine.REng_GetPluginPublicStates()).Outcome!.WinnerToken);

        // A game-reset move, numbered right after the last stored turn, gives HardReset.
        var reset = new ValidTurn(JToken.FromObject(new GameResetMove { MoveType = MoveTypes.GameReset, Seed = 8 }), stored.Count, "", "p1", "ordered");
        Assert.Equal(StoredTurnStep.HardReset, replay.ApplyStoredTurn(reset));
        // A played game is not fed stored turns.
        Assert.Throws<InvalidOperationException>(() => played.ApplyStoredTurn(stored[0]));
    }

    /// <summary>A table session that ends at once: every call completes and does nothing.</summary>
    public class EndedTableSession : DispatchProxy
    {
        /// <summary>
        /// Task-returning calls complete at once; every other call returns null.
        /// </summary>
        protected override object? Invoke(MethodInfo? method, object?[]? args) =>
            method!.ReturnType == typeof(Task) ? Task.CompletedTask : null;
    }

    [Fact]
    public async Task SessionRunReturnsWhenTheTableSessionEndsBeforeAnyActivation()
    {
        IGameSession engine = new GameEngineImpl(DispatchProxy.Create<ILobbyInGame, EndedTableSession>(), null!, null!,
            NullLogger<GameEngineImpl>.Instance, Options.Create(new GameEngineOptions()), null!);
        // The 10-second limit turns a hang into a TimeoutException instead of a stuck test run.
        await engine.RunAsync(CancellationToken.None).WaitAsync(TimeSpan.FromSeconds(10));
    }
}
