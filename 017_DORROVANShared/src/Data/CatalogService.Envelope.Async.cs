using System;
using System.Collections.Concurrent;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using lanrovel.client.CatalogsMgr;
using lanrovel.shared.CatalogsMgr.Models;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using DORROVAN.Shared.Data.Cache;
using DORROVAN.Shared.Logging;
using DORROVAN.Shared.Services;

namespace DORROVAN.Shared.Data
{
    /// <summary>
    /// CatalogService — envelope load/save and thumbnail resolution.
    /// </summary>
    public partial class CatalogService
    {
        /// <summary>
        /// Request and load a generic envelope file asynchronously.
        /// Uses client-side cache for efficient repeated access.
        /// </summary>
        /// <param name="catalogUid">UID of the catalog containing the envelope</param>
        /// <param name="envelopePath">Path to the envelope file</param>
        /// <param name="priority">Download priority</param>
        /// <returns>Result containing the loaded envelope or error</returns>
        public async Task<Result<EnvelopeUtility.GenericEnvelope>> RequestEnvelopeAsync(
            string catalogUid,
            string envelopePath,
            RequestPriority priority = RequestPriority.Medium)
        {
            // Null or empty identifiers fail at once, so neither the cache nor the Assets API is
            // asked for an item that cannot be named.
            if (string.IsNullOrEmpty(catalogUid) || string.IsNullOrEmpty(envelopePath))
            {
                return Result<EnvelopeUtility.GenericEnvelope>.Failure("Missing catalogUid or envelopePath");
            }

            // Try cache first - LibraryDataManager has built-in envelope caching
            var libraryDataManager = GetLibraryDataManager();
            // A missing data manager, empty bytes or an envelope that does not parse all fall
            // through to the direct load below, so a cache miss never becomes a failure by itself.
            if (libraryDataManager != null)
            {
                var envelopeBytes = await libraryDataManager.RequestBytesAndWaitAsync(
                    catalogUid,
                    envelopePath,
                    priority
                );

                if (envelopeBytes != null && envelopeBytes.Length > 0)
                {
                    var envelope = EnvelopeUtility.Deserialize(envelopeBytes);
                    if (envelope != null)
                    {
                        return Result<EnvelopeUtility.GenericEnvelope>.Success(envelope);
                    }
                }
            }

            // Fallback: Load directly from Assets API
            return await LoadEnvelopeDirectAsync(catalogUid, envelopePath);
        }

        /// <summary>
        /// Save an envelope file to a catalog.
        /// </summary>
        /// <param name="catalogUid">UID of the catalog</param>
        /// <param name="catalogType">"gameproject", "library", or "imagecollection"</param>
        /// <param name="envelopePath">Path to save the envelope</param>
        /// <param name="envelope">The envelope to save</param>
        /// <returns>Result indicating success or failure</returns>
        public async Task<Result<bool>> SaveEnvelopeAsync(
            string catalogUid,
            string catalogType,
            string envelopePath,
            EnvelopeUtility.GenericEnvelope envelope)
        {
            // The checks run before any serialization or I/O, so a rejected call never writes
            // anything.
            if (string.IsNullOrEmpty(catalogUid) || string.IsNullOrEmpty(envelopePath))
            {
                return Result<bool>.Failure("Missing catalogUid or envelopePath");
            }

            if (envelope == null)
            {
                return Result<bool>.Failure("Envelope is null");
            }

            var libraryDataManager = GetLibraryDataManager();
            if (libraryDataManager == null)
            {
                return Result<bool>.Failure("LibraryDataManager not available");
            }

            // Serializer and save exceptions come back as a failed Result, so callers only need to
            // check IsSuccess.
            try
            {
                // Serialize envelope to JSON
                string json = EnvelopeUtility.Serialize(envelope, true);
                byte[] jsonBytes = Encoding.UTF8.GetBytes(json);

                // Save via LibraryDataManager
                bool success = await libraryDataManager.AutoSaveBytesAsync(
                    catalogUid,
                    catalogType,
                    envelopePath,
                    jsonBytes
                );

                if (!success)
                {
                    return Result<bool>.Failure("Failed to save envelope to " + envelopePath);
                }

                return Result<bool>.Success(true);
            }
            catch (Exception ex)
            {
                return Result<bool>.Failure("Exception saving envelope: " + ex.Message);
            }
        }

