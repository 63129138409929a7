using lanrovel.client.CatalogsMgr.Storage;
using lanrovel.shared.CatalogsMgr;
using lanrovel.shared.CatalogsMgr.Models;
using lanrovel.shared.ClientServer.Common;

namespace lanrovel.client.CatalogsMgr;

/// <summary>
/// The cleanup report.
/// </summary>
public class CleanupReport
{
    /// <summary>
    /// Number of assets deleted. 
    /// </summary>
    public int DeletedAssetsCount { get; set; }
}

/// <summary>
/// Catalog-scoped asset operations: every call takes the catalog uid first and an asset path or
/// AssetInfo inside that catalog.
/// </summary>
public interface IAssetsApi
{
    //=====================
    //      GET
    //=====================

    /// <summary>
    /// Gets the current assets collection.
    /// </summary>
    Task<CatalogManifest> GetAssetsCollection(string catalogUid);

    /// <summary>
    /// Gets the assets of the catalog at the specified version.
    /// </summary>
    Task<CatalogManifest> GetAssetsCollectionAtVersion(string catalogUid, int atVersion);

    /// <summary>
    /// Gets the assets of the catalog at the specified snapshot.
    /// </summary>
    Task<CatalogManifest> GetAssetsCollectionSnapshot(string catalogUid, string snapshotName);

    /// <summary>
    /// Both FileInfo overloads take the same arguments; callers choose by name, and the byte[] and
    /// string overloads of SaveAssetAsync are obsolete.
    /// </summary>
    Task<AssetInfo> SaveFileAssetAsync(string catalogUid, string assetPath, FileInfo file);
    Task<AssetInfo> SaveAssetAsync(string catalogUid, string assetPath, FileInfo file);
    /// <summary>
    /// Raw bytes are uploaded as given; prefer this over the obsolete byte[] overload of
    /// SaveAssetAsync.
    /// </summary>
    Task<AssetInfo> SaveBinaryAssetAsync(string catalogUid, string assetPath, byte[] fileData);

    /// <summary>
    /// Kept for older callers; new code should call SaveBinaryAssetAsync, which takes the same
    /// arguments.
    /// </summary>
    [Obsolete("Use SaveBinaryAssetAsync instead")]
    Task<AssetInfo> SaveAssetAsync(string catalogUid, string assetPath, byte[] fileData);

    /// <summary>
    /// Takes a Uri rather than a string, so the address is already parsed before the call.
    /// </summary>
    Task<AssetInfo> SaveUriAssetAsync(string catalogUid, string assetPath, Uri uri);

    /// <summary>
    /// The string form of SaveUriAssetAsync; new code should pass a Uri to SaveUriAssetAsync.
    /// </summary>
    [Obsolete("Use SaveUriAssetAsync instead")]
    Task<AssetInfo> SaveAssetAsync(string catalogUid, string assetPath, string url);

    /// <summary>
    /// Stores text content under assetPath, the counterpart of GetAsStringAsync.
    /// </summary>
    Task<AssetInfo> SaveStringAssetAsync(string catalogUid, string assetPath, string data);


    /// <summary>
    /// Returns an AssetInfo for the removed path rather than nothing, so callers get the asset's
    /// record back.
    /// </summary>
    Task<AssetInfo> DeleteAssetAsync(string catalogUid, string assetPath);


    /// <summary>
    /// Gets the asset as a byte array.
    /// </summary>
    Task<byte[]> GetAsBytesAsync(string catalogUid, AssetInfo assetInfo);

    /// <summary>
    /// Gets the asset as a string.
    /// </summary>
    Task<string> GetAsStringAsync(string catalogUid, AssetInfo assetInfo);


    /// <summary>
    /// Gets the asset as a file.
    /// </summary>
    Task<FileInfo> GetAsFileAsync(string catalogUid, AssetInfo assetInfo);

    /// <summary>
    /// Gets the asset as a file with a specific destination file path.
    /// </summary>
    Task<FileInfo> GetAsFileAsync(string catalogUid, AssetInfo assetInfo, FileInfo destinationFile);

    /// <summary>
    /// Gets the asset as a temporary-use URL.
    /// </summary>
    Task<UrlAccess> GetAsUrlAccessAsync(string catalogUid, AssetInfo assetInfo);

    /// <summary>
    /// Issues a token granting access to one file at the fixed catalog path
    /// <paramref name="fileName"/> with the requested access level.
    /// </summary>
    Task<CatalogAssetToken> GetPublicFileTokenAsync(string catalogUid, string fileName, string accessLevel);

    /// <summary>
    /// Saves a file directly under the catalog, at the fixed path <paramref name="fileName"/>.
    /// Returns the access URL.
    /// </summary>
    Task<string> SavePublicFileAsync(string catalogUid, string fileName, byte[] fileData);

    /// <summary>
    /// Removes a file directly under the catalog at the fixed catalog path
    /// <paramref name="fileName"/> (see <see cref="SavePublicFileAsync"/>).
    /// </summary>
    Task DeletePublicFileAsync(string catalogUid, string fileName);

    /// <summary>
    /// Makes the specified local asset act as a reference to the specified referenced asset.
    /// </summary>
    Task<ReferencedAssetInfo> ReferenceAsset(string localCatalogUid, string localAssetPath, string referencedCatalogType, string referencedCatalogUid, string referencedAssetPath, int LockedRefVersion);

    /// <summary>
    /// Makes the specified local asset no longer a reference.
    /// </summary>
    Task<ReferencedAssetInfo> DereferenceAsset(string localCatalogUid, string localAssetPath);

    /// <summary>
    /// Gets the info for the specified asset without its contents.
    /// </summary>
    Task<AssetInfo> GetLatestAssetInfo(string catalogUid, string assetPath);
    Task<AssetInfo> GetLatestAssetInfoAsync(string catalogUid, string assetPath) => GetLatestAssetInfo(catalogUid, assetPath);

    /// <summary>
    /// Returns a paginated page of the change operations recorded for a catalog between
    /// <paramref name="fromVersion"/> and <paramref name="toVersion"/>, in ascending or
    /// descending order, with at most <paramref name="pageSize"/> entries, starting at
    /// <paramref name="cursor"/>.
    /// </summary>
    Task<CursorPagedList<AssetOperation>> GetCollectionHistory(string catalogUid, int fromVersion, int toVersion, bool ascending, int pageSize, string cursor = null);

    /// <summary>
    /// Deletes old asset documents of the specified catalog.
    /// </summary>
    /// <param name="catalogUid">Target catalog.</param>
    /// <param name="beforeDate">Cut-off date of the documents to delete.</param>
    Task<CleanupReport> Cleanup(string catalogUid, long beforeDate);

    /// <summary>
    /// Exports the catalog's assets as a zip package written into <paramref name="outputStream"/>.
    /// </summary>
    Task ExportAssetsToZip(string catalogUid, Stream outputStream);

    /// <summary>
    /// Imports the assets of a zip package read from <paramref name="zipStream"/> into the catalog.
    /// </summary>
    Task ImportAssetsFromZip(string catalogUid, Stream zipStream);
}
