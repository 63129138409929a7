using System.Globalization;
using System.Numerics;

using Newtonsoft.Json.Linq;

using lanrovel.plugins.interfaces;

namespace lanrovel.plugins.ruleengine;

// The plugins' verdicts on the game's end as a whole, read from their statuses.
//
// A plugin reports its own verdict under the `outcome` key of its status:
//
//   "outcome": { "over": true, "winner_kind": "seat", "winner": [3],
//                "scores": { "1": 10, "3": 14 }, "reason": "fewest marks" }
//
// `over` is the VERDICT: the game the plugin runs is finished. A plugin that
// reports it false, or reports none at all, has reported nothing about the end.
// Keeping that bit separate from the outcome is what keeps a DRAW distinct from
// "the plugin has not decided":
//
//   "outcome": { "over": true, "winner_kind": "draw", "winner": [],
//                "scores": { "1": 10, "2": 10 }, "reason": "two left in the draw" }
//
// `winner_kind` says how to read `winner`: `seat` carries one seat, `team` one
// or more, `draw` and `none` none. `scores` is optional; a score keyed by a name
// rather than a seat is read as nothing.

/// <summary>Reads the plugins' verdicts on the game's end out of their statuses.</summary>
public static class GameOutcomes
{
    /// <summary>
    /// The first outcome the plugins' statuses name, or <c>null</c> when none names one.
    /// </summary>
    public static GameOutcome? Read(IReadOnlyDictionary<string, string>? publicStates)
        => ReadAll(publicStates).Select(r => r.Outcome).OfType<GameOutcome>().FirstOrDefault();

    /// <summary>
    /// Every verdict the plugins have reported, in the order they are read.
    /// <c>Outcome</c> is <c>null</c> when the verdict could not be read, and
    /// <c>Malformed</c> then says why.
    /// </summary>
    internal static IEnumerable<(string Plugin, GameOutcome? Outcome, string? Malformed)> ReadAll(
        IReadOnlyDictionary<string, string>? publicStates)
    {
        // Statuses arrive ordered by plugin name, so "first" in Read and in a disagreement is the
        // ordinally smallest plugin, stable across re-reads.
        foreach (var (plugin, status) in PluginStatuses.Read(publicStates))
        {
            // The verdict only binds once the rule says the game is over.
            if (Prop(status, "outcome") is not JObject outcome) continue;
            // Only a real JSON true counts as over; a string "true" or a 1 leaves the plugin
            // silent on the end rather than ending the game.
            if (Prop(outcome, "over") is not { Type: JTokenType.Boolean } over
                || !over.Value<bool>()) continue;
            // A verdict that fails to parse is still yielded, with a null outcome and its reason,
            // so GameVerdicts can report it instead of treating the plugin as silent.
            yield return (plugin, Parse(plugin, outcome, out var malformed), malformed);
        }
    }

