using System.Collections.Generic;
using System.Linq;
using lanrovel.plugins.models;
using Newtonsoft.Json;

namespace lanrovel.lib.GameEngine;

/// <summary>
/// Typed access to resurrection's REPLAY markers (GameReset, PlayfieldVersion) in turn payloads —
/// the /replay and the visiting client read these same payloads off the log, and the pipeline must
/// see the same boundaries (shared JSON types, not duplicated literals).
/// </summary>
internal static class ReplayMarkers
{
    public const string HintsTableOption = "Hints";

    public static T? TryParse<T>(string? payload, MoveTypes expected) where T : MoveBase
    {
        // The substring check is a cheap filter that skips the JSON parse for payloads that cannot
        // be a move. It is case-sensitive.
        if (string.IsNullOrEmpty(payload) || !payload.Contains("MoveType")) return null;
        try
        {
            // Parsed twice: first as the base type to read MoveType, then as T. A payload of a
            // different move type therefore never gets bound to T's fields.
            var envelope = JsonConvert.DeserializeObject<MoveBase>(payload);
            if (envelope == null || envelope.MoveType != expected) return null;
            // Any JSON error returns null, so malformed payloads count as "not this marker" rather
            // than throwing.
            return JsonConvert.DeserializeObject<T>(payload);
        }
        catch { return null; }
    }

    /// <summary>GameReset marker payload, or null if the payload isn't a game-reset.</summary>
    public static GameResetMove? TryParseGameReset(string? payload)
        => TryParse<GameResetMove>(payload, MoveTypes.GameReset);

    /// <summary>
    /// Returns the PlayfieldVersion marker, or null when the payload is not one. The same payload
    /// type serves both start and continue markers.
    /// </summary>
    public static PlayfieldVersionMove? TryParsePlayfieldVersion(string? payload)
        => TryParse<PlayfieldVersionMove>(payload, MoveTypes.PlayfieldVersion);

    /// <summary>Switch-table marker payload — scopes a rebuild to the segment in this table's log.</summary>
    public static SwitchTableMove? TryParseSwitchTable(string? payload)
        => TryParse<SwitchTableMove>(payload, MoveTypes.SwitchTable);

    /// <summary>The serving side's wire string for a marker — same <c>NullValueHandling.Ignore</c>
    /// serializer as every other move (start()'s Hints=null must never land as an explicit null).</summary>
    public static string SerializePlayfieldVersion(PlayfieldVersionMove marker)
        => JsonConvert.SerializeObject(marker, new JsonSerializerSettings { NullValueHandling = NullValueHandling.Ignore });

    /// <summary>A table allows hints iff no explicit hints-off marker is anywhere in its log —
    /// a property of the TABLE, not of any one rebuild segment (a scoped resurrection rebuild
    /// starts mid-table and never sees the off marker at its own index 0).</summary>
    public static bool TableAllowsHints(IEnumerable<Rule_Engine_GameTurn> orderedTurns)
        => !orderedTurns.Any(t => TryParsePlayfieldVersion(t?.Payload) is { Hints: false });

    /// <summary>Serving side (and game-options changes): a table allows hints unless its authored
    /// game options carry <c>Hints = off</c>. Authored into the start marker when the serving stack holds.</summary>
    public static bool TableOptionsAllowHints(IReadOnlyDictionary<string, object>? gameOptions)
        => gameOptions is not { } options || !options.TryGetValue(HintsTableOption, out var raw)
           || !string.Equals(raw?.ToString(), "off", System.StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// THE replay-boundary scanner (one implementation, two callers — the v2 state builder and
    /// serve-time state population must never diverge, or the served log and the stored one
    /// replay different games). Scans ``orderedTurns`` for the latest game-start: GameReset
    /// (its seed) or a non-continue PlayfieldVersion (its seed, none when 0).
    /// Returns the marker index (-1 = no boundary),
    /// the boundary's seed (null when none), and the resurrection segment's PlayfieldVersion
    /// (null for plain starts / no boundary).
    /// </summary>
    public static (int BoundaryIndex, int? PlayfieldSeed, PlayfieldVersionMove? Version) FindLastReplayBoundary(List<Rule_Engine_GameTurn> orderedTurns)
    {
        // Scans newest-first, so the latest boundary wins. Nulls in the list and null payloads are
        // skipped because TryParse rejects them.
        for (int i = orderedTurns.Count - 1; i >= 0; i--)
        {
            string? payload = orderedTurns[i]?.Payload;
            var gameReset = TryParseGameReset(payload);
            if (gameReset != null)
            {
                // GameReset is checked before PlayfieldVersion, but a payload carries only one
                // MoveType, so at most one of the two matches.
                return (i, gameReset.Seed, null);
            }
            var playfieldVersion = TryParsePlayfieldVersion(payload);
            // Continue-mode markers resume the current game, so they are not boundaries and the
            // scan goes past them.
            if (playfieldVersion != null && !string.Equals(playfieldVersion.Mode, "continue", System.StringComparison.OrdinalIgnoreCase))
            {
                // A seed of 0 is reported as null, meaning no seed.
                return (i, playfieldVersion.Seed == 0 ? null : playfieldVersion.Seed, playfieldVersion);
            }
        }
        return (-1, null, null);
    }
}
