/*
 * Three storage helpers for the catalog service. The first removes matching entries from a
 * catalog's `_folders.json` manifest, saves it and then asks the library manager to invalidate its
 * cached copy; every problem is only logged. The second reads `_templates.json` and returns an
 * empty index when the file is absent. The third writes a deck definition as compact JSON and
 * skips the upload when the bytes equal the last successful upload for the same project and path.
 * That comparison uses the `_deckDefLastUploadedBytes` cache, keyed per project and path.
 */
using System.Diagnostics.CodeAnalysis;
using lanrovel.client.CatalogsMgr;
using lanrovel.shared.CatalogsMgr;
using lanrovel.shared.CatalogsMgr.Models;
using lanrovel.shared.ClientServer.Common;
using DORROVAN.Shared;
using DORROVAN.Shared.Logging;
using System.Collections.Concurrent;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Tasks;

namespace DORROVAN.Shared.Data;

public partial class CatalogService
{
    /// <summary>
    /// Every failure path logs and returns, so no exception leaves this method and the caller
    /// cannot tell whether the entry was removed.
    /// </summary>
    private async System.Threading.Tasks.Task RemoveAppDataManifestEntryAsync(
        string assetPath,
        lanrovel.client.CatalogsMgr.IAssetsApi? assetsApi,
        string appDataCatalogUid)
    {
        try
        {
            if (assetsApi == null)
            {
                DLogger.LogWarning(this, "[CatalogService] RemoveAppDataManifestEntryAsync: assets API not available — manifest entry will linger");
                return;
            }
            // Stays null when `_folders.json` has no asset info or comes back empty, and the null
            // check below then ends the method without writing anything.
            LibraryFolderManifest? manifest = null;
            try
            {
                var info = await assetsApi.GetLatestAssetInfo(appDataCatalogUid, "_folders.json").ConfigureAwait(false);
                if (info != null)
                {
                    var bytes = await assetsApi.GetAsBytesAsync(appDataCatalogUid, info).ConfigureAwait(false);
                    if (bytes != null && bytes.Length > 0)
                        manifest = Newtonsoft.Json.JsonConvert.DeserializeObject<LibraryFolderManifest>(
                            System.Text.Encoding.UTF8.GetString(bytes));
                }
            }
            catch (Exception loadEx)
            {
                DLogger.LogWarning(this, $"[CatalogService] RemoveAppDataManifestEntryAsync: failed to load manifest (entry will linger): {loadEx.Message}");
                return;
            }

            if (manifest?.folderAssets == null) return;

            // Ordinal case-insensitive match, so "Decks/A.json" and "decks/a.json" both count;
            // removing nothing skips the save.
            var removed = manifest.folderAssets.RemoveAll(fa =>
                string.Equals(fa.assetPath, assetPath, StringComparison.OrdinalIgnoreCase));
            if (removed == 0) return;

            manifest.modifiedAt = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss.ffffffZ");
            var updated = System.Text.Encoding.UTF8.GetBytes(
                Newtonsoft.Json.JsonConvert.SerializeObject(manifest, Newtonsoft.Json.Formatting.Indented));

            try { await assetsApi.SaveBinaryAssetAsync(appDataCatalogUid, "_folders.json", updated); }
            catch (Exception saveEx)
            {
                DLogger.LogWarning(this, $"[CatalogService] RemoveAppDataManifestEntryAsync: failed to save updated manifest: {saveEx.Message}");
                return;
            }

            // Runs only after the save succeeded; an exception here is ignored, as is a manager
            // that is not a `LibraryDataManager`.
            try { (GetLibraryDataManager() as LibraryDataManager)?.InvalidateManifest(appDataCatalogUid); }
            catch { }

            DLogger.Log(this, $"[CatalogService] RemoveAppDataManifestEntryAsync: stripped {removed} entry for '{assetPath}' from {appDataCatalogUid}");
        }
        catch (Exception ex)
        {
            DLogger.LogError(this, $"[CatalogService] RemoveAppDataManifestEntryAsync error: {ex.Message}");
        }
    }

