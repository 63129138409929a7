using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using DORROVAN.Shared;
using DORROVAN.Shared.Logging;
using DORROVAN.Shared.Services;
using lanrovel.client.CatalogsMgr;
using lanrovel.shared.CatalogsMgr.Models;
using Newtonsoft.Json;

namespace DORROVAN.Shared.Data
{
    /// <summary>
    /// CatalogService — central client-side service for catalog and asset operations.
    /// Part: Widget — promote-to-global, envelope thumbnails, widget envelope delete and the AppData publish lock.
    /// </summary>
    public partial class CatalogService : IDiagnosticProvider
    {
        /// <summary>
        /// Promote a project-scoped widget envelope to the global
        /// "systemwidgets" catalog so all users can apply it.
        ///
        /// Loads the source widget definition (via GetWidgetDefinitionInternalAsync)
        /// plus a thumbnail if one is found, then calls
        /// SaveWidgetEnvelopeToGlobalCatalogAsync. If `deleteSource = true` is passed, the source is also deleted after the
        /// successful global save (move semantics); default false so the
        /// project keeps its working copy.
        ///
        /// `dataType` follows the same convention as
        /// SaveWidgetEnvelopeToGlobalCatalogAsync.
        ///
        /// Returns the new envelope path inside the global catalog on success, or
        /// null on any failure (source unreadable / save refused).
        /// </summary>
        /// <param name="sourceCatalogUid">UID of the project (or other scoped) catalog that owns the source envelope.</param>
        /// <param name="sourceEnvelopePath">Asset path of the source widget envelope inside sourceCatalogUid.</param>
        /// <param name="dataType">Currently-resolved UI Editor widget dataType (REQUIRED, no default).</param>
        /// <param name="deleteSource">When true, delete the source envelope after a successful global save (move semantics). Default false.</param>
        /// <param name="overrideName">Optional name override; falls back to the source's WidgetName when null/empty.</param>
        public async Task<string?> PromoteWidgetToGlobalAsync(
            string sourceCatalogUid,
            string sourceEnvelopePath,
            string dataType,
            bool deleteSource = false,
            string? overrideName = null)
        {
            // 1) Load the source widget definition + thumbnail.
            var (definition, definitionThumbnailPath) = await GetWidgetDefinitionInternalAsync(sourceCatalogUid, sourceEnvelopePath);
            // A null definition is the only failure that stops the promote before the save; a
            // missing thumbnail never does.
            if (definition == null)
            {
                DLogger.LogError(this,
                    $"[CatalogService] PromoteWidgetToGlobalAsync: failed to load source widget {sourceEnvelopePath}");
                return null;
            }

            // Thumbnail: prefer the path returned with the definition; otherwise
            // fall back to the thumbnail candidates derived from the envelopeId.
            byte[]? thumbnailPng = null;
            try
            {
                // Only one thumbnail source is tried: the path returned with the definition when
                // present, else the candidate list, so a bad definition path does not fall back to
                // the candidates.
                if (!string.IsNullOrEmpty(definitionThumbnailPath))
                {
                    var ldmC = GetLibraryDataManager();
                    if (ldmC != null)
                    {
                        thumbnailPng = await ldmC.RequestBytesAndWaitAsync(
                            sourceCatalogUid, definitionThumbnailPath, RequestPriority.Medium);
                    }
                }
                else
                {
                var envelopeId = EnvelopePaths.ExtractEnvelopeId(sourceEnvelopePath);
                var ldm = GetLibraryDataManager();
                if (!string.IsNullOrEmpty(envelopeId) && ldm != null)
                {
                    // Candidates are tried in order and the first non-empty result wins; if none
                    // return bytes, thumbnailPng stays null or empty and the widget is promoted
                    // without a preview.
                    foreach (var thumbCandidate in EnvelopePaths.ComposeThumbnailPathCandidates(envelopeId))
                    {
                        thumbnailPng = await ldm.RequestBytesAndWaitAsync(
                            sourceCatalogUid, thumbCandidate, RequestPriority.Medium);
                        if (thumbnailPng != null && thumbnailPng.Length > 0) break;
                    }
                }
                }
            }
            catch (Exception thumbEx)
            {
                // Non-fatal: promote without thumbnail.
                DLogger.LogWarning(this,
                    $"[CatalogService] PromoteWidgetToGlobalAsync: could not load source thumbnail (promoting without): {thumbEx.Message}");
            }

            // 2) Resolve final name (caller-override wins, else source's WidgetName).
            var finalName = string.IsNullOrWhiteSpace(overrideName) ? definition.WidgetName : overrideName!;

            // 3) Save into the global catalog.
            var newPath = await SaveWidgetEnvelopeToGlobalCatalogAsync(
                dataType, finalName, definition, thumbnailPng);

            // An empty or null path means the global save refused, so the source is left untouched
            // even when deleteSource is true.
            if (string.IsNullOrEmpty(newPath))
            {
                return null;
            }

            // 4) Optional move semantics: delete the source envelope.
            if (deleteSource)
            {
                // The source delete only runs after the global copy exists, so a failure here
                // leaves two copies rather than none.
                var srcDeleted = await DeleteWidgetEnvelopeAsync(sourceCatalogUid, sourceEnvelopePath);
                if (!srcDeleted)
                {
                    // Non-fatal: the global copy is in place; the user keeps both copies
                    // (better than leaving them with no widget at all).
                    DLogger.LogWarning(this,
                        $"[CatalogService] PromoteWidgetToGlobalAsync: global save OK but project copy delete failed for {sourceEnvelopePath}");
                }
            }

            // The global path is returned even when the source delete failed; callers cannot tell
            // from the result whether the move fully completed.
            return newPath;
        }

