namespace lanrovel.plugins.models;

/// <summary>
/// The two Stage-I seams between ContainerGraph and the world it lives in.
/// The interface lives in the contracts library (not in the engine) so both
/// Java and Unity hosts can implement it — the Stack Exchange test, applied
/// once more.
///
/// Everything the graph could not do for itself is on this side of the seam:
/// instantiating a cell (Unity prefab spawn), recording the instantiation so
/// it replays on late join, and deciding — from agreed inputs only — whether
/// a cell is keyed by its site rather than by (x, y).
///
/// The host is the graph's owner by construction (the graph lives inside its
/// RuleEngine), so neither method takes the engine as a parameter: an
/// implementation reaches its engine through whatever back-reference it was
/// constructed with.
/// </summary>
public interface IGridCellHost
{
  /// <summary>
  /// Is a game move executing right now? A move-time entry point uses this to
  /// pick its lane: while a move runs it passes the move's own seq, otherwise
  /// it mints a Local (9e-γ).
  /// </summary>
  bool IsExecutingMove { get; }

  /// <summary>
  /// Guarantee a cell exists at (gridGuid, x, y) and return its container.
  /// Cells already present (the 144 pre-instantiated on an authored site) are
  /// returned as-is; only a plugin growing the grid costs a spawn.
  ///
  /// Three of the snapshot's five containers silently mint a default 4×4 grid
  /// when a plugin names one of its (unspawned) cells; the recorded
  /// instantiation is what pre-empts that on late join.
  /// </summary>
  ContainerDto EnsureGridCell(Guid gridGuid, int x, int y);
}
