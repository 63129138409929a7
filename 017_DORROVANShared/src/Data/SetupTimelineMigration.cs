using System.Text.Json;
using System.Text.Json.Nodes;

namespace DORROVAN.Shared.Data;

/// <summary>
/// Restores <c>ZoneSel</c> / <c>SrcSel</c> on steps that predate them, before the strict reader
/// sees the document.
/// <para>
/// Works on the JSON tree, not on converted steps: a missing key is indistinguishable from
/// <c>false</c> once it reaches the record, so the gap has to be decided before conversion.
/// </para>
/// </summary>
public static class SetupTimelineMigration
{
    /// <summary>
    /// Assembly-qualified names as they appear in the "$type" discriminator; a step is recognised
    /// only when its string matches exactly.
    /// </summary>
    private const string ShuffleType = "DORROVAN.Shared.Data.ShuffleStep, WelroTo";
    private const string DealType = "DORROVAN.Shared.Data.DealStep, WelroTo";
    private const string ZoneType = "DORROVAN.Shared.Data.AddZoneStep, WelroTo";
    private const string GridType = "DORROVAN.Shared.Data.AddGridStep, WelroTo";

    private const string PlaceComponentType = "DORROVAN.Shared.Data.PlaceComponentStep, WelroTo";

    // Group index of the free placement.
    private const int FreePlacementGroup = 9;

    /// <summary>
    /// Returns the input string unchanged when nothing was added or the document cannot be walked,
    /// so callers can compare by reference or content.
    /// </summary>
    public static string Apply(string json)
    {
        try
        {
            // A document with no object root or no "Steps" array is not this format's concern
            // here; it passes through untouched.
            if (JsonNode.Parse(json) is not JsonObject root || root["Steps"] is not JsonArray steps)
                return json;

            var changed = false;
            JsonObject? game = null;
            JsonObject? from = null;
            JsonObject? deck = null;

            // Order matters: "from" only holds a deck placement that appears before the current
            // step, so a shuffle or deal sees the most recent deck placement above it.
            foreach (var node in steps)
            {
                if (node is not JsonObject step) continue;
                var type = TypeOf(step);

                // The deck placement's address; later steps may take it as their source.
                if (IsDeckPlacement(step, type) && step["Address"] is JsonObject address)
                { from = address; continue; }

                // Shuffle steps lack ZoneSel, deal steps lack SrcSel; any other step type, or one
                // already carrying the key, is left alone.
                var wanted = type == ShuffleType ? "ZoneSel"
                           : type == DealType ? "SrcSel"
                           : null;
                if (wanted is null || step.ContainsKey(wanted)) continue;

                // A step that names a spot gets the free placement. Otherwise the deck placement
                // seen so far is used when both it and the deck's home sit in group 0; in every
                // other case the deck's home, and a deck home in the free placement group moves
                // the deck there afterwards.
                if (deck is null) deck = DeckHome(steps);
                // A step with FromPosXMm or FromPosYMm set gets a fresh free-placement address,
                // e.g. group 9, type 1, site 0, sequence 0.
                if (HasSpot(step)) step[wanted] = Address(FreePlacementGroup);
                else if (GroupOf(deck) is 0 && from is not null && GroupOf(from) is 0)
                    step[wanted] = from.DeepClone();
                else
                {
                    step[wanted] = deck.DeepClone();
                    // Only the last deck placement seen when this branch ran is remembered; the
                    // deck move happens once after the loop.
                    if (GroupOf(deck) is FreePlacementGroup && from is not null) game = from;
                }
                changed = true;
            }

            // Moving after the loop keeps the rewritten addresses from being matched again while
            // steps are still being filled in.
            if (game is not null) MoveDeckToPad(steps, game);

            // ToJsonString reserialises the whole tree, so formatting of an untouched document
            // would change; hence the original is returned when nothing changed.
            return changed ? root.ToJsonString() : json;
        }
        catch (Exception ex) when (ex is JsonException or ArgumentException or InvalidOperationException)
        {
            // The strict reader names what's wrong, with a path; let it.
            return json;
        }
    }

