// The designer app's part of the DORROVAN.Shared.Services interfaces that the library data manager
// and the catalog service are handed: the example's host, which the catalog tests share.
using DORROVAN.Shared.Data;
using DORROVAN.Shared.Services;
using lanrovel.client.CatalogsMgr;
using lanrovel.client.Network;
using lanrovel.shared.CatalogsMgr;
using lanrovel.shared.CatalogsMgr.Models;
using Microsoft.Extensions.Logging.Abstractions;

namespace lanrovel.examples.DesignerLibrary;

/// <summary>The host's side of the library manager: the signed-in catalogs client at <paramref name="serverUrl"/>.
/// The designer's own edits (renames, moves, uploads) are not handed on here.</summary>
public sealed class HostLibraryManager(ICatalogsMgrApi catalogs, ILogin login, string serverUrl) : ILibraryManagerService
{
    /// <summary>The catalogs client of the catalogs manager at <paramref name="catalogsMgrUrl"/>, on the asset store its serverinfo names, as botrun opens it.</summary>
    public static async Task<ICatalogsMgrApi> OpenCatalogsAsync(string catalogsMgrUrl, ILogin login)
    {
        var config = new CatalogsMgrConfig { CatalogsMgrEndpoint = catalogsMgrUrl, AssetStoreType = "server-defined" };
        await CatalogConfigHelper.Instance.SetAssetConfigFromServer(config);
        return CatalogsMgrApiFactory.Create(NullLoggerFactory.Instance, config, login);
    }

    public bool IsCatalogSystemAvailable => true;
    public string CurrentUserUid => login.UserUid();
    public string CurrentServerUrl => serverUrl;
    public ICatalogApi<T> GetCatalogApi<T>(string catalogType) where T : class, ICatalogEntry => catalogs.GetCatalog<T>(catalogType);
    public ICatalogApi<ImageCollection> GetImageCollectionsCatalogApi() => catalogs.GetCatalog<ImageCollection>("imagecollections");
    public void ApplyGrants(string serializedGrants) => catalogs.ApplyGrants(serializedGrants);
    public Task<bool> RenameCatalogEntryAsync(string catalogUid, string catalogType, string newName) => throw new NotSupportedException();
    public Task<bool> RenameFolderAsync(string catalogUid, string catalogType, string folderId, string newName) => throw new NotSupportedException();
    public Task<bool> MoveAssetToFolderAsync(string catalogUid, string catalogType, List<string> assetPaths, string targetFolderUid) => throw new NotSupportedException();
    public Task<bool> MoveFolderAsync(string catalogUid, string catalogType, string folderId, string targetParentFolderId) => throw new NotSupportedException();
    public Task<string?> GetCatalogTypeForFolderAsync(string folderId, string catalogUid) => throw new NotSupportedException();
    public Task<bool> HasWriteAccessInCatalog(string catalogUid) => Task.FromResult(true);
    public Task<bool> SaveFolderManifestAsync(string catalogUid, LibraryFolderManifest folderManifest, string catalogType) => throw new NotSupportedException();
    public string ComposeImageEnvelopePath(string envelopeId) => throw new NotSupportedException();
    public string CreateAndSerializeImageEnvelope(string envelopeId, string fileName, string originalAssetPath, long byteSize, string createdBy, string catalogUid) => throw new NotSupportedException();
    public Task AddImageEnvelopeToFolderManifestAsync(string catalogUid, string envelopeAssetPath, string targetFolderId, string displayName) => throw new NotSupportedException();
    public Task<string> UploadSvgToProjectEnvelopeAsync(string projectId, byte[]? svgBytes, string fileName, string? targetFolderId, string? catalogType = null) => throw new NotSupportedException();
    public Task<string> UploadFileToCatalogAsync(string catalogUid, string catalogType, byte[] fileBytes, string fileName, string assetType, List<string> existingAssetNames) => throw new NotSupportedException();
}

/// <summary>The host's main thread is the caller's: each action runs at once.</summary>
public sealed class InlineDispatcher : IMainThreadDispatcher
{
    public void Enqueue(Action action) => action();
}
