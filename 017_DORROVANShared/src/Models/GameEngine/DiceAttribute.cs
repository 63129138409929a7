using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace DORROVAN.Shared.Models.GameEngine;

/// <summary>
/// Helpers for reading and writing interactive die attributes stored inside a
/// card's OtherAttributes JSON.
///
/// A die is stored under the "dice" key of the attribute bag, with this
/// configuration:
///   { "s": size, "k": "m"|"f", "f": face, "v": faceValues? }
/// </summary>
public static class DiceAttribute
{
    private const string DiceKey = "dice";

    /// <summary>
    /// Rewrites the 'dice' attribute in an OtherAttributes JSON blob with a
    /// resolved face (1..size). Sets "k" to "f" when <paramref name="flip"/> is
    /// true and removes it otherwise. Returns the original blob unchanged when it is
    /// not a valid dice bag — including the real-number dice (size &lt; 2).
    /// </summary>
    public static string WriteFace(string? existingOtherAttributes, int face, bool flip = false)
    {
        // Blank input is returned as it is, with null turned into an empty string.
        if (string.IsNullOrWhiteSpace(existingOtherAttributes))
            return existingOtherAttributes ?? string.Empty;

        try
        {
            var bag = JObject.Parse(existingOtherAttributes);
            // A missing or unparsable "dice" entry leaves the blob unchanged.
            if (AsDiceObject(bag[DiceKey]) is not { } dice)
                return existingOtherAttributes;

            // Only an integer "s" counts; a string or float size reads as 0 and leaves the blob
            // unchanged.
            var size = dice["s"]?.Type == JTokenType.Integer ? dice["s"]!.Value<int>() : 0;
            if (size < 2)
                return existingOtherAttributes; // never resolve a real-number die

            // Out-of-range faces are clamped. Example: size 6 with face 9 stores 6, and face 0
            // stores 1.
            dice["f"] = Math.Clamp(face, 1, size);
            if (flip) dice["k"] = "f"; else dice.Remove("k");

            // Writing back makes the dice entry a nested object even if it was stored as a JSON
            // string.
            bag[DiceKey] = dice;
            return bag.ToString(Formatting.None);
        }
        catch
        {
            // Any parse or write failure returns the input untouched rather than throwing.
            return existingOtherAttributes;
        }
    }

    /// <summary>Returns the dice configuration object, whether it appears as a nested
    /// JSON object or as a JSON string holding the object.</summary>
    private static JObject? AsDiceObject(JToken? token)
    {
        if (token is JObject obj)
            return obj;
        // Covers dice configuration stored as a JSON string inside the attribute bag.
        if (token is JValue { Type: JTokenType.String } value && value.Value is string raw)
        {
            try { return JObject.Parse(raw); }
            catch { return null; }
        }
        return null;
    }
}