        /// <summary>
        /// Save (or overwrite) a thumbnail for an EXISTING widget envelope, and
        /// best-effort record it as a thumbnail asset entry in the envelope JSON.
        /// The thumbnail path is derived from the PNG bytes, so re-rendering a
        /// changed widget yields a NEW path.
        /// </summary>
        public async Task<bool> SaveEnvelopeThumbnailAsync(string catalogUid, string envelopePath, byte[] pngBytes)
        {
            // Empty bytes are rejected because the thumbnail path is derived from the bytes, and a
            // zero-length preview would still get its own path.
            if (string.IsNullOrEmpty(catalogUid) || string.IsNullOrEmpty(envelopePath) || pngBytes == null || pngBytes.Length == 0)
                return false;

            var ldm = GetLibraryDataManager();
            if (ldm == null)
            {
                DLogger.LogWarning(this, "[CatalogService] SaveEnvelopeThumbnailAsync: LDM not available");
                return false;
            }

            var envelopeId = EnvelopePaths.ExtractEnvelopeId(envelopePath);
            if (string.IsNullOrEmpty(envelopeId))
            {
                DLogger.LogWarning(this, $"[CatalogService] SaveEnvelopeThumbnailAsync: could not extract envelopeId from {envelopePath}");
                return false;
            }

            // Content-addressed thumbnail path: derived from the PNG bytes so a
            // re-render of a changed widget yields a NEW path, while identical
            // bytes map to the same path → idempotent saves.
            var thumbnailPath = EnvelopePaths.ComposeThumbnailPath(envelopeId, pngBytes);
            // The extension comes from the composed path, not from the bytes, so the content type
            // recorded in the envelope matches whatever extension ComposeThumbnailPath chose.
            var thumbExt = Path.GetExtension(thumbnailPath);
            var thumbContentType = EnvelopeUtility.ComputeContentTypeFromExt(thumbExt);

            // Catalogs with no type in their headers are treated as "gameproject", which decides
            // where AutoSaveBytesAsync writes.
            var catalogTypeHint = ldm.TryGetCatalogTypeFromHeaders(catalogUid) ?? "gameproject";
            var savedThumb = await ldm.AutoSaveBytesAsync(catalogUid, catalogTypeHint, thumbnailPath, pngBytes);
            // Only the image write decides the result; everything after it is best-effort.
            if (!savedThumb)
            {
                DLogger.LogError(this, $"[CatalogService] SaveEnvelopeThumbnailAsync: failed to save thumbnail to {thumbnailPath}");
                return false;
            }

            // Best-effort: record the thumbnail asset entry + save updated envelope JSON.
            // If this fails, we still succeeded on the thumbnail write.
            try
            {
                // The envelope is read back after the image write, so a failed envelope update
                // still leaves the new image on disk without an asset entry pointing to it.
                var envRes = await RequestEnvelopeAsync(catalogUid, envelopePath, RequestPriority.Medium);
                if (!envRes.IsSuccess || envRes.Value == null)
                {
                    DLogger.LogWarning(this, $"[CatalogService] SaveEnvelopeThumbnailAsync: could not load envelope {envelopePath}");
                    // The image was already written, so a missing envelope still counts as
                    // success.
                    return true; // thumbnail saved, which is the primary effect
                }
                // Record the generated thumbnail as an asset entry (the file is already
                // saved at thumbnailPath above).
                var env = envRes.Value;
                EnvelopeUtility.EnsureAsset(env, EnvelopeRole.Thumbnail, thumbContentType, thumbExt, pngBytes.LongLength, thumbnailPath);
                var json = EnvelopeUtility.Serialize(env, pretty: true);
                var bytes = Encoding.UTF8.GetBytes(json);
                // The result of this save is not checked, so a refused envelope write still
                // reports success to the caller.
                await ldm.AutoSaveBytesAsync(catalogUid, catalogTypeHint, envelopePath, bytes);
            }
            catch (Exception envEx)
            {
                DLogger.LogWarning(this, $"[CatalogService] SaveEnvelopeThumbnailAsync: failed to update envelope: {envEx.Message}");
            }

            DLogger.Log(this, $"[CatalogService] Saved thumbnail for envelope {envelopePath} ({pngBytes.Length} bytes)");
            return true;
        }