    private static GameOutcome? Parse(string plugin, JObject o, out string? malformed)
    {
        // A missing or non-string kind becomes the empty string, which no kind accepts, so it is
        // reported as an unknown kind.
        var kind = Prop(o, "winner_kind") is { Type: JTokenType.String } k ? k.Value<string>() ?? "" : "";
        var winners = new List<int>();
        malformed = null;

        // A bare integer and an array both read as seats; a missing or null winner falls through
        // with an empty list, which only draw and none accept.
        switch (Prop(o, "winner"))
        {
            // Seat returns null for an integer too large for int, which the next case turns into
            // an out-of-range complaint.
            case JToken { Type: JTokenType.Integer } one when Seat(one) is { } s:
                winners.Add(s);
                break;
            case JToken { Type: JTokenType.Integer } one:
                malformed = "a seat number out of range";
                return null;
            case JArray seats:
                foreach (var token in seats)
                {
                    if (token.Type != JTokenType.Integer) { malformed = "a winner that is not a seat number"; return null; }
                    if (Seat(token) is not { } seat) { malformed = "a seat number out of range"; return null; }
                    winners.Add(seat);
                }
                break;
            // Any other JSON type, such as a string or object, is rejected; the guard excludes
            // null so an explicit null winner reads as no winner.
            case JToken { Type: not JTokenType.Null }:
                malformed = "a winner that is not a seat number";
                return null;
        }
        // Seats are numbered from 1, so 0 or a negative number is rejected even when the kind
        // would accept the count.
        if (winners.Any(s => s < 1)) { malformed = "a seat below 1"; return null; }
        // A repeated seat, as in [2, 2], is rejected rather than folded, so a team's size is never
        // overstated.
        if (winners.Distinct().Count() != winners.Count) { malformed = "a seat named twice"; return null; }

        // The kind decides what the winner list may hold. A seat has one, a team
        // has any number and a draw or a stand-down has none; a verdict that
        // names a winner and says nobody won is not a verdict this engine may
        // act on.
        bool? admits = kind switch
        {
            GameOutcome.Seat => winners.Count == 1,
            GameOutcome.Team => winners.Count >= 1,
            GameOutcome.Draw => winners.Count == 0,
            GameOutcome.None => winners.Count == 0,
            _ => null
        };
        // Kinds compare case-sensitively: "Seat" is unknown even though member names are read
        // case-insensitively.
        if (admits is null)
        {
            malformed = "an unknown winner kind '" + kind + "'";
            return null;
        }
        if (admits is false)
        {
            malformed = $"{winners.Count} winner(s) for the kind '{kind}'";
            return null;
        }

        // Scores are a convenience: a value that is not a number is left out
        // rather than taking the verdict down with it.
        var scores = new Dictionary<int, double>();
        // A seat key that is not an integer, such as "north", is skipped; a later duplicate key
        // differing only in case would overwrite an earlier one.
        if (Prop(o, "scores") is JObject scoresObj)
            foreach (var property in scoresObj.Properties())
                if (int.TryParse(property.Name, NumberStyles.Integer, CultureInfo.InvariantCulture, out var scoreSeat)
                    && Score(property.Value) is { } score)
                    scores[scoreSeat] = score;

        var reasonToken = Prop(o, "reason");
        // The reason is free text and defaults to empty; it plays no part in agreement or in the
        // end key.
        var reason = reasonToken is { Type: JTokenType.String } r ? r.Value<string>() ?? "" : "";
        return new GameOutcome(plugin, kind, winners, scores, reason);
    }

    /// <summary>
    /// Newtonsoft boxes JSON integers as long, so the int branch rarely matches; the range check
    /// keeps a large value from wrapping into a plausible seat.
    /// </summary>
    private static int? Seat(JToken t) => t is JValue { Value: int i } ? i
        : t is JValue { Value: long j } && j is >= int.MinValue and <= int.MaxValue ? (int)j : null;

    // An unambiguous number only, and a value that is not one is left out of
    // the scores rather than read as whatever it looks like. JSON numbers
    // arrive boxed as the .NET integer or float types.
    private static double? Score(JToken t) => (t as JValue)?.Value switch
    {
        int i => i,
        long l => l,
        double d => d,
        float f => f,
        decimal m => (double)m,
        System.Numerics.BigInteger b => (double)b,
        _ => null
    };

    // The one reading of a status's own members, shared with GameVerdicts so
    // the two cannot drift: case-insensitive, and nothing where there is none.
    private static JToken? Prop(JObject o, string name) => PluginStatuses.Prop(o, name);
}

// The game's verdict: the plugins' outcomes read together.
//
// Every plugin may say it is over, so the reporting plugins are read as one
// verdict: they must agree on who won and on the scores they show between them.
// Two plugins disagreeing is reported rather than chosen between.

