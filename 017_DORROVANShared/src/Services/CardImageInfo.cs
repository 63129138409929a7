namespace DORROVAN.Shared.Services;

/// <summary>
/// Catalog uid + embedded-server image URLs for one card.
/// </summary>
public class CardImageInfo
{
    public string Uid { get; set; } = "";
    public string FrontImageUrl { get; set; } = "";
    public string BackImageUrl { get; set; } = "";
    /// <summary>
    /// Defaults to one copy when no quantity is set.
    /// </summary>
    public int Quantity { get; set; } = 1;
}
