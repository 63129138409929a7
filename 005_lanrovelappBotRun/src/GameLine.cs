/*
 * Flattens one headless game result into a record that is serialized as a single JSON line per
 * game.
 */
namespace lanrovel.app.BotRun;
using lanrovel.lib.RuleEngine.Autoplay;

/// <summary>
/// Winner, WinnerKind, Reason and Scores are null when the run published no outcome.
/// </summary>
internal sealed record GameLine(
  int Game, int Seed, bool Finished,
  string? Winner, string? WinnerKind, string? Reason,
  IReadOnlyDictionary<int, double>? Scores,
  string? Disagreement, string? StuckReason, string FinalPhase,
  int Actions, string Text,
  List<HeadlessRecordedAction>? Moves)
{
  /// <summary>
  /// Text reuses GameReport.Describe; Moves is the move script only when withMoves is true,
  /// otherwise null.
  /// </summary>
  public static GameLine From(int game, int seed, HeadlessRunResult r, bool withMoves)
    => new(game, seed, r.ReachedTerminal,
           r.Outcome?.WinnerToken, r.Outcome?.WinnerKind, r.Outcome?.Reason,
           r.Outcome?.Scores,
           r.Disagreement, r.StuckReason, r.FinalPhase, r.ActionsExecuted,
           GameReport.Describe(r),
           withMoves ? r.MoveScript : null);
}
