using DORROVAN.Shared.Data;
using lanrovel.client.CatalogsMgr;
using lanrovel.shared.CatalogsMgr;
using lanrovel.shared.CatalogsMgr.Models;

namespace DORROVAN.Shared.Services;

/// <summary>
/// The host's library manager: the signed-in catalog APIs, grants and the catalog-side edits the
/// library data manager and the catalog service hand on to it.
/// </summary>
public interface ILibraryManagerService
{
    bool IsCatalogSystemAvailable { get; }
    string CurrentUserUid { get; }
    string CurrentServerUrl { get; }

    ICatalogApi<T> GetCatalogApi<T>(string catalogType) where T : class, ICatalogEntry;
    ICatalogApi<ImageCollection> GetImageCollectionsCatalogApi();
    /// <summary>
    /// Takes the grants already serialized into one string.
    /// </summary>
    void ApplyGrants(string serializedGrants);

    Task<bool> RenameCatalogEntryAsync(string catalogUid, string catalogType, string newName);
    Task<bool> RenameFolderAsync(string catalogUid, string catalogType, string folderId, string newName);
    /// <summary>
    /// Moves several assets in one call, all into the same target folder.
    /// </summary>
    Task<bool> MoveAssetToFolderAsync(string catalogUid, string catalogType, List<string> assetPaths, string targetFolderUid);
    Task<bool> MoveFolderAsync(string catalogUid, string catalogType, string folderId, string targetParentFolderId);
    /// <summary>
    /// The result is nullable, so callers must handle a folder whose catalog type comes back null.
    /// </summary>
    Task<string?> GetCatalogTypeForFolderAsync(string folderId, string catalogUid);
    Task<bool> HasWriteAccessInCatalog(string catalogUid);
    Task<bool> SaveFolderManifestAsync(string catalogUid, LibraryFolderManifest folderManifest, string catalogType);

    string ComposeImageEnvelopePath(string envelopeId);
    string CreateAndSerializeImageEnvelope(string envelopeId, string fileName, string originalAssetPath, long byteSize, string createdBy, string catalogUid);
    Task AddImageEnvelopeToFolderManifestAsync(string catalogUid, string envelopeAssetPath, string targetFolderId, string displayName);
    /// <summary>
    /// svgBytes and targetFolderId are nullable, and catalogType may be left out.
    /// </summary>
    Task<string> UploadSvgToProjectEnvelopeAsync(string projectId, byte[]? svgBytes, string fileName, string? targetFolderId, string? catalogType = null);
    Task<string> UploadFileToCatalogAsync(string catalogUid, string catalogType, byte[] fileBytes, string fileName, string assetType, List<string> existingAssetNames);
}