    // A recipe with a zone in group 0, or with more than one deck placement, keeps the deck in
    // group 0; any other recipe has it in the free placement.
    private static JsonObject DeckHome(JsonArray steps)
    {
        var named = false;
        var placements = 0;
        foreach (var node in steps)
        {
            if (node is not JsonObject step) continue;
            var type = TypeOf(step);
            // Only a zone whose own Address sits in group 0 counts; zones elsewhere do not keep
            // the deck in group 0.
            if (type is ZoneType && step["Address"] is JsonObject address && GroupOf(address) is 0) named = true;
            if (IsDeckPlacement(step, type)) placements++;
        }
        // Example: no group-0 zone and one deck placement gives group 9; two deck placements give
        // group 0.
        return Address(named || placements > 1 ? 0 : FreePlacementGroup);
    }

    // Moves every address that points at the deck's old slot - step fields, lists and fill
    // levels - to the free placement. Nothing moves when a zone or grid still occupies the old
    // slot, or when the old slot cannot be read.
    private static void MoveDeckToPad(JsonArray steps, JsonObject from)
    {
        var to = Address(FreePlacementGroup);
        var old = KeyOf(from);
        // An unreadable old slot, or one already equal to the free placement, leaves nothing to
        // move.
        if (old is null || old == KeyOf(to)) return;

        foreach (var node in steps)
            if (node is JsonObject step && TypeOf(step) is ZoneType or GridType
                && step["Address"] is JsonObject address && KeyOf(address) == old)
                return;

        foreach (var node in steps)
        {
            if (node is not JsonObject step) continue;
            // ToList snapshots the properties so assigning step[name] inside the loop does not
            // modify the collection being enumerated.
            foreach (var (name, value) in step.ToList())
            {
                // Only top-level fields and items of top-level arrays are checked; nested objects
                // other than Render.fillFrom are not searched.
                if (value is JsonObject address && KeyOf(address) == old)
                    step[name] = to.DeepClone();
                else if (value is JsonArray list)
                    for (var i = 0; i < list.Count; i++)
                        if (list[i] is JsonObject item && KeyOf(item) == old)
                            list[i] = to.DeepClone();
            }
            if (step["Render"] is JsonObject render
                && render["fillFrom"] is JsonObject fill && KeyOf(fill) == old)
                render["fillFrom"] = to.DeepClone();
        }
    }

    private static (int, int, int, int)? KeyOf(JsonObject a)
    {
        // ComponentType defaults to 1 and SiteIndex to 0 when absent, matching Address; GroupIndex
        // and SequenceIndex have no default, so missing ones give no key.
        var (ct, si) = (Int(a, "ComponentType", 1), Int(a, "SiteIndex", 0));
        var g = Int(a, "GroupIndex");
        var s = Int(a, "SequenceIndex");
        return ct is { } c && si is { } r && g is { } gi && s is { } i ? (c, r, gi, i) : null;
    }

    private static int? Int(JsonObject a, string name, int? absent = null)
        => a[name] is null ? absent : a[name] is JsonValue v && v.TryGetValue(out int x) ? x : null;

    // Legacy placements had no kind at all, which means the deck.
    private static bool IsDeckPlacement(JsonObject step, string type)
        => type == PlaceComponentType
           && (step["ComponentKind"] is not JsonValue v || (v.TryGetValue(out string? kind) && kind == "Deck"));

    private static int? GroupOf(JsonObject address)
        => address["GroupIndex"] is JsonValue v && v.TryGetValue(out int g) ? g : null;

    private static bool HasSpot(JsonObject step)
        => step["FromPosXMm"] is not null || step["FromPosYMm"] is not null;

    private static JsonObject Address(int group) => new()
    {
        ["ComponentType"]  = 1,
        ["SiteIndex"]      = 0,
        ["GroupIndex"]     = group,
        ["SequenceIndex"]  = 0,
    };

    private static string TypeOf(JsonObject step)
        => step["$type"] is JsonValue v && v.TryGetValue(out string? t) ? t : "";
}
