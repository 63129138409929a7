using lanrovel.shared;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using DORROVAN.Shared.Logging;
using DORROVAN.Shared.Services;
using lanrovel.shared.CatalogsMgr.Models;
using static DORROVAN.Shared.Data.EnvelopeUtility;


namespace DORROVAN.Shared.Data
{
    public partial class CatalogService : IDiagnosticProvider
    {
        // ---------- CATALOG-DISPLAY-NAME-RESOLVE ----------
        // Resolve user-facing display names for bare asset ids that the server couldn't
        // denormalize: for any id whose envelope file exists in the loaded catalog's asset
        // manifest, REQUEST-then-awaits that envelope (like every other catalog-data consumer)
        // and reads its `name` field. Ids already carrying a catalog-uid prefix or absent
        // from the asset manifest are skipped. Never faults — unresolvable ids are simply
        // absent from the returned map.
        public async Task<Dictionary<string, string>> ResolveAssetDisplayNamesAsync(
            string catalogUid,
            IEnumerable<string> assetIds)
        {
            var result = new Dictionary<string, string>();
            // Null or empty input yields an empty map rather than an exception, so callers can
            // always merge the result.
            if (string.IsNullOrEmpty(catalogUid) || assetIds == null) return result;

            try
            {
                var ldm = m_DataManager;
                if (ldm == null) return result;
                var manifest = await ldm.GetAssetsManifestAsync(catalogUid, "gameproject");
                if (manifest?.OwnAssets == null) return result;

                foreach (var id in assetIds)
                {
                    // Duplicate ids in the input are requested once; the first resolved name wins
                    // because later repeats are skipped.
                    if (string.IsNullOrEmpty(id) || result.ContainsKey(id)) continue;

                    // Only bare local ids that actually have an envelope file (symbols and
                    // images in this catalog); imports are served by the source catalog.
                    // The id is looked up as given, so "cat/envelopes/a.symbol.file", which
                    // carries a catalog-uid prefix, matches no manifest path and is skipped.
                    if (!EnvelopePaths.IsEnvelopeFile(id, EnvelopeType.Symbol,
                            EnvelopeType.Image)) continue;
                    // Matching against the manifest is case-insensitive, while the result map
                    // keeps the caller's original id as the key.
                    if (manifest.OwnAssets.Find(a =>
                            string.Equals(a.AssetPath, id,
                                StringComparison.OrdinalIgnoreCase)) == null) continue;

                    // Same request-then-await as every other envelope consumer.
                    var envelopeResult = await RequestEnvelopeAsync(catalogUid, id);
                    // A failed or empty envelope leaves the id out of the map instead of adding a
                    // placeholder name.
                    if (!envelopeResult.IsSuccess || envelopeResult.Value == null) continue;
                    var name = envelopeResult.Value.name;
                    if (!string.IsNullOrEmpty(name))
                        result[id] = name;
                }
            }
            catch (Exception ex)
            {
                // Any fault, including one partway through the loop, is logged and the names
                // resolved so far are still returned.
                DLogger.LogWarning(this, $"[CatalogSystem] ResolveAssetDisplayNamesAsync error: {ex.Message}");
            }

            return result;
        }
        // Callback-based envelope request — resolves via the caller's callback instead of
        // a blocking wait.
        public (bool requestSucceeded, long fileSize) RequestEnvelope(
            string requestId,
            string catalogUid,
            string envelopePath,
            System.Action<string, EnvelopeUtility.GenericEnvelope, bool, string> callback,
            RequestPriority priority = RequestPriority.Medium)
        {
            try
            {
                if (string.IsNullOrEmpty(catalogUid) || string.IsNullOrEmpty(envelopePath))
                {
                    DLogger.LogError(this, $"[CatalogSystem] RequestEnvelope failed: missing catalogUid or envelopePath");
                    // Every failure path invokes the callback as well as returning false, so a
                    // caller waiting only on the callback still completes.
                    callback?.Invoke(requestId, null, false, "Missing catalogUid or envelopePath");
                    return (false, 0);
                }

                var ldm = GetLibraryDataManager();
                if (ldm == null)
                {
                    DLogger.LogError(this, $"[CatalogSystem] RequestEnvelope failed: LibraryDataManager not available");
                    callback?.Invoke(requestId, null, false, "LibraryDataManager not available");
                    return (false, 0);
                }

                // The tuple returned here only reports whether the request was queued; the
                // envelope itself arrives later through the callback.
                var result = ldm.RequestBytes(requestId, catalogUid, envelopePath, (rid, catUid, path, bytes, success, error) =>
                {
                    if (!success || bytes == null || bytes.Length == 0)
                    {
                        // The caller's requestId is passed back rather than the rid from the data
                        // manager, so callers correlate on their own id.
                        callback?.Invoke(requestId, null, false, error ?? "Failed to load envelope");
                        return;
                    }

                    var envelope = Deserialize(bytes);
                    if (envelope == null)
                    {
                        callback?.Invoke(requestId, null, false, "Failed to parse envelope JSON");
                        return;
                    }

                    callback?.Invoke(requestId, envelope, true, null);
                }, priority); // Pass priority through to LibraryDataManager
                // The data manager's (delivered, handle) is passed straight through; it is
                // (false, 0) on every early-failure path.
                return (result.delivered, result.handle);
            }
            catch (Exception ex)
            {
                DLogger.LogError(this, $"[CatalogSystem] RequestEnvelope exception: {ex.Message}");
                // If the exception is raised after the callback has already run, the callback is
                // invoked a second time with a failure.
                callback?.Invoke(requestId, null, false, $"Exception: {ex.Message}");
                return (false, 0);
            }
        }

