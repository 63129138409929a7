using DORROVAN.Shared.Data;
using DORROVAN.Shared.Models;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace DORROVAN.Shared.Services;

/// <summary>
/// Platform operations the shared Card Editor cannot perform itself. The card model
/// and its mutations live in the shared helpers; only storage I/O goes through here.
/// </summary>
public interface ICardEditorOps
{
    /// <summary>Load a card template's card.json envelope.</summary>
    Task<BlockDefinition?> LoadCardTemplateAsync(string catalogUid, string templateEnvelopePath);

    /// <summary>Save a card template's card.json envelope.</summary>
    Task<bool> SaveCardDefinitionAsync(string catalogUid, string definitionPath, BlockDefinition definition);

    /// <summary>Navigate back to the screen that opened the editor.</summary>
    void NavigateBack();

    /// <summary>
    /// Resolve the image at the given catalog storage path to something an
    /// &lt;img&gt; / Avatar src binding can display directly (a data URL or an
    /// embedded-server URL). Returns null if the asset cannot be located.
    /// </summary>
    Task<string?> ResolveAssetImageAsync(string catalogUid, string assetStoragePath);

    /// <summary>
    /// Snapshot the canvas's current composed output to the template's thumbnail.
    /// Returns false on failure.
    /// </summary>
    Task<bool> SaveThumbnailAsync(string catalogUid, string templateEnvelopePath,
                                  float cardWidthMm, float cardHeightMm);

    /// <summary>
    /// List every project deck entry with its resolved card geometry, in one call.
    /// </summary>
    Task<IReadOnlyList<ProjectDeckEntry>> LoadProjectDeckEntriesAsync(string catalogUid);

    /// <summary>
    /// Card geometry plus thumbnail info in one call.
    /// </summary>
    Task<DeckSizeAndThumbnail?> LoadDeckSizeAndThumbnailAsync(
        string catalogUid, string envelopePath, bool isDeckDefinition);

    /// <summary>
    /// Calls <paramref name="onChanged"/> whenever the asset at
    /// <paramref name="assetStoragePath"/> changes, for as long as the subscription is held.
    ///
    /// Returns an opaque handle for <see cref="CancelTextureSubscription"/>, or 0 when
    /// the platform offers no change notification (the default). A 0 handle means
    /// "resolve once and never again".
    /// </summary>
    long SubscribeToTextureBytes(string catalogUid, string assetStoragePath, System.Action onChanged)
        => 0;

    /// <summary>Drops a handle returned by <see cref="SubscribeToTextureBytes"/>.</summary>
    void CancelTextureSubscription(long handle)
    {
    }

    /// <summary>
    /// Thumbnail variant that also receives the card's corner radii, definition and
    /// keyword manifest, and reports progress through <paramref name="onProgress"/>.
    /// By default it falls back to the overload without the extra parameters.
    /// </summary>
    Task<bool> SaveThumbnailAsync(string catalogUid, string templateEnvelopePath,
                                  float cardWidthMm, float cardHeightMm,
                                  CardCornerRadii cornerRadii,
                                  CardDefinition? cardDefinition,
                                  KeywordManifest? keywordManifest,
                                  System.Action<string>? onProgress)
        => SaveThumbnailAsync(catalogUid, templateEnvelopePath, cardWidthMm, cardHeightMm);

    /// <summary>
    /// Cheap pre-check for the card editor's auto-thumbnail. Default: false.
    /// </summary>
    Task<bool> NeedsThumbnailAsync(string catalogUid, string envelopePath)
        => Task.FromResult(false);

    /// <summary>
    /// Bake and persist one card instance preview. Default: not supported, returns false.
    /// </summary>
    Task<bool> SaveCardInstanceThumbnailAsync(string catalogUid,
                                              string deckAssetPath,
                                              string cardInstancePath,
                                              CardInstance instance,
                                              float cardWidthMm, float cardHeightMm,
                                              System.Action<string>? onProgress)
        => Task.FromResult(false);

    /// <summary>
    /// Loads a card instance raw from its path. Default: null.
    /// </summary>
    Task<CardInstance?> LoadCardInstanceAsync(string catalogUid, string cardInstancePath)
        => Task.FromResult<CardInstance?>(null);

    /// <summary>Persist a raw card instance back to its path. Default: false.</summary>
    Task<bool> SaveCardInstanceAsync(string catalogUid, string cardInstancePath, CardInstance instance)
        => Task.FromResult(false);
}

/// <summary>
/// Knows a texture asset's resolved pixel dimensions and DPI without decoding the
/// bytes. Meaningful where bytes arrive asynchronously.
/// </summary>
public interface IImageDimensionProvider
{
    /// <summary>
    /// True only when the dimensions are actually known for this path. Must not
    /// fetch or decode.
    /// </summary>
    bool TryGetResolvedDimensions(string assetStoragePath, out int width, out int height, out float dpi);

    /// <summary>
    /// Fetches dimensions off the critical path, so the next
    /// <see cref="TryGetResolvedDimensions"/> call can answer. Default is a no-op
    /// returning false.
    /// </summary>
    Task<bool> TryResolveDimensionsAsync(string catalogUid, string assetStoragePath)
        => Task.FromResult(false);
}
