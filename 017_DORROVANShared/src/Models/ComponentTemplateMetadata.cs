namespace DORROVAN.Shared.Models;

/// <summary>
/// Metadata for a component template - describes how to edit and organize it.
/// Stored separately from the template content.
/// </summary>
/// <param name="Name">Display name for this template</param>
/// <param name="Description">Optional description or notes</param>
/// <param name="Position">Ordering position within the project (0-based)</param>
/// <param name="Visibility">Where this template appears</param>
/// <param name="ThumbnailDataUrl">Optional preview image as base64 data URL (data:image/png;base64,...)</param>
public sealed record ComponentTemplateMetadata(
    string Name,
    string Description,
    int Position,
    TemplateVisibility Visibility,
    string ThumbnailDataUrl);
