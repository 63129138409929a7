using lanrovel.shared.CatalogsMgr;
using lanrovel.shared.CatalogsMgr.Models;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
namespace lanrovel.client.CatalogsMgr;

/// <summary>
/// Contract for the remote catalog of game projects. Uids name projects; the DORROVAN project is held as
/// a compressed document asset, and thumbnails and file assets sit beside it.
/// </summary>
public interface IGameProjectCatalog
{
    Task<List<GameProject>> GetGameProjectsWithName(string name);
    Task<List<GameProject>> GetAllGameProjects();
    Task<GameProject?> GetGameProject(string projectUid);
    Task<string?> GetDORROVANProject(string projectUid);
    Task<GameProject?> CreateGameProject(string uidPrefix, GameProject.GameProjectBuilder builder);
    Task<GameProject?> UpdateGameProject(GameProject.GameProjectBuilder builder);
    Task PrivatizeProject(string projectUid);
    Task DeleteProject(string projectUid);
    Task SetDORROVANProject(string projectUid, string dorrovanProjectJson);
    Task SetThumbmail(string projectUid, byte[] thumbnailBytes);
    Task<List<AssetInfo>> GetAssets(string projectUid);

    /// <summary>
    /// Downloads one asset below the directory, creating parent folders as needed.
    /// </summary>
    Task WriteAsset(string projectUid, AssetInfo assetInfo, string directory);

    Task AddAsset(string projectUid, string assetPath, FileInfo file);

}
