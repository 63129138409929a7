namespace lanrovel.lib.GameEngine.Simulation;

/// <summary>
/// What one forward replay step did with the stored turns (ReplayStep, SimulationEngine.ApplyStoredTurn).
/// </summary>
public enum StoredTurnStep
{
    /// <summary>The turns were applied and the engine's history agrees with them.</summary>
    Applied,

    /// <summary>Nothing to apply: the turn is not the next one the engine holds.</summary>
    NotForward,

    /// <summary>A reset, playfield-version or table-switch marker is among the pending turns; the step stops before it.</summary>
    Marker,

    /// <summary>The same as <see cref="Marker"/>: replay does not cross a hard reset.</summary>
    HardReset = Marker,

    /// <summary>The turns were applied but the engine's history diverged from them.</summary>
    Diverged,
}