        /// <summary>
        /// Get custom thumbnail path from catalog data.
        /// Handles gameproject, folder, and card types appropriately.
        /// </summary>
        /// <param name="catalogUid">Catalog UID</param>
        /// <param name="itemId">Item ID</param>
        /// <param name="itemType">Item type: "gameproject", "folder", or "card"</param>
        /// <param name="catalogType">Catalog type: "library", "gameproject", or "imagecollection"</param>
        /// <returns>Thumbnail file path, or null if not found</returns>
        public async Task<string> GetCustomThumbnailPathAsync(
            string catalogUid,
            string itemId,
            string itemType,
            string catalogType)
        {
            try
            {
                // Gameprojects and image collections: canonical thumbnail.png asset on the catalog.
                if (itemType == "gameproject" || catalogType == "gameproject" || itemType == "imagecollection" || catalogType == "imagecollection")
                {
                    var dataManager = GetLibraryDataManager();
                    if (dataManager == null) return null;
                    // Image collection wins when both kinds match, because the manifest must be
                    // requested under the catalog's own type.
                    string manifestType = (itemType == "imagecollection" || catalogType == "imagecollection") ? "imagecollection" : "gameproject";
                    var manifest = await dataManager.GetAssetsManifestAsync(catalogUid, manifestType);
                    // The asset path is compared case-insensitively, so "Thumbnail.PNG" also
                    // counts. The literal "thumbnail.png" is returned rather than the stored
                    // spelling.
                    bool hasThumbnail = manifest?.OwnAssets?.Exists(a => string.Equals(a.AssetPath, "thumbnail.png", StringComparison.OrdinalIgnoreCase)) == true;
                    return hasThumbnail ? "thumbnail.png" : null;
                }
                else if (itemType == "folder")
                {
                    // Get custom thumbnail from library folder manifest
                    var dataManager = GetLibraryDataManager();
                    if (dataManager == null) return null;

                    var folderManifest = await dataManager.RequestFolderManifestAndWaitAsync(catalogUid);
                    if (folderManifest?.folders == null) return null;

                    var folder = folderManifest.folders.Find(f => f.folderUid == itemId);
                    return folder?.thumbnail; // Returns null if no custom thumbnail
                }
                else if (itemId.EndsWith(".file", StringComparison.OrdinalIgnoreCase))
                {
                    // Card item - load envelope to get thumbnail state
                    var envelopeResult = await RequestEnvelopeAsync(catalogUid, itemId);
                    // A failed envelope load is treated as having no thumbnail and is not
                    // reported, so a missing file and an item without a custom thumbnail look the
                    // same to the caller.
                    if (envelopeResult.IsSuccess)
                    {
                        var envelope = envelopeResult.Value;
                        return envelope?.thumbnailPath; // Returns null if no custom thumbnail
                    }
                }

                return null; // No custom thumbnail available
            }
            catch (Exception ex)
            {
                // Every error becomes null, the same as "no custom thumbnail", so this method
                // never throws for a lookup failure.
                DLogger.LogError(this, "[CatalogSystem] GetCustomThumbnailPathAsync error: " + ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Concurrent requests for the same (catalogUid, envelopePath) share one download. With
        /// ExecutionAndPublication the Lazy runs the factory once, even when two threads race in
        /// GetOrAdd and both build a Lazy, because only the stored one is ever read.
        /// </summary>
        private Task<Result<EnvelopeUtility.GenericEnvelope>> LoadEnvelopeDirectAsync(
            string catalogUid,
            string envelopePath)
        {
            var key = (catalogUid, envelopePath);

            var lazy = m_InFlightEnvelopeLoads.GetOrAdd(key, _ =>
                new Lazy<Task<Result<EnvelopeUtility.GenericEnvelope>>>(
                    () => LoadEnvelopeDirectUncoalescedAsync(catalogUid, envelopePath, key),
                    LazyThreadSafetyMode.ExecutionAndPublication));

            // Each caller awaits the same Task, so every caller gets the same envelope instance.
            // Callers that mutate it affect each other.
            return lazy.Value;
        }

        private async Task<Result<EnvelopeUtility.GenericEnvelope>> LoadEnvelopeDirectUncoalescedAsync(
            string catalogUid,
            string envelopePath,
            (string catalogUid, string envelopePath) key)
        {
            // Every path below, including the early failures and exceptions, ends in the finally
            // block, so a failed load is never cached and the next request retries.
            try
            {
                var assetsApi = GetAssetsApi();
                if (assetsApi == null)
                {
                    return Result<EnvelopeUtility.GenericEnvelope>.Failure("Assets API not available");
                }

                // Get asset info - ConfigureAwait(false) lets the continuation run on a
                // thread-pool thread rather than capturing the caller's context.
                var asset = await assetsApi.GetLatestAssetInfo(catalogUid, envelopePath).ConfigureAwait(false);
                if (asset == null)
                {
                    return Result<EnvelopeUtility.GenericEnvelope>.Failure("Asset not found: " + envelopePath);
                }

                // Download envelope
                var envelopeBytes = await assetsApi.GetAsBytesAsync(catalogUid, asset).ConfigureAwait(false);
                if (envelopeBytes == null || envelopeBytes.Length == 0)
                {
                    return Result<EnvelopeUtility.GenericEnvelope>.Failure("Failed to download: " + envelopePath);
                }

                // Deserialize envelope
                var envelope = EnvelopeUtility.Deserialize(envelopeBytes);
                if (envelope == null)
                {
                    return Result<EnvelopeUtility.GenericEnvelope>.Failure("Failed to parse envelope: " + envelopePath);
                }

                return Result<EnvelopeUtility.GenericEnvelope>.Success(envelope);
            }
            catch (Exception ex)
            {
                DLogger.LogError(this, $"[CatalogSystem] LoadEnvelopeDirectUncoalescedAsync exception: catalogUid='{catalogUid}' envelopePath='{envelopePath}' error='{ex.Message}'");
                return Result<EnvelopeUtility.GenericEnvelope>.Failure("Exception: " + ex.Message);
            }
            finally
            {
                // Removing the entry when the load finishes keeps coalescing to in-flight work
                // only. A later call starts a fresh download and never reuses a finished result.
                m_InFlightEnvelopeLoads.TryRemove(key, out _);
            }
        }

        /// <summary>
        /// Get the version number from a playfield envelope without loading the full definition.
        /// This is a convenience method that unwraps the envelope.
        /// </summary>
        /// <param name="catalogUid">The catalog UID containing the playfield</param>
        /// <param name="playfieldEnvelopePath">Path to the playfield envelope</param>
        /// <returns>Version number from the envelope, or 0 if loading fails</returns>
        public async Task<int> GetPlayfieldVersionAsync(string catalogUid, string playfieldEnvelopePath)
        {
            var envelopeResult = await RequestEnvelopeAsync(catalogUid, playfieldEnvelopePath);
            // A failure is logged and reported as version 0, so callers cannot tell a load error
            // from a real version 0.
            if (!envelopeResult.IsSuccess || envelopeResult.Value == null)
            {
                DLogger.LogWarning(this, "[CatalogSystem] Failed to get playfield version: " + envelopeResult.Error);
                return 0;
            }
            return envelopeResult.Value.version;
        }
    }
}
