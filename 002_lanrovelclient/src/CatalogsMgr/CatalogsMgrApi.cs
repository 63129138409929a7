/*
 * Declares two disposable contracts: one hands out typed catalogs and asset access by catalog type
 * and applies a grant string. The other fetches, stores and applies asset tokens and access grants
 * for a single catalog, with "ro" as the default access level.
 */
using System;
using Microsoft.Extensions.Logging;

namespace lanrovel.client.CatalogsMgr
{
    public interface ICatalogsMgrApi : IDisposable
    {
        public ICatalogApi<T> GetCatalog<T>(string catalogType)
            where T : class, lanrovel.shared.CatalogsMgr.Models.ICatalogEntry;
        public IAssetsApi GetAssetsApi(string catalogType);
        public void ApplyGrants(string grant);
    }

    public interface IGrantsAndTokens : IDisposable
    {
        public System.Threading.Tasks.Task<string> GetAssetToken(string catalogType, string catalogUid, string accessLevel = "ro");
        public void SetCatalogAssetToken(string catalogType, string catalogUid, lanrovel.shared.CatalogsMgr.CatalogAssetToken token);
        public void ApplyGrant(lanrovel.shared.CatalogsMgr.CatalogAccessGrant grant);
        public lanrovel.shared.CatalogsMgr.CatalogAccessGrant GetGrantToken(string catalogType, string catalogUid, string accessLevel = "ro");
    }
}
