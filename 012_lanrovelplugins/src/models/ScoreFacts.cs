using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace lanrovel.plugins.models;

/// <summary>Typed read side for game-global state labels.</summary>
public static class GameFacts
{
    /// <summary>
    /// Label group that holds the game-wide facts object read by Read; the table score payload
    /// lives in TableScoreGroup.
    /// </summary>
    public const int LabelGroup = 900;
    public const int TableScoreGroup = 901;
    public const string RoundsOver = "RoundsOver";

    /// <summary>
    /// Returns null when the labels are null, the label is missing or blank, the JSON is malformed,
    /// or the root is not an object, so callers never see a partial object.
    /// </summary>
    public static JsonObject? Read(IReadOnlyDictionary<string, string> labels)
    {
        if (labels == null || !labels.TryGetValue(UIUpdate.LabelCacheKey(0, LabelGroup, 0), out var json)
            || string.IsNullOrWhiteSpace(json))
            return null;
        try { return JsonNode.Parse(json) as JsonObject; }
        catch (JsonException) { return null; }
    }

    /// <summary>Read an integral JSON number without inventing a default for a missing or changed
    ///  fact.</summary>
    public static int? Int(JsonObject? facts, string name)
    {
        // Integral means a JSON number with no fraction that fits in int: 3.0 reads as 3, while
        // 2.5, a string "3" or a value above int.MaxValue read as null.
        if (facts?[name] is not JsonValue value || value.GetValueKind() != JsonValueKind.Number
            || !value.TryGetValue<double>(out var number) || number % 1 != 0
            || number < int.MinValue || number > int.MaxValue)
            return null;
        return (int)number;
    }

    public static string Json(object facts) => JsonSerializer.Serialize(facts);

    /// <summary>
    /// Both RoundsClosed and Over must be present and well typed, or the whole score reads as null,
    /// with no defaults filled in.
    /// </summary>
    public static GameTableScore? TableScore(IReadOnlyDictionary<string, string> labels)
    {
        if (labels == null || !labels.TryGetValue(UIUpdate.LabelCacheKey(0,
            TableScoreGroup, 0), out var json) || string.IsNullOrWhiteSpace(json))
            return null;
        try
        {
            if (JsonNode.Parse(json) is not JsonObject facts) return null;
            var closed = Int(facts, "RoundsClosed");
            // Only JSON true or false count; a string "true" or a number leaves over null.
            bool? over = facts["Over"] is JsonValue item && (item.GetValueKind() == JsonValueKind.True
                || item.GetValueKind() == JsonValueKind.False) ? item.GetValue<bool>() : null;
            return closed.HasValue && over.HasValue ? new GameTableScore(closed.Value, over.Value) : null;
        }
        catch (JsonException) { return null; }
    }

    /// <summary>Read grid-table score rounds, preserving empty cells. Non-numeric cells read as
    ///  null; a missing or non-array Rounds field, or any round that is not an array, is unusable
    ///  (empty list).</summary>
    public static IReadOnlyList<double?[]> TableRounds(IReadOnlyDictionary<string, string> labels)
    {
        // Every table reader looks up the same label key (group 901, indices 0), so they all see
        // one payload written by TableScoreJson.
        if (labels == null || !labels.TryGetValue(UIUpdate.LabelCacheKey(0, 
            TableScoreGroup, 0), out var json) || string.IsNullOrWhiteSpace(json))
            return System.Array.Empty<double?[]>();
        try
        {
            if (JsonNode.Parse(json) is not JsonObject facts || facts["Rounds"] is not JsonArray rows)
                return System.Array.Empty<double?[]>();
            var result = new List<double?[]>();
            foreach (var row in rows)
            {
                // One malformed round discards all rounds, so a caller never gets a list with a
                // row silently missing.
                if (row is not JsonArray cells)
                {
                    return System.Array.Empty<double?[]>();
                }
                // Cell count is kept per row; a null, string or bool cell becomes a null entry in
                // place, so column positions stay aligned.
                result.Add(cells.Select(cell => cell as JsonValue is { } value
                    && value.GetValueKind() == JsonValueKind.Number
                    && value.TryGetValue<double>(out var number) ? (double?)number : null).ToArray());
            }
            return result;
        }
        catch (JsonException) { return System.Array.Empty<double?[]>(); }
    }

