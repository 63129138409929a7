/*
 * Describes a dialog that is sent to the client as JSON inside a UIUpdate whose ComponentType is
 * "Dialog". ToJson writes camelCase names and leaves out null properties. FromJson reads names
 * case-insensitively and returns null instead of throwing on bad input. Styles, fields with
 * options, and rows are plain nested data.
 */
namespace lanrovel.plugins.models;

using System.Text.Json;
using System.Text.Json.Serialization;

public sealed class DialogSpec
{
    public string DialogId { get; set; } = "";
    /// <summary>
    /// A JSON payload without "kind" keeps this "ack" default when read back.
    /// </summary>
    public string Kind { get; set; } = "ack";
    public string Title { get; set; } = "";
    public string Message { get; set; } = "";
    public DialogStyle Style { get; set; } = new();
    public List<DialogField> Fields { get; set; } = new();
    public List<DialogRow> Rows { get; set; } = new();
    public string? ConfirmLabel { get; set; }
    public string? CancelLabel { get; set; }

    /// <summary>
    /// Both directions share these options, so whatever ToJson writes, FromJson can read back.
    /// </summary>
    private static readonly JsonSerializerOptions _jsonOptions = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = true,
        DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull,
    };

    public string ToJson() => JsonSerializer.Serialize(this, _jsonOptions);

    public static DialogSpec? FromJson(string? json)
    {
        // A null argument makes the deserializer throw, and the catch turns that into null, as it
        // does for malformed JSON.
        try { return JsonSerializer.Deserialize<DialogSpec>(json!, _jsonOptions); }
        catch { return null; }
    }

    public UIUpdate ToUIUpdate() => new()
    {
        ComponentType = "Dialog",
        Text = ToJson(),
    };
}

public sealed class DialogStyle
{
    public string? Font { get; set; }
    public float? FontSizePx { get; set; }
    public string? BackgroundColor { get; set; }
    public string? Stroke { get; set; }
    public float? StrokeWidthPx { get; set; }
    public string? MessageColor { get; set; }
}

public sealed class DialogField
{
    public string Key { get; set; } = "";
    public string Label { get; set; } = "";
    /// <summary>
    /// Fields read without a "type" property default to "choice".
    /// </summary>
    public string Type { get; set; } = "choice";
    public List<DialogOption> Options { get; set; } = new();
    public string? Placeholder { get; set; }
    public string? Value { get; set; }
    public string? Layout { get; set; }
}

public sealed class DialogOption
{
    public string Value { get; set; } = "";
    public string Label { get; set; } = "";
    public string? ImageAsset { get; set; }
    public int? WidthPx { get; set; }
    public int? HeightPx { get; set; }
}

public sealed class DialogRow
{
    public string Label { get; set; } = "";
    public string? Chip { get; set; }
    public string? Detail { get; set; }
    public string? Badge { get; set; }
    public string? BadgeKind { get; set; }
    public bool Highlight { get; set; }
}
