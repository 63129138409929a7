using System;
using System.Threading.Tasks;
using lanrovel.client.CatalogsMgr;
using lanrovel.shared.CatalogsMgr.Models;

namespace lanrovel.client.CatalogsMgr;

/// <summary>
/// Typed round-trip helpers for the gameinfo.json payload.
/// </summary>
public static class PublicGameInfoExtensions
{
    /// <summary>
    /// Serializes and uploads the GameInfo JSON for this project, as the public file
    /// "gameinfo.json" directly under the project's catalog.
    /// </summary>
    /// <returns>the access URL of the saved game-info.</returns>
    public static Task<string> SaveGameInfoAsync(this IAssetsApi assets, PublicGameInfo info)
    {
        // Both checks run before the upload, so a null argument throws at once and no request is
        // started.
        ArgumentNullException.ThrowIfNull(assets);
        ArgumentNullException.ThrowIfNull(info);
        // The catalog is the project's Uid, so the file lands beside the project and
        // DeleteGameInfoAsync can find it again by uid alone.
        return assets.SavePublicFileAsync(info.Uid, "gameinfo.json", info.ToJsonBytes());
    }

    /// <summary>
    /// Removes the gameinfo.json of a project through the public-file endpoint.
    /// </summary>
    public static Task DeleteGameInfoAsync(this IAssetsApi assets, string projectUid)
    {
        ArgumentNullException.ThrowIfNull(assets);
        // An empty uid is refused as well as null, since it would name no project catalog.
        ArgumentException.ThrowIfNullOrEmpty(projectUid);
        return assets.DeletePublicFileAsync(projectUid, "gameinfo.json");
    }
}
