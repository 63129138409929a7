/*
 * Declares a connection contract: sign in with a username and password to fetch shared image
 * collections, then read catalog folder manifests or an assets API, or disconnect.
 */
using System.Threading.Tasks;
using System.Collections.Generic;
using lanrovel.shared.CatalogsMgr.Models;
using lanrovel.client.CatalogsMgr;

namespace DORROVAN.Shared.Services
{
    public interface IProductionBridge
    {
        bool IsConnected { get; }
        Task<List<ImageCollection>> ConnectAndFetchSharedCollectionsAsync(string username, string password);
        void Disconnect();
        Task<DORROVAN.Shared.Data.LibraryFolderManifest> GetFolderManifestAsync(string catalogUid);
        lanrovel.client.CatalogsMgr.IAssetsApi GetImageCollectionAssetsApi();
    }
}
