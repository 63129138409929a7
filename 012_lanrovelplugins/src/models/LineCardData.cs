using System.Text.Json;

namespace lanrovel.plugins.models;

/// <summary>
/// Parsed line card data from a Card's OtherAttributes JSON payload.
/// Used by the line rendering system to read line properties.
/// </summary>
public sealed class LineCardData
{
    public string LineId = "";
    public string Color = "#ffffffff";
    public float WidthMm = 1.5f;

    public string Stroke = "solid";
    public string DashPattern = "";

    public string EndCap = "round";

    /// <summary>
    /// These stay null unless the payload has from and to; TryParse returns null without both.
    /// </summary>
    public string FromAddr;
    public string ToAddr;
    public int ZOrder;

    /// <summary>
    /// Parse a JSON line payload (type "line").
    /// Returns null if the card is not a line, lacks its endpoints, or parsing fails.
    /// </summary>
    public static LineCardData? TryParse(Card card)
    {
        if (card == null || string.IsNullOrEmpty(card.OtherAttributes))
            return null;

        JsonElement root;
        try
        {
            // The document is never disposed; the root element is read only within this method.
            root = JsonDocument.Parse(card.OtherAttributes).RootElement;
        }
        catch
        {
            // Any parse failure, not only JsonException, gives null.
            return null;
        }

        try
        {
        // GetString throws if type is present but not a string or null; that exception is
        // caught below and gives null.
        if (!root.TryGetProperty("type", out var typeEl) || typeEl.GetString() != "line")
            return null;

        var ld = new LineCardData
        {
            LineId = card.CardGuid,
            FromAddr = root.TryGetProperty("from", out var fa) ? fa.GetString() : null,
            ToAddr = root.TryGetProperty("to", out var ta) ? ta.GetString() : null,
        };

        if (root.TryGetProperty("color", out var colorEl))
            ld.Color = colorEl.GetString();

        if (root.TryGetProperty("width", out var widthEl))
            ld.WidthMm = widthEl.GetSingle();

        if (root.TryGetProperty("stroke", out var strokeEl))
            ld.Stroke = strokeEl.GetString();

        if (root.TryGetProperty("dashPattern", out var dashEl))
            ld.DashPattern = dashEl.ToString();

        if (root.TryGetProperty("zOrder", out var zOrderEl))
            ld.ZOrder = zOrderEl.GetInt32();

        if (root.TryGetProperty("endCap", out var capEl))
            ld.EndCap = capEl.GetString();

        // Styling is applied before this check, but a line without both endpoints is still
        // dropped.
        return (!string.IsNullOrEmpty(ld.FromAddr) && !string.IsNullOrEmpty(ld.ToAddr)) ? ld : null;
        }
        catch (Exception ex) when (ex is InvalidOperationException || ex is FormatException)
        {
            // A field of an unexpected JSON kind gives null, as a parse failure does.
            return null;
        }
    }
}
