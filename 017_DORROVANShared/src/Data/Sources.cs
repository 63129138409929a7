/*
 * Gives a compiler one way to read a project's assets, whether they come from a server catalog or
 * from a folder on disk. The catalog source indexes the manifest's own assets by path once, at
 * construction. It reads bytes through the assets API, hands any read failure to an optional
 * callback and returns null. It fetches the folder manifest for display names once, on first use.
 * The directory source lists the files under its root once, at construction, and offers no display
 * names and no last-known-good reader.
 */
using lanrovel.client.CatalogsMgr;
using lanrovel.shared.CatalogsMgr.Models;

namespace DORROVAN.Shared.Data;

/// <summary>
/// A server project as an extractable project — the compile source for a
/// server project reference, so a server project compiles exactly as a
/// disk project does.
/// </summary>
public sealed class CatalogProjectAssetSource : IProjectAssetSource
{
    private readonly IAssetsApi _assets;
    private readonly string _projectUid;
    private readonly Dictionary<string, AssetInfo> _byPath;
    private readonly CatalogService _folders;
    // One resolution per source, shared by every caller.
    private Task<LibraryFolderManifest> _folderManifest;
    private readonly Action<AssetInfo, Exception> _onReadFailed;

    public CatalogProjectAssetSource(
        IAssetsApi assets,
        string projectUid,
        CatalogManifest collection,
        CatalogService folders = null,
        Func<string, Task<byte[]>> readLastKnownGood = null,
        Action<AssetInfo, Exception> onReadFailure = null)
    {
        _assets = assets ?? throw new ArgumentNullException(nameof(assets));
        _projectUid = projectUid;
        Collection = collection;
        _folders = folders;
        ReadLastKnownGood = readLastKnownGood;
        _onReadFailed = onReadFailure;
        // Assets with no path are dropped before indexing, because nothing could look them up.
        var own = (collection?.OwnAssets ?? new List<AssetInfo>())
            .Where(a => !string.IsNullOrEmpty(a.AssetPath)).ToList();
        // When two assets share a path, the first in manifest order wins. For example, two entries
        // at "a.txt" leave only the earlier one reachable through AssetAt.
        _byPath = own.GroupBy(a => a.AssetPath, StringComparer.Ordinal)
            .ToDictionary(g => g.Key, g => g.First(), StringComparer.Ordinal);
        // Distinct keeps paths in order of first appearance, so each indexed key is listed exactly
        // once.
        AssetPaths = own.Select(a => a.AssetPath).Distinct(StringComparer.Ordinal).ToList();
    }

    public CatalogManifest Collection { get; }

    public AssetInfo AssetAt(string assetPath) =>
        assetPath != null && _byPath.TryGetValue(assetPath, out var a) ? a : null;

    public IReadOnlyList<string> AssetPaths { get; }

    public async Task<string> ReadTextAsync(string assetPath)
    {
        var asset = AssetAt(assetPath);
        if (asset == null) return null;
        try
        {
            var bytes = await _assets.GetAsBytesAsync(_projectUid, asset);
            // An empty payload reads as null, the same result as an unknown path.
            return bytes is { Length: > 0 } ? System.Text.Encoding.UTF8.GetString(bytes) : null;
        }
        catch (Exception ex)
        {
            // A failed read is reported and then treated as absent, so one bad asset does not end
            // the caller's pass.
            _onReadFailed?.Invoke(asset, ex);
            return null;
        }
    }

    public async Task<string> DisplayNameAsync(string assetPath)
    {
        if (_folders == null) return null;
        // One folder manifest per source, shared by every caller. A failed
        // fetch is cached as-is: one attempt per source, not one per asset.
        _folderManifest ??= _folders.GetFolderManifestAsync(_projectUid, null);
        var manifest = await _folderManifest;
        return manifest != null ? _folders.GetDisplayNameFromManifest(manifest, assetPath) : null;
    }

    public Func<string, Task<byte[]>> ReadLastKnownGood { get; }
}

/// <summary>
/// A folder on disk as an extractable project.
/// </summary>
public sealed class DirectoryProjectAssetSource : IProjectAssetSource
{
    private readonly string _root;
    private readonly HashSet<string> _paths;

    public DirectoryProjectAssetSource(string root)
    {
        if (!System.IO.Directory.Exists(root))
            throw new System.IO.DirectoryNotFoundException($"project folder '{root}' not found");
        // The root is made absolute so that the relative paths computed below are taken against
        // one fixed base.
        _root = System.IO.Path.GetFullPath(root);
        // Backslashes become forward slashes, and ordinal ordering gives the same listing order on
        // every run.
        AssetPaths = System.IO.Directory.EnumerateFiles(_root, "*", System.IO.SearchOption.AllDirectories)
            .Select(f => System.IO.Path.GetRelativePath(_root, f).Replace('\\', '/'))
            .Order(StringComparer.Ordinal).ToList();
        _paths = new HashSet<string>(AssetPaths, StringComparer.Ordinal);
    }

    public IReadOnlyList<string> AssetPaths { get; }

    public async Task<string> ReadTextAsync(string assetPath)
    {
        // Only files listed at construction are readable, so a file added later reads as null.
        if (!_paths.Contains(assetPath)) return null;
        var bytes = await System.IO.File.ReadAllBytesAsync(System.IO.Path.Combine(_root, assetPath));
        return bytes.Length > 0 ? System.Text.Encoding.UTF8.GetString(bytes) : null;
    }

    public Task<string> DisplayNameAsync(string assetPath) => Task.FromResult<string>(null);

    public Func<string, Task<byte[]>> ReadLastKnownGood => null;
}
