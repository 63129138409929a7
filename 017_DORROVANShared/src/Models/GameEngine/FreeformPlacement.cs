using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Globalization;

namespace DORROVAN.Shared.Models.GameEngine;

/// <summary>
/// Per-zone-type convention for freeform piece placement, stored inside <c>block_list.otherAttributes</c>.
/// Mirrors the <c>robotInfo</c> convention: each display picks its own key and the string is carried
/// verbatim along with the rest of the attributes.
///
/// Schema (under key <c>"ff"</c>):
/// <code>
/// { "ff": { "x": "0.50000", "y": "-0.25000", "r": "0.00", "fd": false } }
/// </code>
/// <c>x</c>/<c>y</c> are ground-projected world coordinates as decimal strings (5 dp); <c>r</c> is the
/// yaw in degrees as a decimal string; <c>fd</c> is a bool flag. Strings instead of native JSON numbers keep
/// their precision when the surrounding data is re-serialized.
/// Parsing uses InvariantCulture explicitly so a comma-decimal ambient culture does not matter.
/// </summary>
public struct FreeformPlacement
{
    public float X;
    public float Y;
    public float RotDeg;
    public bool FaceDown;
    /// <summary>
    /// The pre-slide +FacingAngleDeg the drop intent asked for, before bounds-slide wall-pressure
    /// merged in. Persisted so a re-drag / re-import step can treat the slide contribution as
    /// derived rather than intrinsic and not accumulate it. Absent-key reads as 0.
    /// </summary>
    public float IntentRotDeg;
    public bool HasValue;

    private const string FfKey = "ff";

    /// <summary>
    /// Tolerant reader. Malformed JSON / unexpected types return <c>HasValue == false</c>. Numeric fields may
    /// arrive as either JSON strings ("0.5") or JSON numbers (0.5) — both forms are accepted.
    /// </summary>
    public static FreeformPlacement TryRead(string otherAttributes)
    {
        // HasValue stays false on every early return, so callers can tell "no placement" apart
        // from a placement at the origin.
        var p = new FreeformPlacement { HasValue = false };
        if (string.IsNullOrWhiteSpace(otherAttributes)) return p;
        try {
            var jo = JObject.Parse(otherAttributes);
            if (jo[FfKey] is not JObject ff) return p;

            p.X = ReadFloat(ff["x"]);
            p.Y = ReadFloat(ff["y"]);
            p.RotDeg = ReadFloat(ff["r"]);
            // Only a real JSON boolean counts; "true" as a string or 1 as a number reads as
            // face-up.
            p.FaceDown = ff["fd"] is { Type: JTokenType.Boolean } && ff["fd"].Value<bool>();
            // The "ir" key is written only when non-zero, so a missing key reading as 0
            // round-trips the same value.
            p.IntentRotDeg = ReadFloat(ff["ir"]);
            // Set last, so a parse failure on any field leaves HasValue false.
            p.HasValue = true;
        } catch {
            p.HasValue = false;
        }
        return p;
    }

    /// <summary>
    /// Merge-writes the <c>"ff"</c> sub-object into an existing otherAttributes JSON, preserving any other keys
    /// already present (e.g. <c>robotInfo</c>, <c>ChampionMaterials</c>).
    /// Pass <see cref="string.Empty"/> or <c>null</c> if no prior otherAttributes exist; an empty JSON object is
    /// the base in that case (never <c>"null"</c>).
    /// </summary>
    /// <param name="intentRotDeg">
    /// The pre-slide +FacingAngleDeg the drop intent asked for. Written only when non-zero.
    /// </param>
    public static string Write(string existingOtherAttributes, float x, float y, float rotDeg, bool faceDown, float intentRotDeg = 0f)
    {
        var root = ParseOrNew(existingOtherAttributes);
        var ff = new JObject {
            ["x"]  = x.ToString("F5", CultureInfo.InvariantCulture),
            ["y"]  = y.ToString("F5", CultureInfo.InvariantCulture),
            ["r"]  = rotDeg.ToString("F2", CultureInfo.InvariantCulture),
            ["fd"] = faceDown,
        };
        // Omitting "ir" at zero keeps the stored text unchanged for drops with no intent rotation.
        if (intentRotDeg != 0f) ff["ir"] = intentRotDeg.ToString("F2", CultureInfo.InvariantCulture);
        // Replaces any earlier "ff" object whole, so stale fields such as an old "ir" do not
        // survive.
        root[FfKey] = ff;
        // The result is single-line JSON with any sibling keys kept; unparseable input is replaced
        // by an empty object and its content is lost.
        return root.ToString(Formatting.None);
    }

    /// <summary>
    /// Removes the <c>"ff"</c> sub-object from an existing otherAttributes JSON, leaving any other keys
    /// untouched. Pass <see cref="string.Empty"/> or <c>null</c> if no prior otherAttributes exist —
    /// the result is an empty JSON object, never <c>"null"</c>.
    /// </summary>
    public static string Clear(string existingOtherAttributes)
    {
        var root = ParseOrNew(existingOtherAttributes);
        root.Remove(FfKey);
        return root.ToString(Formatting.None);
    }

    /// <summary>
    /// Null, blank or malformed text all yield an empty object, so Write and Clear never throw on
    /// bad input.
    /// </summary>
    private static JObject ParseOrNew(string json)
    {
        if (string.IsNullOrWhiteSpace(json)) return new JObject();
        try { return JObject.Parse(json); }
        catch { return new JObject(); }
    }

    private static float ReadFloat(JToken token)
    {
        // A missing key reads as 0, e.g. {"x":"0.5"} gives Y == 0.
        if (token == null) return 0f;
        if (token.Type == JTokenType.Float || token.Type == JTokenType.Integer)
            return token.Value<float>();
        if (token.Type == JTokenType.String)
            return float.TryParse(token.Value<string>(), NumberStyles.Float, CultureInfo.InvariantCulture, out var f) ? f : 0f;
        return 0f;
    }
}
