using DORROVAN.Shared.Data;

namespace DORROVAN.Shared.Services;

/// <summary>
/// Card geometry of a deck plus its thumbnail path, as <see cref="ICardEditorOps.LoadDeckSizeAndThumbnailAsync"/> returns them.
/// </summary>
public sealed record DeckSizeAndThumbnail(CardSizeData CardSize, string? ThumbnailPath);
