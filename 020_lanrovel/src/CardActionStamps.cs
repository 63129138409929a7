using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using lanrovel.plugins.models;

/// <summary>
/// Stamps a move's card-action JSON into each moved card's OtherAttributes. The base for card i is
/// sourceStamps[i] (the engine's live source card) or, when that is null, the card's own payload;
/// the action's top-level keys replace the same keys of the base and every other key is kept.
/// </summary>
internal static class CardActionStamps
{
    public static void Apply(Move move, List<string?> sourceStamps)
    {
        if (move?.Actions == null || move.Cards == null) return;
        JObject? actions = ParseOrNull(move.Actions.Json);
        for (int i = 0; i < move.Cards.Count; i++)
        {
            var card = move.Cards[i];
            if (card == null) continue;
            string? baseline = i < sourceStamps.Count ? sourceStamps[i] ?? card.OtherAttributes : card.OtherAttributes;
            // Without a readable action object the card keeps its base attributes as they are.
            if (actions == null) { card.OtherAttributes = baseline; continue; }
            var root = ParseOrNull(baseline) ?? new JObject();
            foreach (var stamp in actions.Properties())
                root[stamp.Name] = stamp.Value.DeepClone();
            card.OtherAttributes = root.ToString(Formatting.None);
        }
    }

    private static JObject? ParseOrNull(string? json)
    {
        if (string.IsNullOrWhiteSpace(json)) return null;
        try { return JToken.Parse(json) as JObject; }
        catch (JsonException) { return null; }
    }
}
