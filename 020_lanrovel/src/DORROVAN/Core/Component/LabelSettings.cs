/*
 * Carries the text, visibility, font size and layout options for one label.
 */
namespace DORROVAN.Core.Component;

internal class LabelSettings
{
    public string DisplayText { get; set; }
    public bool IsVisible { get; set; }
    public float FontSize { get; set; }
    public bool AutoSize { get; set; }
    public LabelTextAlignment Alignment { get; set; }
    public bool ShowBackground { get; set; }
    public string? ImageURL { get; set; }

    /// <summary>
    /// Only text, visibility and font size are required. By default the label sizes itself, centres
    /// its text, shows no background and has no image.
    /// </summary>
    public LabelSettings(
        string displayText, 
        bool isVisible, 
        float fontSize,
        bool autoSize = true,
        LabelTextAlignment alignment = LabelTextAlignment.Center,
        bool showBackground = false,
        string? imageURL = null)
    {
        DisplayText = displayText;
        IsVisible = isVisible;
        FontSize = fontSize;
        AutoSize = autoSize;
        Alignment = alignment;
        ShowBackground = showBackground;
        ImageURL = imageURL;
    }
}