    /// <summary>
    /// Loads the <c>_templates.json</c> dev Zone index from the catalog <paramref name="uid"/>.
    /// Returns a new empty index when the file is missing.
    /// Uses <see cref="IAssetsApi.GetLatestAssetInfo"/> to resolve the current <see cref="AssetInfo"/>, then
    /// <see cref="IAssetsApi.GetAsBytesAsync"/> to read its contents.
    /// </summary>
    private static async Task<TemplatesIndex> LoadTemplatesIndexAsync(IAssetsApi assets, string uid)
    {
        try
        {
            var info = await assets.GetLatestAssetInfo(uid, ComponentTemplatesIndexPath).ConfigureAwait(false);
            // No asset info means no index has been written yet.
            if (info == null)
                return new TemplatesIndex();

            var payload = await assets.GetAsBytesAsync(uid, info).ConfigureAwait(false);
            // A file that exists but is empty throws instead of giving an empty index; only
            // `FileNotFoundException` and `ApiException` 404 below map to an empty index, and any
            // other exception reaches the caller.
            if (payload == null || payload.Length == 0)
                throw new InvalidOperationException("_templates.json exists but came back empty.");

            return JsonSerializer.Deserialize<TemplatesIndex>(payload, s_templatesIndexJson) ??
                throw new InvalidOperationException("_templates.json is null.");
        }
        catch (FileNotFoundException)
        {
            return new TemplatesIndex();
        }
        catch (lanrovel.shared.ClientServer.Common.ApiException ex) when (ex.ErrorCode == 404)
        {
            return new TemplatesIndex();
        }
    }

    /// <summary>
    /// Persist a <see cref="DeckDefinition"/> directly to
    /// <paramref name="storagePath"/> in the supplied game project via
    /// <see cref="ILibraryDataManager.AutoSaveBytesAsync"/>.
    /// </summary>
    /// <remarks>
    /// Skips the upload entirely when the serialised bytes match the last
    /// successful save for the same <c>(projectUid, storagePath)</c> tuple.
    /// </remarks>
    async System.Threading.Tasks.Task<(bool Success, bool Changed)> SaveDeckDefinitionAtPathAsync(
        string projectUid,
        string storagePath,
        DORROVAN.Shared.Models.DeckDefinition deckDef)
    {
        try
        {
            var json = Newtonsoft.Json.JsonConvert.SerializeObject(deckDef, Newtonsoft.Json.Formatting.None);
            var bytes = System.Text.Encoding.UTF8.GetBytes(json);

            // For project "p1" and path "decks/a.json" the key is "p1|decks/a.json".
            var sig = $"{projectUid}|{storagePath}";
            // Byte-for-byte comparison with the last successful upload for this key.
            if (_deckDefLastUploadedBytes.TryGetValue(sig, out var prevBytes)
                && bytes.AsSpan().SequenceEqual(prevBytes))
            {
                DLogger.Log(this, $"[CatalogService] DeckDefinition unchanged since last upload — skipping save: {storagePath}");
                // Unchanged counts as a successful (no-op) save so callers do not force a re-upload.
                return (true, false);
            }

            var libMgr = GetLibraryDataManager();
            // Without a library manager nothing is uploaded, the result is (false, false) and the
            // cache is left unchanged.
            if (libMgr == null)
                return (false, false);

            var saved = await libMgr.AutoSaveBytesAsync(
                projectUid, "gameproject", storagePath, bytes);

            if (saved)
            {
                // The cache is updated only on success, so after a failed save the next call
                // uploads again.
                _deckDefLastUploadedBytes[sig] = bytes;
                DLogger.Log(this, $"[CatalogService] DeckDefinition saved: {storagePath}");
            }

            // A real upload always reports Changed equal to Success.
            return (saved, saved);
        }
        catch (Exception ex)
        {
            // Serialization and upload exceptions both end up here as (false, false).
            DLogger.LogError(this, $"[CatalogService] SaveDeckDefinitionAsync error for {storagePath}: {ex.Message}");
            return (false, false);
        }
    }

}
