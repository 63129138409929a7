/*
 * Gathers the plugins' separate end-of-game reports into one `GameVerdict`. `PluginStatuses`
 * parses each plugin's public state in ordinal key order and finds its `status` member.
 * `GameOutcomes.ReadAll` turns each status into a `GameOutcome`. `GameVerdicts.Read` then settles
 * them: an unreadable verdict is reported first, next any pair of plugins that disagree, and
 * otherwise one outcome whose scores are merged from every plugin.
 */
using System.Globalization;

using Newtonsoft.Json.Linq;

namespace lanrovel.plugins.ruleengine;

public sealed class GameOutcome(string plugin, string winnerKind, IReadOnlyList<int> winners, IReadOnlyDictionary<int, double> scores, string reason)
{
    public const string Seat = "seat";
    public const string Team = "team";
    public const string Draw = "draw";
    public const string None = "none";

    public string Plugin { get; } = plugin;

    public string WinnerKind { get; } = winnerKind;

    public IReadOnlyList<int> Winners { get; } = winners;

    public IReadOnlyDictionary<int, double> Scores { get; } = scores;

    public string Reason { get; } = reason;

    /// <summary>
    /// Seat and team winners are listed in ascending order whatever order the plugin gave, so
    /// winners [3, 1] read as "p1+p3".
    /// </summary>
    public string WinnerToken => WinnerKind == Draw
        ? "Draw"
        : WinnerKind == None
            ? "None"
            : string.Join("+", Winners.Order().Select(s => "p" + s.ToString(System.Globalization.CultureInfo.InvariantCulture)));
}

public static class GameVerdicts
{
    public static GameVerdict Read(IReadOnlyDictionary<string, string>? publicStates)
    {
        var readings = GameOutcomes.ReadAll(publicStates).ToList();
        var claims = new List<string>();
        // `needs_person` lines are collected whether or not the game is over, and an empty string
        // adds no claim.
        foreach (var (plugin, status) in PluginStatuses.Read(publicStates))
            if (PluginStatuses.Prop(status, "needs_person") is JToken line &&
                line.Type == JTokenType.String && line.Value<string>() is { Length: > 0 } text)
                claims.Add(plugin + ": " + text);

        // When no reading is unreadable, `FirstOrDefault` returns the default tuple, whose Plugin
        // is null. The pattern rejects that tuple, so it only matches a real unreadable reading,
        // and that case is reported before any disagreement.
        if (readings.FirstOrDefault(e => e.Outcome is null) is { Plugin: not null } broken)
            return new GameVerdict(null, "the rules disagree on the game's end: " + broken.Plugin +
                " says it is over, but its outcome has " + broken.Malformed, claims);

        var outcomes = readings.Select(e => e.Outcome).OfType<GameOutcome>().ToList();
        // With no plugin saying it is over there is neither outcome nor disagreement, so
        // `GameVerdict.Over` is false.
        if (outcomes.Count == 0) return new GameVerdict(null, null, claims);

        // Every pair is compared, and the first differing pair in plugin order is the one
        // reported.
        for (var i = 0; i < outcomes.Count; i++)
            for (var j = i + 1; j < outcomes.Count; j++)
                if (Differs(outcomes[i], outcomes[j]) is { } place)
                    return new GameVerdict(null, $"the rules disagree on the game's end ({place}): " +
                        $"{outcomes[i].Plugin} says {Describe(outcomes[i])}, {outcomes[j].Plugin} says {Describe(outcomes[j])}", claims);

        var first = outcomes[0];
        var scores = new Dictionary<int, double>();
        // `TryAdd` keeps the first plugin's score for a seat. `Differs` has already ensured that
        // shared seats agree, so only seats missing elsewhere are added. For example, {1:10} and
        // {1:10, 2:8} merge to {1:10, 2:8}.
        foreach (var outcome in outcomes)
            foreach (var (seat, score) in outcome.Scores)
                scores.TryAdd(seat, score);
        return new GameVerdict(new GameOutcome(first.Plugin, first.WinnerKind, first.Winners, scores, first.Reason), null, claims);
    }

    private static string? Differs(GameOutcome a, GameOutcome b)
    {
        // Winners are compared as sorted lists, so [3, 1] and [1, 3] agree.
        if (a.WinnerKind != b.WinnerKind || !a.Winners.Order().SequenceEqual(b.Winners.Order()))
            return "the winner";
        // Only seats both plugins score are compared; a seat one omits is not a disagreement.
        foreach (var (seat, score) in a.Scores)
            if (b.Scores.TryGetValue(seat, out var other) && !other.Equals(score))
                return $"seat {seat}'s score";
        return null;
    }

    /// <summary>
    /// Reads, for example, "p3 (1:10 3:14)", with scores in seat order.
    /// </summary>
    private static string Describe(GameOutcome o) => o.WinnerToken +
        (o.Scores.Count == 0 ? "" : " (" + string.Join(" ", o.Scores.OrderBy(s => s.Key)
            .Select(s => s.Key.ToString(CultureInfo.InvariantCulture) + ":" + s.Value.ToString(CultureInfo.InvariantCulture))) + ")");
}

internal static class PluginStatuses
{
    internal static IEnumerable<(string Plugin, JObject Status)> Read(IReadOnlyDictionary<string, string>? publicStates)
    {
        if (publicStates is null) yield break;
        // Ordinal key order makes "first" in every caller deterministic.
        foreach (var (plugin, states) in publicStates.OrderBy(kv => kv.Key, StringComparer.Ordinal))
        {
            JObject? blob;
            try
            {
                // Date-like strings stay plain strings. A null state is read as empty text, and a
                // state that does not parse is skipped. A state that parses to something other
                // than an object yields no status.
                using var reader = new Newtonsoft.Json.JsonTextReader(new StringReader(states ?? "")) { DateParseHandling = Newtonsoft.Json.DateParseHandling.None };
                blob = JToken.ReadFrom(reader) as JObject;
            }
            catch (Newtonsoft.Json.JsonException) { continue; }
            if (Prop(blob, "status") is JObject status) yield return (plugin, status);
        }
    }

    internal static JToken? Prop(JObject? o, string name)
    {
        if (o is null) return null;
        // The first property matching case-insensitively wins when names differ only in case.
        return o.Properties().FirstOrDefault(p => string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase))?.Value;
    }
}
