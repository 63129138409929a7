using DORROVAN.Shared.Data;
using DORROVAN.Shared.Services;
using lanrovel.client.CatalogsMgr;
using lanrovel.client.Network;
using lanrovel.shared.CatalogsMgr.Models;
using lanrovel.shared.ClientServer.Common;
using lanrovel.stubs;
using Microsoft.Extensions.Logging.Abstractions;

namespace lanrovel.Tests;

/// <summary>What the catalog tests share: temp folders, files of the stand-in's catalog entries, the
/// catalogs client and a library data manager over it.</summary>
internal static class CatalogTestHost
{
    public static string TempDir()
    {
        var dir = Path.Combine(Path.GetTempPath(), "lanrovel-test-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        return dir;
    }

    /// <summary>A new project of designer's in the stand-in's projects folder; its uid.</summary>
    public static string NewProject(string name)
    {
        var uid = "t-" + Guid.NewGuid().ToString("N");
        Write(uid, ProjectStore.MetadataFile, $$"""{"name":"{{name}}","owner":"designer"}""");
        return uid;
    }

    /// <summary>Puts a file in a catalog entry's folder by hand, as the stand-in's keeper would.</summary>
    public static void Write(string uid, string path, string text)
    {
        var file = Path.Combine(StandInsFixture.Projects, uid, path);
        Directory.CreateDirectory(Path.GetDirectoryName(file)!);
        File.WriteAllText(file, text);
    }

    public static string? Read(string uid, string path)
    {
        var file = Path.Combine(StandInsFixture.Projects, uid, path);
        return File.Exists(file) ? File.ReadAllText(file) : null;
    }

    /// <summary>The catalogs client of the `local` servers, configured from their serverinfo as botrun does.</summary>
    public static async Task<ICatalogsMgrApi> OpenCatalogsAsync(ILogin login)
    {
        var config = new CatalogsMgrConfig
        {
            CatalogsMgrEndpoint = ServerConfigMode.FromMode("local").CatalogsMgrUrl,
            AssetStoreType = "server-defined",
        };
        await CatalogConfigHelper.Instance.SetAssetConfigFromServer(config);
        return CatalogsMgrApiFactory.Create(NullLoggerFactory.Instance, config, login);
    }

    /// <summary>A library data manager with its own empty cache over the catalogs client.</summary>
    public static async Task<LibraryDataManager> OpenLibraryAsync(ICatalogsMgrApi catalogs, ILogin login)
    {
        var ldm = new LibraryDataManager(new HostLibraryManager(catalogs, login.UserUid()), new InlineDispatcher(), TempDir());
        await ldm.InitializeAsync();
        return ldm;
    }
}

/// <summary>The host's side of the library manager: the signed-in catalogs client.</summary>
internal sealed class HostLibraryManager(ICatalogsMgrApi catalogs, string userUid) : ILibraryManagerService
{
    public bool IsCatalogSystemAvailable => true;
    public string CurrentUserUid => userUid;
    public string CurrentServerUrl => ServerConfigMode.FromMode("local").CatalogsMgrUrl;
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

internal sealed class InlineDispatcher : IMainThreadDispatcher
{
    public void Enqueue(Action action) => action();
}

