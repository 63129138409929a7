using DORROVAN.Shared.Data.Cache;
using lanrovel.shared.CatalogsMgr.Models;

namespace DORROVAN.Shared.Data;

/// <summary>
/// Live, mutation-aware projection of one catalog project: wraps the static
/// <see cref="GameProject"/> the list deserializes with subscription-backed
/// icon bytes so the list repaints in place when the content server pushes
/// a new display name or icon.
 ///
/// Icon resolution (in priority order):
///   1. Explicit project thumbnail: <c>thumbnail.png</c> in the
///      catalog's own-asset manifest.
///   2. The project's first deck (composer deck, else release deck) from the
///      folder manifest, shown through its composed thumbnail path; when the
///      catalog lists several case variants of that path, the one with the
///      highest version wins.
/// </summary>
public class LiveProjectItem : LiveDataItem
{
    public string DisplayName { get; private set; }
    public string CatalogUid => Project.Uid;
    public bool HasThumbnail { get; private set; }
    /// <summary>
    /// Project thumbnail first, then deck thumbnail; a candidate equal to the default deck icon is
    /// skipped, so a placeholder project thumbnail never hides a real deck icon.
    /// </summary>
    public byte[] ThumbnailBytes =>
        IsMeaningfulImage(_projectThumbnailBytes) ? _projectThumbnailBytes :
        IsMeaningfulImage(_deckThumbnailBytes) ? _deckThumbnailBytes :
            null;

    public GameProject Project => _project;

    private const string ProjectThumbnailAssetPath = "thumbnail.png";

    private readonly GameProject _project;
    private long _assetManifestHandle;
    private long _manifestHandle;
    private long _projectThumbHandle;
    private long _deckThumbHandle;
    private string _currentDeckThumbnailPath;
    private Dictionary<string, int> _thumbnailAssetVersions;
    private LibraryFolderManifest _lastFolderManifest;
    private byte[] _projectThumbnailBytes;
    private byte[] _deckThumbnailBytes;

    public LiveProjectItem(GameProject project, CatalogService catalogService)
        : base(project.Uid, catalogService)
    {
        _project = project ?? throw new ArgumentNullException(nameof(project));
        DisplayName = project.Name ?? "";

        _assetManifestHandle = SubscribeAsset(
            "live-proj-asset-manifest-" + Uid,
            RequestType.AssetManifest,
            Uid,
            "manifest.json",
            OnAssetManifestReceived,
            priority: RequestPriority.Low);

        _manifestHandle = SubscribeFolderManifest(
            "live-proj-manifest-" + Uid,
            Uid,
            OnFolderManifestReceived,
            priority: RequestPriority.Medium);
    }

    private void OnAssetManifestReceived(
        string requestId, AssetRequest request, object data, bool success, string error)
    {
        if (IsDisposed) return;
        if (!success || data is not CatalogManifest manifest) return;

        bool has = manifest.OwnAssets?.Exists(a =>
            string.Equals(a.AssetPath, ProjectThumbnailAssetPath,
                StringComparison.OrdinalIgnoreCase)) == true;

        // Keep the versions of the catalog's thumbnails so the deck fallback
        // can choose between the case variants of its path.
        _thumbnailAssetVersions = BuildThumbnailVersionIndex(manifest);
        // Run on every asset-manifest push, before the early return below, because new versions
        // can change which case variant of the deck path wins even when the thumbnail flag stays
        // the same.
        ResolveAndSubscribeDeckThumbnail(false);

        // Skip when nothing changed: the flag already matches and the subscription already agrees
        // with it (held when there is a thumbnail, none when there is not).
        if (has == HasThumbnail && (has ? (_projectThumbHandle != 0) : (_projectThumbHandle == 0)))
            return;
        HasThumbnail = has;

        if (has)
        {
            if (_projectThumbHandle == 0)
                _projectThumbHandle = SubscribeBytes(
                    "live-proj-thumb-" + Uid,
                    Uid,
                    ProjectThumbnailAssetPath,
                    OnProjectThumbnailReceived,
                    priority: RequestPriority.Low);
        }
        else
        {
            if (_projectThumbHandle != 0) CancelSubscription(ref _projectThumbHandle);
            // Cleared after the thumbnail leaves the manifest, so a stale icon does not keep
            // taking priority over the deck thumbnail.
            _projectThumbnailBytes = null;
        }

        NotifyChanged();
    }

    private void OnProjectThumbnailReceived(
        string requestId, string catalogUid, string path, byte[] data, bool success, string error)
    {
        if (IsDisposed) return;
        // Failed or empty deliveries clear the bytes, so ThumbnailBytes falls back to the deck
        // thumbnail.
        _projectThumbnailBytes = success && data != null && data.Length > 0 ? data : null;
        NotifyChanged();
    }

    private void OnFolderManifestReceived(
        string requestId, LibraryFolderManifest manifest, bool success, string error)
    {
        if (IsDisposed || !success || manifest == null) return;
        _lastFolderManifest = manifest;
        ResolveAndSubscribeDeckThumbnail(true);
    }

    private static Dictionary<string, int> BuildThumbnailVersionIndex(CatalogManifest manifest)
    {
        var versions = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        if (manifest.OwnAssets != null)
            foreach (var asset in manifest.OwnAssets)
            {
                if (asset?.AssetPath == null) continue;
                // Only paths under "thumbnails/" are indexed; keys ignore case, so variants
                // differing only by case share one entry and the last listed version wins.
                if (asset.AssetPath.StartsWith("thumbnails/", StringComparison.OrdinalIgnoreCase))
                    versions[asset.AssetPath] = asset.Version;
            }
        return versions;
    }