        /// <summary>
        /// Delete a widget envelope AND its companion .def file. For AppData catalogs
        /// the thumbnail candidates and the manifest index entry are removed too
        /// (best-effort).
        /// </summary>
        public async Task<bool> DeleteWidgetEnvelopeAsync(string catalogUid, string widgetEnvelopePath)
        {
            if (string.IsNullOrEmpty(catalogUid) || string.IsNullOrEmpty(widgetEnvelopePath))
                return false;

            try
            {
                var ldm = GetLibraryDataManager();
                if (ldm == null)
                {
                    DLogger.LogError(this, "[CatalogService] DeleteWidgetEnvelopeAsync: LibraryDataManager not available");
                    return false;
                }

                // Compute companion definition path BEFORE deleting envelope.
                string? definitionPath = null;
                try
                {
                    var envelopeId = EnvelopePaths.ExtractEnvelopeId(widgetEnvelopePath);
                    if (!string.IsNullOrEmpty(envelopeId))
                    {
                        definitionPath = EnvelopePaths.ComposeWidgetDefinitionPath(envelopeId);
                    }
                }
                catch { /* swallow — envelopeId extraction failed; envelope delete still attempts */ }

                // The catalog type picks the delete route: "appdata" goes through the catalog API
                // under grant and lock, anything else through the data manager.
                var catalogTypeHint = ldm.TryGetCatalogTypeFromHeaders(catalogUid) ?? "gameproject";

                // AppData ("systemwidgets") is deleted through the AppData catalog API,
                // under the publish grant and the publish lock.
                if (string.Equals(catalogTypeHint, "appdata", StringComparison.OrdinalIgnoreCase))
                {
                    var appApi2 = GetCatalogApi<lanrovel.shared.CatalogsMgr.Models.AppData>("appdata");
                    if (appApi2 == null)
                    {
                        DLogger.LogError(this, "[CatalogService] DeleteWidgetEnvelopeAsync: AppData catalog API not available");
                        return false;
                    }
                    var appAssets = appApi2.GetAssetsApi();
                    // The grant is taken before the lock, so a caller without publish rights fails
                    // without ever writing a lock claim.
                    try { await appApi2.AcquireWidgetPublishGrant(catalogUid); }
                    catch (Exception grantEx)
                    {
                        DLogger.LogError(this, $"[CatalogService] DeleteWidgetEnvelopeAsync: could not acquire publish grant: {grantEx.Message}");
                        return false;
                    }
                    // Same claim as publish — serialize against concurrent publishers; soft-fail when contended.
                    if (!await TryAcquirePublishLockAsync(appAssets, catalogUid))
                    {
                        DLogger.LogWarning(this, "[CatalogService] DeleteWidgetEnvelopeAsync: another publisher is updating the system catalog — try again shortly");
                        return false;
                    }
                    try
                    {
                        // Cached manifests are dropped before deleting so later reads do not still
                        // list the removed widget.
                        if (ldm is LibraryDataManager cacheClearerX)
                        {
                            cacheClearerX.InvalidateManifest(catalogUid);
                            await cacheClearerX.InvalidateAssetManifestCache(catalogUid);
                        }
                        // Unlike the companion files, a failure deleting the envelope itself is
                        // not caught here; it escapes to the outer catch and returns false, with
                        // the finally still releasing the lock.
                        await appAssets.DeleteAssetAsync(catalogUid, widgetEnvelopePath);
                        if (!string.IsNullOrEmpty(definitionPath))
                        {
                            try { await appAssets.DeleteAssetAsync(catalogUid, definitionPath); }
                            catch (Exception defEx) { DLogger.LogWarning(this, $"[CatalogService] DeleteWidgetEnvelopeAsync: failed to delete companion definition (harmless): {defEx.Message}"); }
                        }
                        // Remove the thumbnail candidates too.
                        var envelopeIdForT = EnvelopePaths.ExtractEnvelopeId(widgetEnvelopePath);
                        // Every candidate path is tried because the stored thumbnail name is not
                        // known here; missing candidates only produce warnings.
                        foreach (var thumbCandidate in EnvelopePaths.ComposeThumbnailPathCandidates(envelopeIdForT))
                        {
                            try { await appAssets.DeleteAssetAsync(catalogUid, thumbCandidate); }
                            catch (Exception thumbEx) { DLogger.LogWarning(this, $"[CatalogService] DeleteWidgetEnvelopeAsync: failed to delete thumbnail {thumbCandidate} (harmless): {thumbEx.Message}"); }
                        }
                        // Remove the widget's entry from the asset manifest index.
                        await RemoveAppDataManifestEntryViaApiAsync(appAssets, catalogUid, widgetEnvelopePath);
                    }
                    finally { await ReleasePublishLockAsync(appAssets, catalogUid); }
                    DLogger.Log(this, $"[CatalogService] DeleteWidgetEnvelopeAsync: deleted system widget {widgetEnvelopePath}");
                    return true;
                }

                // Outside AppData there is no lock and no manifest cleanup, and the thumbnail
                // candidates are not deleted.
                var envDeleted = await ldm.DeleteAssetAsync(catalogUid, catalogTypeHint, widgetEnvelopePath);
                if (!envDeleted)
                {
                    DLogger.LogError(this, $"[CatalogService] DeleteWidgetEnvelopeAsync: failed to delete envelope: {widgetEnvelopePath}");
                    return false;
                }

                if (!string.IsNullOrEmpty(definitionPath))
                {
                    try
                    {
                        await ldm.DeleteAssetAsync(catalogUid, catalogTypeHint, definitionPath);
                    }
                    catch (Exception defEx)
                    {
                        // Definition file orphan is harmless — log and continue.
                        DLogger.LogWarning(this, $"[CatalogService] DeleteWidgetEnvelopeAsync: failed to delete companion definition (envelope already gone, harmless): {defEx.Message}");
                    }
                }

                DLogger.Log(this, $"[CatalogService] DeleteWidgetEnvelopeAsync: deleted {widgetEnvelopePath} (type={catalogTypeHint})");
                return true;
            }
            catch (Exception ex)
            {
                DLogger.LogError(this, $"[CatalogService] DeleteWidgetEnvelopeAsync error: {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// Remove one widget envelope path from the AppData asset manifest index
        /// (_assetlib/assets/manifest/all.json) via the API. Manifest shape:
        /// { "files":[ { "uid":..., "relPath":..., "storagePath":... } ] }.
        /// Best-effort — an orphaned index entry is harmless.
        /// CALLER MUST HOLD the publish lock (read-modify-write race otherwise).
        /// </summary>
        private async Task RemoveAppDataManifestEntryViaApiAsync(
            lanrovel.client.CatalogsMgr.IAssetsApi assetsApi, string appDataCatalogUid, string assetPath)
        {
            // One shared index file for the whole AppData catalog; concurrent rewrites would lose
            // entries, hence the lock requirement.
            const string manifestPath = "_assetlib/assets/manifest/all.json";
            try
            {
                var manifestInfo = await assetsApi.GetLatestAssetInfo(appDataCatalogUid, manifestPath).ConfigureAwait(false);
                if (manifestInfo == null) return; // no index → nothing to remove
                var bytes = await assetsApi.GetAsBytesAsync(appDataCatalogUid, manifestInfo).ConfigureAwait(false);
                if (bytes == null || bytes.Length == 0) return;
                var json = Encoding.UTF8.GetString(bytes);
                var root = Newtonsoft.Json.Linq.JObject.Parse(json);
                var files = root["files"] as Newtonsoft.Json.Linq.JArray;
                if (files == null || files.Count == 0) return;
                var before = files.Count;
                // Walking backwards keeps indices valid while removing, and removes every matching
                // entry, not just the first.
                for (int i = files.Count - 1; i >= 0; i--)
                {
                    var f = files[i] as Newtonsoft.Json.Linq.JObject;
                    if (f == null) continue;
                    // A match on either relPath or storagePath removes the entry, since either may
                    // hold the envelope path.
                    var relPath = f.Value<string>("relPath") ?? string.Empty;
                    var storagePath = f.Value<string>("storagePath") ?? string.Empty;
                    if (relPath == assetPath || storagePath == assetPath)
                        files.RemoveAt(i);
                }
                // An unchanged count skips the write, so deleting a widget that was never indexed
                // costs no save.
                if (files.Count == before) return; // not in index (harmless either way)
                // Preserve original manifest header fields.
                await assetsApi.SaveBinaryAssetAsync(appDataCatalogUid, manifestPath,
                    Encoding.UTF8.GetBytes(root.ToString(Newtonsoft.Json.Formatting.None))).ConfigureAwait(false);
                DLogger.Log(this, $"[CatalogService] Removed {assetPath} from app-data asset manifest index");
            }
            catch (Exception ex)
            {
                DLogger.LogWarning(this, $"[CatalogService] RemoveAppDataManifestEntryViaApiAsync failed (harmless — index self-heals): {ex.Message}");
            }
        }

        /// <summary>Fresh (non-cached) read of the publish lock in the given catalog.
        /// Null = never written / unreadable.</summary>
        private async Task<PublishLockRecord?> ReadPublishLockFreshAsync(
            lanrovel.client.CatalogsMgr.IAssetsApi assetsApi, string catalogUid)
        {
            try
            {
                // Only the concrete LibraryDataManager exposes the cache invalidation; with any
                // other implementation the read may be served from cache.
                var ldm = GetLibraryDataManager() as LibraryDataManager;
                if (ldm != null)
                {
                    // Lock freshness needs server truth: drop the cached manifests
                    // and the cached lock entry before reading.
                    ldm.InvalidateManifest(catalogUid);
                    await ldm.InvalidateAssetManifestCache(catalogUid);
                    // Failures here are ignored; the read below still goes through the assets API.
                    try { ldm.InvalidateCacheByPath(PublishLockAssetPath, false); } catch { }
                }
                var info = await assetsApi.GetLatestAssetInfo(catalogUid, PublishLockAssetPath).ConfigureAwait(false);
                if (info == null) return null;
                var bytes = await assetsApi.GetAsBytesAsync(catalogUid, info).ConfigureAwait(false);
                if (bytes == null || bytes.Length == 0) return null;
                // A corrupt lock file deserializes to null or throws into the catch, and both read
                // as "no lock", which lets the caller claim.
                return Newtonsoft.Json.JsonConvert.DeserializeObject<PublishLockRecord>(System.Text.Encoding.UTF8.GetString(bytes));
            }
            catch { return null; }
        }

        /// <summary>
        /// Claim the publish window for an AppData catalog. Read →
        /// fresh lock held by another holder ⇒ false;
        /// → otherwise write our claim and re-read:
        /// token won ⇒ true; else ⇒ false.
        /// </summary>
        internal async Task<bool> TryAcquirePublishLockAsync(
            lanrovel.client.CatalogsMgr.IAssetsApi assetsApi, string catalogUid)
        {
            // All anonymous users share the holder "anon", so they do not block each other through
            // the holder check; only the token re-read separates them.
            var myHolder = GetCurrentUserId() ?? "anon";
            // A fresh token per attempt lets the re-read tell this claim apart from one written by
            // the same user in another session.
            var myToken = Guid.NewGuid().ToString("N");
            var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();

            var existing = await ReadPublishLockFreshAsync(assetsApi, catalogUid);
            if (existing != null && !string.IsNullOrEmpty(existing.holderUid))
            {
                // Another publisher holds a fresh lock ⇒ fail-fast false so the caller
                // can show the contended-publish message. Locks older than 300 s are stale.
                if (existing.holderUid != myHolder && (now - existing.ts) < 300)
                {
                    return false;
                }
            }

            // Claim: overwrite whatever claim we saw with our own holder + token + ts.
            var claim = new PublishLockRecord { holderUid = myHolder, token = myToken, ts = now };
            try
            {
                await assetsApi.SaveBinaryAssetAsync(catalogUid, PublishLockAssetPath,
                    Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(claim)));
            }
            catch (Exception ex)
            {
                DLogger.LogWarning(this, $"[CatalogService] TryAcquirePublishLock: write failed: {ex.Message}");
                return false;
            }

            // Re-read to confirm our token won the claim.
            var confirmed = await ReadPublishLockFreshAsync(assetsApi, catalogUid);
            var won = confirmed != null && confirmed.token == myToken;
            if (!won)
            {
                DLogger.Log(this, $"[CatalogService] Publish lock contended for {catalogUid} — another publisher won the claim");
            }
            else
            {
                // The token is remembered only on a win, so release never clears a lock this
                // instance did not win.
                _publishLockTokens[catalogUid] = myToken;
            }
            return won;
        }

        /// <summary>
        /// Release the publish lock — overwrite with the FREE record only if it
        /// still holds OUR token (a mismatch means it was already overwritten;
        /// clobbering a live holder is the very hazard the lock exists to prevent).
        /// Fail-open: an unreleased lock goes stale after the TTL.
        /// </summary>
        internal async Task ReleasePublishLockAsync(
            lanrovel.client.CatalogsMgr.IAssetsApi assetsApi, string catalogUid)
        {
            try
            {
                // No stored token means this instance never won the lock here, so there is nothing
                // to release.
                if (!_publishLockTokens.TryRemove(catalogUid, out var mine)) return;

                // Only clear the lock while it still holds our token.
                var current = await ReadPublishLockFreshAsync(assetsApi, catalogUid);
                // A mismatched token means another publisher took over, e.g. after this lock went
                // stale, and must not be cleared.
                if (current == null || current.token != mine) return;

                // An empty holder and ts 0 make the next acquire skip the contention check
                // entirely.
                var free = new PublishLockRecord { holderUid = string.Empty, token = string.Empty, ts = 0 };
                await assetsApi.SaveBinaryAssetAsync(catalogUid, PublishLockAssetPath,
                    Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(free)));
            }
            catch (Exception ex)
            {
                // A lock left behind blocks other users until it is 300 seconds old.
                DLogger.LogWarning(this, $"[CatalogService] ReleasePublishLock: clear failed (will go stale): {ex.Message}");
            }
        }
    }
}
