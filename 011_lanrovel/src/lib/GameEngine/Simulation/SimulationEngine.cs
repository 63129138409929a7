using System;
using System.Collections.Generic;
using lanrovel.plugins.interfaces;
using lanrovel.plugins.models;
using lanrovel.shared.BGUI;

namespace lanrovel.lib.GameEngine.Simulation;

/// <summary>
/// One headless game: its rule engine and the sink that stands in for the table surface and the
/// server. A replay engine (<see cref="IsReplay"/>) is fed stored turns one at a time.
/// </summary>
public sealed class SimulationEngine
{
    // The stored turns applied so far, in order; the engine folds this prefix on every update.
    private readonly List<Rule_Engine_GameTurn> _applied = new();

    public SimulationEngine(IRuleEngine engine, HeadlessSimulationUpdates sink)
    {
        Engine = engine;
        Sink = sink;
    }

    public IRuleEngine Engine { get; }

    public HeadlessSimulationUpdates Sink { get; }

    /// <summary>True for an engine built for replay: not dealt, and fed stored turns.</summary>
    public bool IsReplay { get; init; }

    /// <summary>
    /// Applies the next stored turn. A turn whose index is not the next one (0, 1, 2…) is not
    /// applied; a marker ends the replay; only an applied turn counts toward the next index.
    /// </summary>
    public StoredTurnStep ApplyStoredTurn(IValidTurn turn)
    {
        if (!IsReplay)
            throw new InvalidOperationException("Stored turns are applied to a replay engine only (BuildReplayEngineAsync).");
        if (turn.TurnIndex != _applied.Count)
            return StoredTurnStep.NotForward;
        var ordered = new List<Rule_Engine_GameTurn>(_applied);
        ordered.AddRange(ServerToRules.Turns(new List<IValidTurn> { turn }));
        var step = ReplayStep.Forward(Engine, ordered, _applied.Count);
        if (step == StoredTurnStep.Applied)
            _applied.Add(ordered[^1]);
        return step;
    }
}
