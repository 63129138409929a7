using System.Globalization;
using System.Text.Json;
using lanrovel.lib.RuleEngine.Autoplay;
using lanrovel.plugins.ruleengine;

namespace lanrovel.app.BotRun;

/// <summary>
/// How a finished (or unfinished) game is presented, one way for every command.
/// </summary>
internal static class GameReport
{
  /// <summary>The serializer options for JSON output.</summary>
  public static readonly JsonSerializerOptions Json = new()
  { PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower };

  /// <summary>
  /// A single line describing how a game ended. The endings must never read
  /// the same: two rule engines DISAGREEING is a different thing from one
  /// game not terminating.
  /// </summary>
  public static string Describe(HeadlessRunResult r)
  {
    // Checked first so a run whose engines disagreed never reads as a win, even when an outcome
    // was also published.
    if (r.Disagreement != null)
      return $"RULES DISAGREE after {r.ActionsExecuted} actions: {r.Disagreement}";
    // Seats are sorted by key and values use the invariant culture, e.g. "p0:1.5 p1:0", so lines
    // match across locales.
    if (r.Outcome is { } o)
      return $"{o.WinnerToken} ({(o.Reason.Length > 0 ? o.Reason : o.WinnerKind)}), scores {
        string.Join(" ", o.Scores.OrderBy(s => s.Key).Select(s => $"p{s.Key}:{s.Value.ToString(CultureInfo.InvariantCulture)}"))}, {r.ActionsExecuted} actions";
    if (r.ReachedTerminal)
      return $"ended in phase '{r.FinalPhase}' with no published outcome, {r.ActionsExecuted} actions";
    return r.StuckReason != null
      ? $"STUCK after {r.ActionsExecuted} actions: {r.StuckReason}"
      : $"DID NOT FINISH after {r.ActionsExecuted} actions (phase '{r.FinalPhase}'): no seat had a move, or the action cap was reached";
  }

  /// <summary>The closing summary, identical for every command.</summary>
  public static IEnumerable<string> Summary(IReadOnlyCollection<HeadlessRunResult> results)
  {
    var finished = results.Count(r => r.ReachedTerminal);
    yield return $"{finished}/{results.Count} game(s) finished.";
    // Only published outcomes are grouped; a run that finished without one counts as finished but
    // appears in no winner line.
    foreach (var g in results.Select(r => r.Outcome)
                              .OfType<GameOutcome>()
                              .GroupBy(o => o.WinnerToken)
                              .OrderByDescending(g => g.Count()))
      yield return g.Key == "Draw" ? $"  draws: {g.Count()}" : $"  {g.Key} won: {g.Count()}";
    if (finished < results.Count)
      yield return $"  not finished: {results.Count - finished}";
  }
}