    private void ResolveAndSubscribeDeckThumbnail(bool notifyIfUnchanged)
    {
        if (_lastFolderManifest == null) return;

        var path = ResolveDeckThumbnailPath(_lastFolderManifest, _thumbnailAssetVersions);
        // Path is compared with ==, which is ordinal, so a change to another case variant counts
        // as a new path and resubscribes.
        if (path == _currentDeckThumbnailPath)
        {
            // The folder-manifest caller passes true so a manifest push still repaints when the
            // path stays the same; the asset-manifest caller does its own notify.
            if (notifyIfUnchanged) NotifyChanged();
            return;
        }

        // The deck thumbnail path changed: drop the old subscription and
        // subscribe to the new path.
        CancelSubscription(ref _deckThumbHandle);
        _currentDeckThumbnailPath = path;
        // Cleared and notified before subscribing, so the list never shows the old deck's icon
        // under the new path.
        _deckThumbnailBytes = null;
        NotifyChanged();

        // A null or empty path means there is no deck; the item then shows only the project
        // thumbnail, or nothing.
        if (string.IsNullOrEmpty(path)) return;

        _deckThumbHandle = SubscribeBytes(
            "live-proj-deck-thumb-" + Uid,
            Uid,
            path,
            OnDeckThumbnailReceived,
            priority: RequestPriority.Low);
    }

    private void OnDeckThumbnailReceived(
        string requestId, string catalogUid, string path, byte[] data, bool success, string error)
    {
        if (IsDisposed) return;
        // Deck can change between resolve and delivery; drop stale bytes.
        if (!string.Equals(path, _currentDeckThumbnailPath, StringComparison.Ordinal)) return;
        _deckThumbnailBytes = success && data != null && data.Length > 0 ? data : null;
        NotifyChanged();
    }

    /// <summary>
    /// True when <paramref name="bytes"/> carry a real thumbnail. Empty bytes
    /// and bytes identical to the deck's default icon are not meaningful,
    /// so the display chain falls through to the next candidate.
    /// </summary>
    private bool IsMeaningfulImage(byte[] bytes)
    {
        if (bytes == null || bytes.Length == 0) return false;
        return !CatalogService.IsDefaultIconBytes("deck", bytes);
    }

    /// <summary>
    /// Composer thumbnail path for the project's first deck, or null when the
    /// project has none.
    /// </summary>
    private static string ResolveDeckThumbnailPath(LibraryFolderManifest manifest,
        Dictionary<string, int> thumbnailVersions)
    {
        if (manifest?.folderAssets == null || manifest.folderAssets.Count == 0) return null;

        var firstDeck =
            manifest.folderAssets.FirstOrDefault(a => IsDeckAsset(a, EnvelopeType.DeckComposer))
            ?? manifest.folderAssets.FirstOrDefault(a => IsDeckAsset(a, EnvelopeType.DeckRelease));
        if (firstDeck == null || string.IsNullOrEmpty(firstDeck.assetPath)) return null;

        var id = EnvelopePaths.ExtractEnvelopeId(firstDeck.assetPath);
        if (string.IsNullOrEmpty(id)) return null;
        // The thumbnail path may exist in several candidate spellings. When
        // the catalog lists any of them, choose the highest-version one.
        if (thumbnailVersions != null && thumbnailVersions.Count > 0)
        {
            string best = null;
            // Starts at int.MinValue so a listed candidate at version 0 or below still wins; on a
            // tie the earlier candidate is kept.
            int bestVersion = int.MinValue;
            foreach (var candidate in EnvelopePaths.ComposeThumbnailPathCandidates(id))
            {
                if (thumbnailVersions.TryGetValue(candidate, out int v) && v > bestVersion)
                {
                    best = candidate;
                    bestVersion = v;
                }
            }
            if (best != null) return best;
        }
        // With no version index, or no candidate listed in it, fall back to the single composed
        // path.
        return EnvelopePaths.ComposeThumbnailPath(id);
    }

    /// <summary>
    /// True for a folder-manifest asset that is a deck of the given envelope
    /// type. The manifest's assetType is trusted when present, otherwise the
    /// path decides.
    /// </summary>
    private static bool IsDeckAsset(LibraryFolderAsset a, EnvelopeType type)
    {
        if (a == null || string.IsNullOrEmpty(a.assetPath)) return false;
        var wanted = type.ToString();
        if (string.Equals(a.assetType, wanted, StringComparison.OrdinalIgnoreCase)) return true;
        // An explicit type that differs is final, so path detection is used only for untyped
        // entries.
        if (!string.IsNullOrEmpty(a.assetType)) return false; // typed as something else
        var detected = EnvelopePaths.GetEnvelopeType(a.assetPath);
        return detected.HasValue && detected.Value == type;
    }

    public bool UpdateDisplayName(string newName)
    {
        // Returns false without touching the project when the name is unchanged; a null name is
        // stored as "" on both this item and the project.
        if (string.Equals(DisplayName, newName, StringComparison.Ordinal)) return false;
        DisplayName = newName ?? "";
        _project.Name = DisplayName;
        return true;
    }
}