        // ---------- CATALOG-IMPORT-RESOLVE-SERVER-ASSET ----------
        private async Task<byte[]> ResolveServerAssetBytesAsync(string serverAssetId)
        {
            if (string.IsNullOrEmpty(serverAssetId))
                return null;

            var ldm = GetLibraryDataManager();
            if (ldm == null)
                return null;

            // Parse local asset ids: "images/..." or "symbols/..."
            if (serverAssetId.StartsWith("images/") || serverAssetId.StartsWith("symbols/"))
            {
                // Bare "images/" and "symbols/" ids belong to the user's images collection, so
                // that collection's uid is resolved first.
                var userImagesCatalog = await GetUserImagesCollectionIdAsync().ConfigureAwait(false);
                if (string.IsNullOrEmpty(userImagesCatalog))
                {
                    DLogger.LogError(this, $"[CatalogService] Could not resolve User Images collection for '{serverAssetId}'");
                    return null;
                }
                // The prefix checks are case-sensitive; "Images/x" falls through to the
                // "catalogUid/path" branch and "Images" is taken as the catalog uid.
                return await ldm.RequestBytesAndWaitAsync(
                    userImagesCatalog, serverAssetId).ConfigureAwait(false);
            }

            // Already prefixed: "catalogUid/path"
            var slashIndex = serverAssetId.IndexOf('/');
            // An id without a slash can be neither a local path nor a prefixed path, so it
            // resolves to null.
            if (slashIndex < 0) return null;
            var catalogUid = serverAssetId.Substring(0, slashIndex);
            var relativePath = serverAssetId.Substring(slashIndex + 1);
            return await ldm.RequestBytesAndWaitAsync(catalogUid, relativePath).ConfigureAwait(false);
        }

        private static string SanitizeFileName(string fileName)
        {
            if (string.IsNullOrEmpty(fileName))
                return "image";

            var withoutExt = System.IO.Path.GetFileNameWithoutExtension(fileName);
            var ext        = System.IO.Path.GetExtension(fileName);

            var invalidChars = System.IO.Path.GetInvalidFileNameChars();
            // Runs of invalid characters collapse into a single "_" because empty segments are
            // dropped, e.g. "a:b?c.png" gives "a_b_c.png".
            var cleaned = string.Join("_", withoutExt.Split(invalidChars, StringSplitOptions.RemoveEmptyEntries));

            // A name made only of invalid characters falls back to "image", and the original
            // extension is kept.
            if (string.IsNullOrEmpty(cleaned)) cleaned = "image";
            return cleaned + ext;
        }
    }
}
