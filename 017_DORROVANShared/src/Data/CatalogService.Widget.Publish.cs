/*
 * Publishes a widget to the global AppData catalog entry for one data type. It finds that entry,
 * obtains a publish grant and then the catalog publish lock. It then writes the widget definition,
 * an optional thumbnail and the envelope as assets, and registers the envelope in the
 * _folders.json manifest under a display name that is unique within it. Every failure is logged
 * and returned as null rather than thrown, except a thumbnail failure, which only drops the
 * thumbnail. Assets written before a later failure stay in the store. Once the lock is held, it is
 * released on every exit.
 */
using lanrovel.client.CatalogsMgr;
using lanrovel.shared.ClientServer.Common;
using lanrovel.shared.CatalogsMgr;
using lanrovel.shared.CatalogsMgr.Models;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using DORROVAN.Shared.Data;
using DORROVAN.Shared.Logging;
using DORROVAN.Shared.Services;
using System.Collections.Concurrent;

namespace DORROVAN.Shared.Data
{
    public partial class CatalogService
    {
        /// <summary>
        /// Publishes a widget envelope to the global catalog registered for the given data type.
        /// Acquires a catalog-wide publish lock before mutating the manifest to prevent
        /// partial updates when multiple devs run concurrently.
        /// </summary>
        /// <param name="widgetName">The name of the widget.</param>
        /// <param name="dataType">The data type of the global catalog.</param>
        /// <param name="definition">The widget definition data.</param>
        /// <param name="thumbnailPng">Optional thumbnail PNG data.</param>
        /// <returns>The asset path of the saved envelope.</returns>
        public async Task<string?> SaveWidgetEnvelopeToGlobalCatalogAsync(string widgetName, string dataType, WidgetDefinitionData definition, byte[]? thumbnailPng)
        {
            // A null or empty dataType stops here before any catalog call is made.
            if (string.IsNullOrEmpty(dataType))
            {
                DLogger.LogError(this, "[CatalogService] SaveWidgetEnvelopeToGlobalCatalogAsync: dataType is empty");
                return null;
            }

            if (definition == null)
            {
                DLogger.LogError(this, "[CatalogService] SaveWidgetEnvelopeToGlobalCatalogAsync: definition is null");
                return null;
            }

            try
            {
                // Global catalogs for every data type sit in the "appdata" catalog and are told
                // apart only by DataType in the search below.
                var catalogApi = GetCatalogApi<AppData>("appdata");
                if (catalogApi == null)
                {
                    DLogger.LogError(this, "[CatalogService] SaveWidgetEnvelopeToGlobalCatalogAsync: AppData catalog API not available");
                    return null;
                }

                // Find the global AppData entry for the given data type
                string? catalogUid = null;
                // The search runs first with no status filter (null), then with "created", and
                // stops at the first hit. PageSize 1 means only the first matching item is used,
                // so if one data type has several entries, the search's own ordering decides which
                // one is picked.
                foreach (var entryStatus in new string?[] { null, "created" })
                {
                    var globalCatalogs = await catalogApi.Search(new AppDataSearchCriteria
                    {
                        DataType = dataType,
                        EntryStatus = entryStatus,
                        PageSize = 1
                    });

                    if (globalCatalogs?.Items != null && globalCatalogs.Items.Count > 0)
                    {
                        catalogUid = globalCatalogs.Items[0].Uid;
                        break;
                    }
                }

                // This method never creates the catalog entry; it only reports that the entry is
                // missing.
                if (string.IsNullOrEmpty(catalogUid))
                {
                    DLogger.LogError(this, $"[CatalogService] SaveWidgetEnvelopeToGlobalCatalogAsync: no global AppData entry exists for '{dataType}' — an admin must create it first");
                    return null;
                }

                var assets = catalogApi.GetAssetsApi();

                try
                {
                    // The grant is requested before the lock. If it throws, the method returns
                    // null and there is no lock to release.
                    await catalogApi.AcquireWidgetPublishGrant(catalogUid);
                }
                catch (Exception grantEx)
                {
                    DLogger.LogError(this, $"[CatalogService] SaveWidgetEnvelopeToGlobalCatalogAsync: could not acquire publish grant: {grantEx.Message}");
                    return null;
                }

                // Acquire catalog-wide publish lock before any manifest writes
                if (!await TryAcquirePublishLockAsync(assets, catalogUid))
                {
                    // A false result means the lock was not taken. This return comes before the
                    // try/finally below, so no release is attempted.
                    DLogger.LogWarning(this, "[CatalogService] SaveWidgetEnvelopeToGlobalCatalogAsync: another publisher is updating the system catalog — try again shortly");
                    return null;
                }

                try
                {
                    // If GetLibraryDataManager returns some other type, the as-cast yields null
                    // and cache invalidation is skipped. Errors here are swallowed so a cache
                    // problem cannot block the publish.
                    var dataManager = GetLibraryDataManager() as LibraryDataManager;
                    if (dataManager != null)
                    {
                        dataManager.InvalidateManifest(catalogUid);
                        await dataManager.InvalidateAssetManifestCache(catalogUid);
                    }
                }
                catch
                {
                    // Non-fatal: stale cache will self-heal on next read.
                }

                try
                {
                    // A new GUID in "N" format (32 hex digits, no hyphens) keys the definition,
                    // envelope and thumbnail paths for this one publish.
                    string envUid = Guid.NewGuid().ToString("N");
                    string envelopePath = EnvelopePaths.ComposeWidgetEnvelopePath(envUid);
                    string definitionPath = EnvelopePaths.ComposeWidgetDefinitionPath(envUid);

                    LibraryFolderManifest? manifest = null;
                    // A manifest that is missing or empty is replaced by a new empty one; the
                    // save then writes that new manifest in its place. A failed read aborts.
                    try
                    {
                        // The manifest is read directly from the asset store while the lock is
                        // held, so the new entry is added to the latest stored version. A missing
                        // asset info leaves manifest null, and an empty manifest is then started.
                        var manifestAsset = await assets.GetLatestAssetInfo(catalogUid, "_folders.json").ConfigureAwait(false);
                        if (manifestAsset != null)
                        {
                            var bytes = await assets.GetAsBytesAsync(catalogUid, manifestAsset).ConfigureAwait(false);
                            if (bytes != null && bytes.Length > 0)
                                manifest = Newtonsoft.Json.JsonConvert.DeserializeObject<LibraryFolderManifest>(System.Text.Encoding.UTF8.GetString(bytes));
                        }
                    }
                    catch (ApiException notFound) when (notFound.ErrorCode == 404)
                    {
                        // No manifest yet: a new empty one is written below.
                    }
                    catch (Exception loadEx)
                    {
                        // A read or parse failure other than 404 aborts before any asset is
                        // written, so nothing is left behind; the finally below still releases the
                        // lock.
                        DLogger.LogError(this, $"[CatalogService] SaveWidgetEnvelopeToGlobalCatalogAsync: failed to load existing manifest: {loadEx.Message}");
                        return null;
                    }

                    if (manifest == null)
                        manifest = new LibraryFolderManifest();

                    // Generate unique manifest name for widget by appending a suffix if needed
                    string namePrefix = string.IsNullOrEmpty(widgetName) ? "New Widget" : widgetName;
                    // Example: if "Gauge" and "Gauge (2)" exist, "Gauge" is taken, then "Gauge
                    // (2)" is taken with counter at 3, then "Gauge (3)" is free and used. The
                    // match is exact and case-sensitive, across all manifest entries whatever
                    // their folder or type.
                    string uniqueName = namePrefix;
                    int counter = 2;
                    while (manifest.folderAssets != null && manifest.folderAssets.Any(a => a.displayName == uniqueName))
                        uniqueName = $"{namePrefix} ({counter++})";

                    // Save the widget definition JSON file in the widgets folder
                    var definitionJson = Newtonsoft.Json.JsonConvert.SerializeObject(definition, Newtonsoft.Json.Formatting.Indented);
                    // The envelope records the UTF-8 byte count, which can exceed the string
                    // length for non-ASCII text.
                    var definitionBytes = System.Text.Encoding.UTF8.GetBytes(definitionJson);
                    try
                    {
                        // The definition is saved before the envelope, so the path the envelope
                        // points to already holds data when the envelope is written.
                        await assets.SaveBinaryAssetAsync(catalogUid, definitionPath, definitionBytes);
                    }
                    catch (Exception defEx)
                    {
                        DLogger.LogError(this, $"[CatalogService] SaveWidgetEnvelopeToGlobalCatalogAsync: failed to save definition: {defEx.Message}");
                        return null;
                    }

                    // Save thumbnail if provided
                    string? thumbnailPath = null;
                    if (thumbnailPng != null && thumbnailPng.Length > 0)
                    {
                        // The thumbnail path is built from the uid and the PNG bytes. Its
                        // extension later sets the envelope's content type and extension.
                        thumbnailPath = EnvelopePaths.ComposeThumbnailPath(envUid, thumbnailPng);
                        try
                        {
                            await assets.SaveBinaryAssetAsync(catalogUid, thumbnailPath, thumbnailPng);
                        }
                        catch (Exception thumbEx)
                        {
                            DLogger.LogWarning(this, $"[CatalogService] SaveWidgetEnvelopeToGlobalCatalogAsync: failed to save thumbnail (continuing without): {thumbEx.Message}");
                            // Clearing the path keeps the envelope from listing a thumbnail that
                            // was never stored.
                            thumbnailPath = null; // Don't fail the whole save if thumbnail fails
                        }
                    }

                    // Build global envelope with Widget role
                    // Include current user id as owner
                    var ownerId = GetCurrentUserId() ?? string.Empty;
                    // A missing user id becomes an empty owner string rather than null.
                    var envelope = EnvelopeUtility.CreateWidgetEnvelope(envUid, uniqueName, definitionPath, definitionBytes.Length, ownerId, catalogUid);

                    if (thumbnailPath != null)
                    {
                        string thumbExt = Path.GetExtension(thumbnailPath);
                        // thumbnailPath is non-null only when thumbnailPng had bytes and its save
                        // succeeded, which is what backs the null-forgiving operator here.
                        EnvelopeUtility.EnsureAsset(envelope, EnvelopeRole.Thumbnail, EnvelopeUtility.ComputeContentTypeFromExt(thumbExt), thumbExt, thumbnailPng!.Length, thumbnailPath);
                    }

                    string envelopeJson = EnvelopeUtility.Serialize(envelope, true);
                    var envelopeBytes = System.Text.Encoding.UTF8.GetBytes(envelopeJson);

                    // Save global envelope to the widgets folder
                    try
                    {
                        // If this save fails, the definition and thumbnail assets stay in the
                        // store without an envelope or a manifest entry.
                        await assets.SaveBinaryAssetAsync(catalogUid, envelopePath, envelopeBytes);
                    }
                    catch (Exception envEx)
                    {
                        DLogger.LogError(this, $"[CatalogService] SaveWidgetEnvelopeToGlobalCatalogAsync: failed to save envelope: {envEx.Message}");
                        return null;
                    }

                    // Register in manifest
                    if (manifest.folderAssets == null)
                        manifest.folderAssets = new List<LibraryFolderAsset>();

                    // The entry has an empty folderUid and the fixed asset type "Widget". Its
                    // displayName is the unique name chosen above.
                    manifest.folderAssets.Add(new LibraryFolderAsset
                    {
                        folderUid = string.Empty,
                        assetType = "Widget",
                        assetPath = envelopePath,
                        displayName = uniqueName
                    });

                    // The timestamp is UTC with six fractional digits and a literal Z. createdAt
                    // is filled only when it is empty, so a newly started manifest gets equal
                    // created and modified times.
                    manifest.modifiedAt = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss.ffffffZ");
                    if (string.IsNullOrEmpty(manifest.createdAt))
                        manifest.createdAt = manifest.modifiedAt;

                    var manifestBytes = System.Text.Encoding.UTF8.GetBytes(Newtonsoft.Json.JsonConvert.SerializeObject(manifest, Newtonsoft.Json.Formatting.Indented));
                    try
                    {
                        await assets.SaveBinaryAssetAsync(catalogUid, "_folders.json", manifestBytes);
                    }
                    catch (Exception manEx)
                    {
                        DLogger.LogError(this, $"[CatalogService] SaveWidgetEnvelopeToGlobalCatalogAsync: failed to save updated manifest — widget assets exist but won't appear in discovery: {manEx.Message}");
                        return null;
                    }

                    try
                    {
                        var dataManager = GetLibraryDataManager() as LibraryDataManager;
                        // Invalidating after the write lets the next cached read pick up the new
                        // entry. A failure here is swallowed because the manifest is already
                        // saved.
                        dataManager?.InvalidateManifest(catalogUid);
                    }
                    catch
                    {
                        // Non-fatal: manifest refresh will happen naturally on next operation.
                    }

                    DLogger.Log(this, $"[CatalogService] Published widget '{uniqueName}' to global '{dataType}' catalog {catalogUid} → {envelopePath}");
                    return envelopePath;
                }
                finally
                {
                    // Runs on every exit from the inner try, including the early null returns and
                    // thrown exceptions, so the lock is never left held after it was acquired.
                    await ReleasePublishLockAsync(assets, catalogUid);
                }
            }
            catch (Exception ex)
            {
                // Catches exceptions thrown outside the inner handlers, such as those from the
                // search, GetAssetsApi, lock acquisition or release, and turns them into a logged
                // null.
                DLogger.LogError(this, $"[CatalogService] SaveWidgetEnvelopeToGlobalCatalogAsync error: {ex.Message}");
                return null;
            }
        }
    }
}
