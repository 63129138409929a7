/*
 * Adapts the game-project contract to a generic catalog named "projects" and to that catalog's
 * assets API; both are fetched once in the constructor. The list methods request cursor pages
 * until the returned cursor is null or empty. The single-project calls pass straight through to
 * the catalog API. The asset methods list a project's own assets, download one into a directory it
 * may not leave, or upload new ones. The DORROVAN project document is stored as zstd-compressed
 * UTF-8 JSON and inflated again when read.
 */
using lanrovel.shared.CatalogsMgr;
using lanrovel.shared.CatalogsMgr.Models;
using lanrovel.shared.ClientServer.Common;
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using ZstdSharp;
namespace lanrovel.client.CatalogsMgr;

public class GameProjectCatalogImpl : IGameProjectCatalog
{
    private const string _DORROVANProjectAssetName = "DORROVAN-Project";
    private const string _DORROVANProjectJSONAssetName = "DORROVAN-Project.json";
    private const string _ThumbnailAssetName = "thumbnail.png";

    private readonly ICatalogsMgrApi _catalogsMgrApi;
    private readonly ICatalogApi<GameProject> _catalogApi;
    private readonly IAssetsApi _assetsApi;

    public GameProjectCatalogImpl(ICatalogsMgrApi catalogsMgrApi)
    {
        _catalogsMgrApi = catalogsMgrApi;
        _catalogApi = _catalogsMgrApi.GetCatalog<GameProject>("projects");
        // The assets API comes from the catalog object, so the catalog must be resolved first.
        _assetsApi = _catalogApi.GetAssetsApi();
    }

    async Task<List<GameProject>> IGameProjectCatalog.GetGameProjectsWithName(string name)
    {
        var result = new List<GameProject>();
        string? cursor = null;
        do
        {
            var criteria = new GameProjectSearchCriteria();
            criteria.Name = name;
            // Pages hold two results. The loop below keeps only projects whose Name equals the
            // argument exactly (ordinal, case-sensitive), whatever else the search returns.
            criteria.PageSize = 2;
            // The first request sends an empty string rather than a null cursor.
            criteria.Cursor = cursor ?? "";
            CursorPagedList<GameProject> page = await _catalogApi.Search(criteria);
            if (page?.Items != null && page.Items.Count > 0)
            {
                foreach (GameProject project in page.Items)
                {
                    if (project.Name == name)
                    {
                        result.Add(project);
                    }
                }
            }
            // A null page leaves the cursor null, so the loop ends instead of throwing.
            cursor = page?.NextCursor;
        } while (!string.IsNullOrEmpty(cursor));
        return result;
    }

    async Task<List<GameProject>> IGameProjectCatalog.GetAllGameProjects()
    {
        var result = new List<GameProject>();
        string? cursor = null;
        do
        {
            // Pages hold 20 projects, and the first call passes a null cursor.
            CursorPagedList<GameProject> page = await _catalogApi.GetAll(20, cursor);
            if (page?.Items != null && page.Items.Count > 0)
            {
                result.AddRange(page.Items);
            }
            cursor = page?.NextCursor;
        } while (!string.IsNullOrEmpty(cursor));
        return result;
    }

    async Task<List<AssetInfo>> IGameProjectCatalog.GetAssets(string projectUid)
    {
        // Returns only the manifest's OwnAssets list, not the whole manifest.
        return (await _assetsApi.GetAssetsCollection(projectUid)).OwnAssets;
    }

