/*
 * Serves a fixed set of file paths as a read-only asset catalog that answers to exactly one
 * catalog uid. Every read first passes Own, which rejects any other uid, and then checks that the
 * path is in the set before handing it to the supplied fetch delegate. Manifests and asset infos
 * are built from the paths alone, each at version 1. Every write, delete, public-file, history,
 * cleanup, zip, file or URL operation throws the NotSupportedException built by ReadOnly.
 */
using lanrovel.client.CatalogsMgr;
using CatalogsMgr = lanrovel.shared.CatalogsMgr;

namespace DORROVAN.Shared.Data;
/// <summary>
/// A read-only <see cref="IAssetsApi"/> over a fixed file set — a template's own files. Reads only.
/// </summary>
public sealed class ReadOnlyFilesAssetsApi : IAssetsApi
{
    /// <summary>
    /// The only catalog uid this instance accepts; it also appears in the not-found, unreadable and
    /// wrong-catalog error messages.
    /// </summary>
    private readonly string _uid;
    /// <summary>
    /// Lookups are exact and case-sensitive, so "Card.png" and "card.png" are different files.
    /// </summary>
    private readonly HashSet<string> _paths;
    private readonly Func<string, Task<byte[]>> _fetch;

    /// <param name="fetch">Reads one file's bytes by its project path.</param>
    public ReadOnlyFilesAssetsApi(string uid, IEnumerable<string> paths, Func<string, Task<byte[]>> fetch)
    {
        _uid = uid;
        // Duplicate paths collapse into one entry, so the manifest never lists a file twice.
        _paths = new HashSet<string>(paths, StringComparer.Ordinal);
        _fetch = fetch;
    }

    /// <summary>
    /// StorePath is set equal to AssetPath, so GetAsBytesAsync resolves the same path whichever
    /// field it reads. The version is fixed at 1 because the set never changes after construction.
    /// </summary>
    private CatalogsMgr.Models.AssetInfo Info(string path) =>
        new() { AssetPath = path, StorePath = path, Version = 1 };

    public Task<CatalogsMgr.Models.CatalogManifest> GetAssetsCollection(string catalogUid)
    {
        Own(catalogUid);
        // Builds one AssetInfo per distinct path on each call; nothing is cached between calls.
        return Task.FromResult(new CatalogsMgr.Models.CatalogManifest { Version = 1, OwnAssets = _paths.Select(Info).ToList() });
    }

    public Task<CatalogsMgr.Models.AssetInfo> GetLatestAssetInfo(string catalogUid, string assetPath)
    {
        Own(catalogUid);
        // Rejects a path outside the set before any info is made, so callers cannot get an info
        // for a file this catalog cannot serve.
        if (!_paths.Contains(assetPath)) throw new FileNotFoundException($"Not in {_uid}: {assetPath}");
        return Task.FromResult(Info(assetPath));
    }

    public async Task<byte[]> GetAsBytesAsync(string catalogUid, CatalogsMgr.Models.AssetInfo assetInfo)
    {
        Own(catalogUid);
        // Prefers StorePath and falls back to AssetPath when StorePath is null or empty, so a
        // caller-built info that carries only AssetPath still resolves.
        var path = string.IsNullOrEmpty(assetInfo.StorePath) ? assetInfo.AssetPath : assetInfo.StorePath;
        // The membership check runs before the fetch, so the delegate is never asked for a path
        // outside the template's files.
        if (!_paths.Contains(path)) throw new FileNotFoundException($"Not in {_uid}: {path}");
        // A null result from the fetch delegate becomes an IOException, so callers get bytes or an
        // exception and never null.
        return await _fetch(path)
            ?? throw new IOException($"Could not read {path} of {_uid}");
    }

    /// <summary>
    /// Decodes the fetched bytes as UTF-8, after the same catalog and path checks as the byte read.
    /// </summary>
    public async Task<string> GetAsStringAsync(string catalogUid, CatalogsMgr.Models.AssetInfo assetInfo) =>
        System.Text.Encoding.UTF8.GetString(await GetAsBytesAsync(catalogUid, assetInfo));

    private void Own(string catalogUid)
    {
        // The uid comparison is ordinal, so any difference in case or characters counts as a
        // different catalog.
        if (!string.Equals(catalogUid, _uid, StringComparison.Ordinal))
            throw new InvalidOperationException($"{_uid} asked for catalog {catalogUid}");
    }