/// <summary>
/// The plugins' verdicts on the game's end, read together: the game either ended
/// or its rules could not agree how it ended.
/// </summary>
public sealed class GameVerdict
{
    public GameVerdict(GameOutcome? outcome, string? disagreement, IReadOnlyList<string> claims)
    {
        Outcome = outcome;
        Disagreement = disagreement;
        Claims = claims;
    }

    /// <summary>The game's outcome, or <c>null</c> when the game is not over or its plugins disagree.</summary>
    public GameOutcome? Outcome { get; }

    /// <summary>
    /// Why there is no outcome although a plugin says the game is over: an outcome
    /// that could not be read, or plugins that disagree. Named rather than dressed
    /// up as a winner.
    /// </summary>
    public string? Disagreement { get; }

    /// <summary>
    /// The plugins' own statements that they want a person in the game: each
    /// plugin's line, named by plugin, in the order their statuses are read.
    /// </summary>
    public IReadOnlyList<string> Claims { get; }

    /// <summary>True when the game's end is settled or cannot be settled: the cue to clean up.</summary>
    public bool Over => Outcome is not null || Disagreement is not null;
}

// Whether the game's ending is one already counted.
//
// A game's rules are read afresh every time, and a re-read must not count the
// game over twice, and a game that comes back open must be noticed. One tracker
// keeps these readings to a single edge.
//
// The key is the verdict in full: an ending and a disagreement are told apart by it.

/// <summary>Where a game stands by the plugins' own report, and whether the end of it is new.</summary>
public sealed class GameEndTracker
{
    /// <summary>
    /// Null while the game is open; otherwise the text of the verdict last counted, so equal
    /// verdicts read again compare equal.
    /// </summary>
    private string? _key;

    /// <summary>
    /// The verdict the game is standing under, while it is over: the verdict rather
    /// than the outcome, so a disagreement's reason is kept too.
    /// </summary>
    public GameVerdict? Standing { get; private set; }

    /// <summary>True while the plugins say the game is over.</summary>
    public bool IsOver => _key is not null;

    /// <summary>
    /// Folds a verdict the game has just been read through, and reports whether it
    /// changed what the game is standing as. <c>Ended</c> and <c>Reopened</c> are the
    /// edges; <c>Changed</c> is an ended game whose verdict changed.
    /// </summary>
    public GameEndChange Observe(GameVerdict verdict)
    {
        ArgumentNullException.ThrowIfNull(verdict);
        // A verdict that is not over maps to null, the same as the open state, so repeated open
        // readings report nothing.
        var next = verdict.Over ? Key(verdict) : null;
        // Same key means same standing: a re-read of an unchanged end reports None and leaves
        // Standing as it was.
        if (next == _key) return GameEndChange.None;

        var wasOver = _key is not null;
        _key = next;
        // Standing is replaced on every change, so after Changed it holds the newest verdict, not
        // the first.
        Standing = verdict.Over ? verdict : null;
        if (next is null) return GameEndChange.Reopened;
        return wasOver ? GameEndChange.Changed : GameEndChange.Ended;
    }

    /// <summary>Forgets the standing: a fresh game is not one the previous one ended.</summary>
    public void Reset()
    {
        _key = null;
        Standing = null;
    }

    /// <summary>
    /// Winners are sorted and scores ordered by seat so two plugin orderings of the same ending
    /// give one key. "R" keeps every digit of a score, so 10 and 10.000001 are different endings.
    /// The reason and reporting plugin are left out, so a reworded reason alone never counts as a
    /// change.
    /// </summary>
    private static string Key(GameVerdict v) => v.Outcome is { } o
        ? string.Join("|", "end", o.WinnerKind, string.Join("+", o.Winners.Order()),
            string.Join(" ", o.Scores.OrderBy(s => s.Key).Select(s => s.Key.ToString(CultureInfo.InvariantCulture) + ":" + s.Value.ToString("R", CultureInfo.InvariantCulture))))
        : "disagree|" + v.Disagreement;
}
