namespace DORROVAN.Shared.Models.GameEngine;

/// <summary>
/// Holds the runtime state for a label or button DORROVAN component.
/// Owned by <see cref="sDORROVAN_Component"/> — set <c>IsButton = true</c> for
/// click-enabled buttons; leave it <c>false</c> for display-only labels.
/// </summary>
public class LabelData
{
    /// <summary>The text content of this label or button.</summary>
    public string  Text       { get; set; } = "";

    /// <summary>Point size for text rendering. Defaults to 12.</summary>
    public float   FontSize   { get; set; } = 12f;

    /// <summary>URL of an optional background image displayed behind the label.</summary>
    public string  ImageUrl   { get; set; } = "";

    /// <summary>CSS hex color string for the label text (e.g. "#cccccc").</summary>
    public string  FontColor  { get; set; } = "#cccccc";

    /// <summary>Font family key passed through to the client renderer.</summary>
    public string  FontName   { get; set; } = "Roboto-Medium";
    /// <summary>Horizontal alignment key: "left", "center", or "right".</summary>
    public string AlignH { get; set; } = "center";
    /// <summary>Vertical alignment key: "top", "middle", or "bottom".</summary>
    public string AlignV { get; set; } = "middle";

    /// <summary>When <c>true</c> the label renders as a clickable button.</summary>
    public bool IsButton { get; set; } = false;
    /// <summary>
    /// The three indices default to -1, which sits outside any list position and so reads as unset.
    /// </summary>
    public int  SiteIndex     { get; set; } = -1;
    public int  GroupIndex    { get; set; } = -1;
    public int  SequenceIndex { get; set; } = -1;

    /// <summary>
    /// Text style flags; all start off, so a new label renders plain with no background.
    /// </summary>
    public bool IsBold          { get; set; } = false;
    public bool IsItalic        { get; set; } = false;
    public bool IsUnderline     { get; set; } = false;
    public bool IsStrikethrough { get; set; } = false;
    public bool ShowBackground  { get; set; } = false;

    public LabelData() { }

    /// <summary>
    /// Leaves every other property at its default, so a button made here still shows "#cccccc"
    /// Roboto-Medium text centred in both directions.
    /// </summary>
    public LabelData(string text, float fontSize = 12f, bool isButton = false)
    {
        Text       = text;
        FontSize   = fontSize;
        IsButton   = isButton;
    }
}