    /// <summary>Read optional per-round overtrick counts. A missing label or missing Overtricks
    ///  field returns null; so does a list with any item that is not a JSON number convertible
    ///  with TryGetValue&lt;int&gt;.</summary>
    public static IReadOnlyList<int>? TableOvertricks(IReadOnlyDictionary<string, string> labels)
    {
        if (labels == null || !labels.TryGetValue(UIUpdate.LabelCacheKey(0,
            TableScoreGroup, 0), out var json) || string.IsNullOrWhiteSpace(json))
        {
            return null;
        }

        try
        {
            if (JsonNode.Parse(json) is not JsonObject facts || facts["Overtricks"] is not JsonArray values)
            {
                return null;
            }

            var result = new List<int>();
            foreach (var item in values)
            {
                // TryGetValue<int> fails for fractional or out-of-range numbers, and any such item
                // voids the whole list rather than dropping that item.
                if (item is not JsonValue value || value.GetValueKind() != JsonValueKind.Number
                    || !value.TryGetValue<int>(out var count))
                {
                    return null;
                }
                result.Add(count);
            }

            return result;
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>Read an optional numeric Target/Floor bound from the score label. A missing key,
    ///  null or non-numeric value returns null.</summary>
    public static double? TableTarget(IReadOnlyDictionary<string, string> labels) =>
        TableNumber(labels, nameof(ScoreProperties.Target));

    /// <summary>
    /// Same rules as TableTarget: a missing label, missing key, or null or non-numeric value gives
    /// null.
    /// </summary>
    public static double? TableFloor(IReadOnlyDictionary<string, string> labels) =>
        TableNumber(labels, nameof(ScoreProperties.Floor));

    /// <summary>Read additive RoundsByGame metadata from the score label. Only an explicit JSON
    ///  true reads as true; a missing label or key and any other value read as false.</summary>
    public static bool TableRoundsByGame(IReadOnlyDictionary<string, string> labels)
    {
        if (labels == null || !labels.TryGetValue(UIUpdate.LabelCacheKey(0,
            TableScoreGroup, 0), out var json) || string.IsNullOrWhiteSpace(json))
            return false;
        try
        {
            // A string "true" or the number 1 reads as false; only the JSON literal true counts.
            return JsonNode.Parse(json) is JsonObject facts
                && facts["RoundsByGame"] is JsonValue value
                && value.GetValueKind() == JsonValueKind.True;
        }
        catch (JsonException)
        {
            return false;
        }
    }

    /// <summary>Read a numeric score-scalar key; missing, null, or non-numeric values return null.</summary>
    private static double? TableNumber(IReadOnlyDictionary<string, string> labels, string key)
    {
        if (labels == null || !labels.TryGetValue(UIUpdate.LabelCacheKey(0,
            TableScoreGroup, 0), out var json) || string.IsNullOrWhiteSpace(json))
            return null;
        try
        {
            // Returns the number as double, so fractional bounds such as 10.5 are kept.
            return JsonNode.Parse(json) is JsonObject facts
                && facts[key] is JsonValue value
                && value.GetValueKind() == JsonValueKind.Number
                && value.TryGetValue<double>(out var number) ? number : null;
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>Serialize the game-wide table score payload. Optional rounds, overtricks, target
    ///  and floor are omitted when not supplied; RoundsByGame is omitted unless true.</summary>
    public static string TableScoreJson(int roundsClosed, bool over,
        IReadOnlyList<double?[]>? rounds = null, IReadOnlyList<int>? overtricks = null,
        double? target = null, double? floor = null, bool roundsByGame = false) =>
        $"{{\"{nameof(ScoreProperties.RoundsClosed)}\":{roundsClosed.ToString(
            System.Globalization.CultureInfo.InvariantCulture)}," +
        $"\"{nameof(ScoreProperties.Over)}\":{(over ? "true" : "false")}" +
        (rounds is not null
            ? $",\"{nameof(ScoreProperties.Rounds)}\":{JsonSerializer.Serialize(rounds)}"
            : "") +
        (overtricks is not null
            ? $",\"{nameof(ScoreProperties.Overtricks)}\":{JsonSerializer.Serialize(overtricks)}"
            : "") +
        (target is not null
            ? $",\"{nameof(ScoreProperties.Target)}\":{JsonSerializer.Serialize(target.Value)}"
            : "") +
        (floor is not null
            ? $",\"{nameof(ScoreProperties.Floor)}\":{JsonSerializer.Serialize(floor.Value)}"
            : "") +
        (roundsByGame ? $",\"{nameof(ScoreProperties.RoundsByGame)}\":true" : "") + "}";
}

/// <summary>
/// Holds only the two required facts; rounds, overtricks and bounds are read by their own methods.
/// </summary>
public sealed record GameTableScore(int RoundsClosed, bool Over);
