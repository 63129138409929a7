/*
 * Plain data holder for a label's text, font size and image URL.
 */
namespace DORROVAN.Shared.Scene;

public class SceneLabelInfo
{
    public string? Text { get; set; }
    public float FontSize { get; set; }
    public string? ImageUrl { get; set; }
}
