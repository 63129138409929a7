namespace DORROVAN.Shared.Data;

/// <summary>
/// Kind of a visual asset, read from its path; it sets the asset's load priority and order.
/// </summary>
public enum VisualAssetType
{
    Unknown,
    Thumbnail,
    Preview,
    Icon,
    Image
}
