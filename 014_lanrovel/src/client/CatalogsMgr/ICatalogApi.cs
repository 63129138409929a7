using lanrovel.shared.CatalogsMgr;
using lanrovel.shared.CatalogsMgr.Models;
using lanrovel.shared.ClientServer.Common;

using System;
using System.Threading.Tasks;
using lanrovel.shared;

namespace lanrovel.client.CatalogsMgr;

/// <summary>
/// Generic catalog CRUD, snapshots and access grants for one entry type; disposable, so release it
/// when done. Asset-level work goes through GetAssetsApi.
/// </summary>
public interface ICatalogApi<T> : IDisposable
    where T : class, ICatalogEntry
{
    /// <summary>
    /// Creates a catalog entry in storage.
    /// </summary>
    /// <param name="UidPrefix">Prefix of the new catalog's Uid</param>
    /// <param name="builder"></param>
    /// <returns></returns>
    Task<T> Create(string UidPrefix, ICatalogEntryBuilder<T> builder);

    /// <summary>
    /// Updates a catalog entry through the builder.
    /// </summary>
    /// <param name="updater"></param>
    /// <returns></returns>
    Task<T> Update(ICatalogEntryBuilder<T> updater);

    /// <summary>
    /// Sets and resets the Stashed status of the catalog.
    /// </summary>
    /// <returns></returns>
    Task<T> SetStashed(string catalogUid, bool stashed);

    /// <summary>
    /// Deletes a catalog from storage.
    /// </summary>
    /// <returns></returns>
    Task Delete(string catalogUid);

    /// <summary>
    /// Sets the access control of the catalog.
    /// </summary>
    /// <returns></returns>
    Task<T> SetAccessControl(string catalogUid, OneAccessControlSpec spec);

    /// <summary>
    /// Gets the current catalog.
    /// </summary>
    Task<T> GetByUid(string catalogUid, string? snapshotName = null);

    /// <summary>
    /// Gets all current catalogs.
    /// </summary>
    Task<CursorPagedList<T>> GetAll(int pageSize = 20, string? cursor = null);

    /// <summary>
    /// Gets all test catalogs.
    /// </summary>
    Task<CursorPagedList<T>> GetAllTest(int pageSize = 20, string? cursor = null);

    /// <summary>
    /// Gets all catalogs that match the searchCriteria.
    /// </summary>
    /// <returns></returns>
    Task<CursorPagedList<T>> Search(CatalogSearchCriteria searchCriteria);

    /// <summary>
    /// Lists all catalog snapshots.
    /// </summary>
    Task<PagedList<CatalogSnapshotInfo>> ListSnapshots(string catalogUid, PaginationParams paginationParams);

    /// <summary>
    /// Creates a named catalog snapshot.
    /// </summary>
    Task<CatalogSnapshotInfo> CreateSnapshot(string catalogUid, CatalogSnapshotRequest snapshotRequest);

    /// <summary>
    /// Deletes a catalog snapshot.
    /// </summary>
    Task DeleteSnapshot(string catalogUid, string snapshotName);

    /// <summary>
    /// Acquires short-live asset-access grant of the specified <paramref name="accessLevel"/>
    /// on the catalog for a duration of <paramref name="durationInSecs"/>.
    /// </summary>
    Task<CatalogAccessGrant> AcquireGrant(string catalogUid, string accessLevel, int durationInSecs);

    /// <summary>
    /// Acquires the grant used by the widget-publish flow on the catalog.
    /// </summary>
    Task<CatalogAccessGrant> AcquireWidgetPublishGrant(string catalogUid);

    /// <summary>
    /// Changes within a catalog from a specific catalog version.
    /// </summary>
    Task<ChangedAssetsResponse> GetChangedAssets(ChangedAssetsRequest request);

    /// <summary>
    /// Gets the Assets IApi that can perform actions on the assets of the catalog.
    /// </summary>
    IAssetsApi GetAssetsApi();
}