    async Task IGameProjectCatalog.WriteAsset(string projectUid, AssetInfo assetInfo, string directory)
    {
        // An empty directory means the current directory. The base is made absolute and given a
        // trailing separator, so the prefix check cannot accept a sibling: "/out" would otherwise
        // match "/outside/x".
        string basePath = Path.GetFullPath(string.IsNullOrEmpty(directory) ? "." : directory);
        if (!Path.EndsInDirectorySeparator(basePath))
        {
            basePath += Path.DirectorySeparatorChar;
        }
        string targetPath = Path.GetFullPath(Path.Combine(basePath, assetInfo.AssetPath));
        // With directory "out" and AssetPath "../x.png", the target resolves to the parent of out,
        // fails this check and throws before anything is written.
        if (!targetPath.StartsWith(basePath, StringComparison.Ordinal))
        {
            throw new InvalidDataException($"Asset path '{assetInfo.AssetPath}' resolves outside of '{directory}'.");
        }
        var target = new FileInfo(targetPath);
        // Creates any missing parent folders so the download has somewhere to land.
        target.Directory?.Create();
        await _assetsApi.GetAsFileAsync(projectUid, assetInfo, target);
    }

    async Task IGameProjectCatalog.AddAsset(string projectUid, string assetPath, FileInfo file)
    {
        await _assetsApi.SaveFileAssetAsync(projectUid, assetPath, file);
    }

    async Task<GameProject?> IGameProjectCatalog.GetGameProject(string projectUid)
    {
        return await _catalogApi.GetByUid(projectUid, null);
    }

    async Task<string?> IGameProjectCatalog.GetDORROVANProject(string projectUid)
    {
        // Returns null when no asset is named "DORROVAN-Project" or its bytes come back null. If
        // several assets match, the last one decoded wins.
        CatalogManifest manifest = await _assetsApi.GetAssetsCollection(projectUid);
        string? dorrovanProjectJson = null;
        foreach (AssetInfo asset in manifest.OwnAssets)
        {
            if (asset.AssetPath == _DORROVANProjectAssetName)
            {
                byte[] compressed = await _assetsApi.GetAsBytesAsync(projectUid, asset);
                if (compressed != null)
                {
                    using (var decompressor = new Decompressor())
                    {
                        // Passing int.MaxValue as the size bound places no practical cap on the
                        // inflated length.
                        byte[] raw = decompressor.Unwrap(compressed, int.MaxValue).ToArray();
                        dorrovanProjectJson = Encoding.UTF8.GetString(raw);
                    }
                }
            }
        }
        return dorrovanProjectJson;
    }

    async Task<GameProject?> IGameProjectCatalog.CreateGameProject(string uidPrefix, GameProject.GameProjectBuilder builder)
    {
        return await _catalogApi.Create(uidPrefix, builder);
    }

    async Task<GameProject?> IGameProjectCatalog.UpdateGameProject(GameProject.GameProjectBuilder builder)
    {
        return await _catalogApi.Update(builder);
    }

    async Task IGameProjectCatalog.DeleteProject(string projectUid)
    {
        await _catalogApi.Delete(projectUid);
    }

    async Task IGameProjectCatalog.PrivatizeProject(string projectUid)
    {
        // Applies one access-control entry, type prefix "a:" with access level "none", to the
        // project uid.
        await _catalogApi.SetAccessControl(projectUid, new OneAccessControlSpec { TypePrefix = "a:", AccessLevel = "none" });
    }

    async Task IGameProjectCatalog.SetDORROVANProject(string projectUid, string dorrovanProjectJson)
    {
        // The plain JSON copy is saved first, then a zstd level-9 copy under "DORROVAN-Project", which
        // GetDORROVANProject reads back. If the second save fails, the two copies can differ.
        await _assetsApi.SaveStringAssetAsync(projectUid, _DORROVANProjectJSONAssetName, dorrovanProjectJson);
        byte[] raw = Encoding.UTF8.GetBytes(dorrovanProjectJson);
        using (var compressor = new Compressor(9))
        {
            byte[] compressed = compressor.Wrap(raw).ToArray();
            await _assetsApi.SaveBinaryAssetAsync(projectUid, _DORROVANProjectAssetName, compressed);
        }
    }

    async Task IGameProjectCatalog.SetThumbmail(string projectUid, byte[] thumbnailBytes)
    {
        // The bytes are stored unchecked under the fixed name "thumbnail.png", replacing the
        // project's thumbnail through the same binary save used for the compressed project.
        await _assetsApi.SaveBinaryAssetAsync(projectUid, _ThumbnailAssetName, thumbnailBytes);
    }
}
