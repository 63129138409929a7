namespace DORROVAN.Shared.Models;

/// <summary>
/// Lightweight template information for listings and browsing.
/// Does not include formulas or evaluated values.
/// </summary>
/// <param name="DiceSides">Die template: number of faces. Null for cards.</param>
/// <param name="CardCount">Card template: number of cards in the template canvas. Null for dice.</param>
public sealed record ComponentTemplateInfo(
    string Id,
    TemplateCategory Category,
    string Name,
    string Description,
    int Position,
    TemplateVisibility Visibility,
    string ThumbnailDataUrl,
    string SourceProjectUid,
    string SourceAssetPath,
    int? DiceSides = null,
    int? CardCount = null);