    private static NotSupportedException ReadOnly() => new("A template's files are read-only.");
    
    /// <summary>
    /// The version number and snapshot name are ignored, and both calls return the current
    /// manifest, which is the only one.
    /// </summary>
    public Task<CatalogsMgr.Models.CatalogManifest> GetAssetsCollectionAtVersion(string catalogUid, int atVersion) => GetAssetsCollection(catalogUid);
    public Task<CatalogsMgr.Models.CatalogManifest> GetAssetsCollectionSnapshot(string catalogUid, string snapshotName) => GetAssetsCollection(catalogUid);
    public Task<CatalogsMgr.Models.AssetInfo> SaveFileAssetAsync(string catalogUid, string assetPath, System.IO.FileInfo file) => throw ReadOnly();
    public Task<CatalogsMgr.Models.AssetInfo> SaveAssetAsync(string catalogUid, string assetPath, System.IO.FileInfo file) => throw ReadOnly();
    public Task<CatalogsMgr.Models.AssetInfo> SaveBinaryAssetAsync(string catalogUid, string assetPath, byte[] fileData) => throw ReadOnly();
    public Task<CatalogsMgr.Models.AssetInfo> SaveAssetAsync(string catalogUid, string assetPath, byte[] fileData) => throw ReadOnly();
    public Task<CatalogsMgr.Models.AssetInfo> SaveUriAssetAsync(string catalogUid, string assetPath, Uri uri) => throw ReadOnly();
    public Task<CatalogsMgr.Models.AssetInfo> SaveAssetAsync(string catalogUid, string assetPath, string url) => throw ReadOnly();
    public Task<CatalogsMgr.Models.AssetInfo> SaveStringAssetAsync(string catalogUid, string assetPath, string data) => throw ReadOnly();
    public Task<CatalogsMgr.Models.AssetInfo> DeleteAssetAsync(string catalogUid, string assetPath) => throw ReadOnly();
    public Task<lanrovel.shared.CatalogsMgr.CatalogAssetToken> GetPublicFileTokenAsync(string catalogUid, string fileName, string accessLevel) => throw ReadOnly();
    public Task<string> SavePublicFileAsync(string catalogUid, string fileName, byte[] fileData) => throw ReadOnly();
    public Task DeletePublicFileAsync(string catalogUid, string fileName) => throw ReadOnly();
    public Task<System.IO.FileInfo> GetAsFileAsync(string catalogUid, CatalogsMgr.Models.AssetInfo assetInfo) => throw ReadOnly();
    public Task<System.IO.FileInfo> GetAsFileAsync(string catalogUid, CatalogsMgr.Models.AssetInfo assetInfo, System.IO.FileInfo destinationFile) => throw ReadOnly();
    public Task<lanrovel.client.CatalogsMgr.Storage.UrlAccess> GetAsUrlAccessAsync(string catalogUid, CatalogsMgr.Models.AssetInfo assetInfo) => throw ReadOnly();
    public Task<lanrovel.shared.CatalogsMgr.Models.ReferencedAssetInfo> ReferenceAsset(string localCatalogUid, string localAssetPath, string referencedCatalogType, string referencedCatalogUid, string referencedAssetPath, int LockedRefVersion) => throw ReadOnly();
    public Task<lanrovel.shared.CatalogsMgr.Models.ReferencedAssetInfo> DereferenceAsset(string localCatalogUid, string localAssetPath) => throw ReadOnly();
    public Task<lanrovel.shared.ClientServer.Common.CursorPagedList<lanrovel.shared.CatalogsMgr.Models.AssetOperation>> GetCollectionHistory(string catalogUid, int fromVersion, int toVersion, bool ascending, int pageSize, string? cursor = null) => throw ReadOnly();
    public Task<lanrovel.client.CatalogsMgr.CleanupReport> Cleanup(string catalogUid, long beforeDate) => throw ReadOnly();
    public Task ExportAssetsToZip(string catalogUid, System.IO.Stream outputStream) => throw ReadOnly();
    public Task ImportAssetsFromZip(string catalogUid, System.IO.Stream zipStream) => throw ReadOnly();
}
