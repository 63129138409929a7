/*
 * Copies catalog content within one catalog, and remaps card-instance JSON so its identity fields
 * and image paths follow old-to-new lookup tables. Both duplicate methods take the same path: get
 * the library data manager, load and parse the source envelope, load the catalog's folder manifest
 * to settle a name, write new bytes, then record the new envelope in the manifest. Each returns
 * the new envelope path on success, and null after logging on any failure, including thrown
 * exceptions. The deck path reuses the source definition's storage path. The playfield path copies
 * the definition, setup-timeline sidecar and thumbnail into new files before writing its envelope.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using DORROVAN.Shared.Logging;
using DORROVAN.Shared.Data.Cache;
using DORROVAN.Shared.Services;

namespace DORROVAN.Shared.Data
{
    public partial class CatalogService
    {
        /// <summary>
        /// Swaps CardGuid and SourceTemplateEnvelopeId when their old value is a key in the
        /// matching map, and passes the front and back image paths through RemapDeckAssetPath with
        /// the card map. Fields that are missing, empty or not a key keep their values. On success
        /// the document is re-encoded as indented UTF-8, so the output bytes can differ from the
        /// input even when nothing was remapped.
        /// </summary>
        private static byte[] RewriteCardInstanceJson(
            byte[] bytes,
            Dictionary<string, string> cardGuidMap,
            Dictionary<string, string> templateIdMap)
        {
            // Any decode or parse failure, such as bytes that are not a JSON object, lands in the
            // catch and returns the input array unchanged rather than an error.
            try
            {
                var root = JObject.Parse(System.Text.Encoding.UTF8.GetString(bytes));

                // ---- 0) REWRITE IDENTITY FIRST (so derived asset paths are consistent) ----
                // CardGuid
                var oldCardGuid = root["CardGuid"]?.ToString();
                // Example: with map {"a1": "b2"}, a CardGuid of "a1" becomes "b2", and a CardGuid
                // of "zz" is kept because it is not in the map.
                if (!string.IsNullOrEmpty(oldCardGuid) &&
                    cardGuidMap.TryGetValue(oldCardGuid, out var newCardGuid))
                {
                    root["CardGuid"] = newCardGuid;
                }

                // SourceTemplateEnvelopeId
                if (templateIdMap.Count > 0)
                {
                    var oldTemplateId = root["SourceTemplateEnvelopeId"]?.ToString();
                    if (!string.IsNullOrEmpty(oldTemplateId) &&
                        templateIdMap.TryGetValue(oldTemplateId, out var newTemplateId))
                    {
                        root["SourceTemplateEnvelopeId"] = newTemplateId;
                    }
                }

                // ---- 1) REWRITE ASSET PATHS LAST (derived from new identities) ----
                var oldFront = root["FrontImagePath"]?.ToString();
                if (!string.IsNullOrEmpty(oldFront))
                {
                    // The field is only written back when the remapped path differs under ordinal
                    // comparison, so an unchanged path keeps its original token.
                    var newFront = RemapDeckAssetPath(oldFront, _emptyMap, cardGuidMap);
                    if (!string.Equals(newFront, oldFront, StringComparison.Ordinal))
                        root["FrontImagePath"] = newFront;
                }

                // Handled like the front path but independently, so one may change while the other
                // is kept.
                var oldBack = root["BackImagePath"]?.ToString();
                if (!string.IsNullOrEmpty(oldBack))
                {
                    var newBack = RemapDeckAssetPath(oldBack, _emptyMap, cardGuidMap);
                    if (!string.Equals(newBack, oldBack, StringComparison.Ordinal))
                        root["BackImagePath"] = newBack;
                }

                return System.Text.Encoding.UTF8.GetBytes(root.ToString(Newtonsoft.Json.Formatting.Indented));
            }
            catch (Exception)
            {
                return bytes;
            }
        }

        /// <summary>
        /// The envelope's own thumbnailPath wins when set. Otherwise the storagePath of the first
        /// asset whose role is "thumbnail" in any letter case and whose storagePath is non-empty is
        /// used. Returns null for a null envelope, a null asset list or no match.
        /// </summary>
        private static string ResolveThumbnailSourcePath(EnvelopeUtility.GenericEnvelope env)
        {
            if (env == null)
                return null;

            if (!string.IsNullOrEmpty(env.thumbnailPath))
                return env.thumbnailPath;

            return env.assets?.FirstOrDefault(a =>
                a != null &&
                string.Equals(a.role, "thumbnail", StringComparison.OrdinalIgnoreCase) &&
                !string.IsNullOrEmpty(a.storagePath))?.storagePath;
        }

        /// <summary>
        /// Only '/' counts as a separator, and the name is cut at its first dot.
        /// "cards/front_ab12.json" gives the stem "front_ab12" and the result "ab12", while
        /// "a_b.c.json" gives "b".
        /// </summary>
        private static string ExtractCardGuidFromInstancePath(string path)
        {
            if (string.IsNullOrEmpty(path))
                return null;

            var lastSlash = path.LastIndexOf('/');
            var name = lastSlash >= 0 ? path.Substring(lastSlash + 1) : path;

            var dot = name.IndexOf('.');
            // A name with no dot returns null, e.g. "front_ab12".
            if (dot < 0)
                return null;

            var noExt = name.Substring(0, dot);
            var us = noExt.LastIndexOf('_');
            // With no underscore, or one as the last character, the whole stem is returned:
            // "ab12.json" gives "ab12" and "x_.json" gives "x_".
            if (us < 0 || us + 1 >= noExt.Length)
                return noExt;

            var id = noExt.Substring(us + 1);
            return id;
        }

        /// <summary>
        /// The new envelope points at the same definition storage path and byte size as the source,
        /// and at the same thumbnail path; no definition file is copied.
        /// </summary>
        public async Task<string> DuplicateDeckReleaseAsync(
            string catalogUid,
            string sourceReleasePath,
            string newName)
        {
            try
            {
                var ldm = GetLibraryDataManager();
                if (ldm == null)
                {
                    DLogger.LogError(this, "[CatalogService] DuplicateDeckReleaseAsync: LibraryDataManager not available");
                    return null;
                }

                var sourceBytes = await ldm.RequestBytesAndWaitAsync(catalogUid, sourceReleasePath);
                if (sourceBytes == null)
                {
                    DLogger.LogError(this, "[CatalogService] DuplicateDeckReleaseAsync: Failed to load source envelope");
                    return null;
                }

                var sourceEnvelope = EnvelopeUtility.Deserialize(sourceBytes);
                if (sourceEnvelope == null)
                {
                    DLogger.LogError(this, "[CatalogService] DuplicateDeckReleaseAsync: Failed to parse source envelope");
                    return null;
                }

                // Format "N" gives 32 hex characters without hyphens, and the envelope path is
                // derived from this id before anything is written.
                var newEnvelopeId = Guid.NewGuid().ToString("N");
                var newEnvelopePath = EnvelopePaths.ComposeDeckReleaseEnvelopePath(newEnvelopeId);

                var folderManifest = await ldm.RequestFolderManifestAndWaitAsync(catalogUid);
                if (folderManifest?.folderAssets == null)
                {
                    DLogger.LogError(this, $"[CatalogService] DuplicateDeckReleaseAsync: Failed to load manifest for {catalogUid}");
                    return null;
                }

                // The manifest is loaded before any write so it can be passed in with the
                // deck-release extension. The returned name, not newName, goes into both the
                // envelope and the manifest entry.
                var uniqueName = ValidateAndGenerateUniqueName(folderManifest, newName, EnvelopePaths.GetEnvelopeExtension(EnvelopeType.DeckRelease));

                // The first asset whose role matches case-insensitively is used. A source without
                // one, or with an empty storagePath, stops before anything is saved.
                var sourceDefAsset = sourceEnvelope.assets?.FirstOrDefault(a =>
                    a != null &&
                    string.Equals(a.role, "deckReleaseDefinition", StringComparison.OrdinalIgnoreCase));

                if (sourceDefAsset == null || string.IsNullOrEmpty(sourceDefAsset.storagePath))
                {
                    DLogger.LogError(this, "[CatalogService] DuplicateDeckReleaseAsync: Source missing definition");
                    return null;
                }

                var userId = GetCurrentUserId() ?? string.Empty;
                var newEnvelope = EnvelopeUtility.CreateDeckReleaseEnvelope(
                    newEnvelopeId,
                    uniqueName,
                    sourceDefAsset.storagePath,
                    sourceDefAsset.byteSize,
                    userId,
                    catalogUid);

                // Only the envelope-level thumbnailPath is carried over; thumbnail entries in the
                // source's asset list are not looked at here.
                if (!string.IsNullOrEmpty(sourceEnvelope.thumbnailPath))
                    newEnvelope.thumbnailPath = sourceEnvelope.thumbnailPath;

                var newJson = EnvelopeUtility.Serialize(newEnvelope, pretty: true);
                var newBytes = System.Text.Encoding.UTF8.GetBytes(newJson);

                // The envelope is written before the manifest. If the later manifest save fails,
                // this file stays stored but unlisted, and the method still returns null.
                var saveSuccess = await ldm.CreateBytes(catalogUid, newEnvelopePath, newBytes);
                if (!saveSuccess)
                {
                    DLogger.LogError(this, "[CatalogService] DuplicateDeckReleaseAsync: Failed to save envelope");
                    return null;
                }

                // The entry is built by hand and placed in the catalog's root folder, or gets an
                // empty folder uid when none is returned.
                var newAsset = new LibraryFolderAsset
                {
                    assetPath = newEnvelopePath,
                    assetType = EnvelopeType.DeckRelease.ToString(),
                    displayName = uniqueName,
                    folderUid = GetRootFolderUid(catalogUid) ?? string.Empty
                };

                folderManifest.folderAssets.Add(newAsset);
                folderManifest.ModifiedAt = DateTime.UtcNow;

                var manifestSaveSuccess = await ldm.SaveFolderManifestAsync(catalogUid, folderManifest);
                if (!manifestSaveSuccess)
                {
                    DLogger.LogError(this, "[CatalogService] DuplicateDeckReleaseAsync: Failed to save manifest");
                    return null;
                }

                DLogger.Log(this, $"[CatalogService] Duplicated deck release: {sourceReleasePath} → {newEnvelopePath}");
                return newEnvelopePath;
            }
            catch (Exception ex)
            {
                DLogger.LogError(this, $"[CatalogService] DuplicateDeckReleaseAsync error: {ex.Message}");
                return null;
            }
        }

        /// <summary>
        /// The new envelope and its files are written in dependency order: the definition first and
        /// the envelope last, so the envelope is only saved once its definition exists.
        /// </summary>
        public async Task<string> DuplicatePlayfieldAsync(
            string catalogUid,
            string sourcePlayfieldPath,
            string newName)
        {
            try
            {
                var ldm = GetLibraryDataManager();
                if (ldm == null)
                {
                    DLogger.LogError(this, "[CatalogService] DuplicatePlayfieldAsync: LibraryDataManager not available");
                    return null;
                }

                // 1) Load source envelope
                var sourceEnvelopeBytes = await ldm.RequestBytesAndWaitAsync(catalogUid, sourcePlayfieldPath);
                if (sourceEnvelopeBytes == null)
                {
                    DLogger.LogError(this, $"[CatalogService] DuplicatePlayfieldAsync: Failed to load source envelope: {sourcePlayfieldPath}");
                    return null;
                }

                var sourceEnvelope = EnvelopeUtility.Deserialize(sourceEnvelopeBytes);
                // Unlike the deck path, a parsed envelope with no asset list counts as a parse
                // failure, because the definition has to be found among its assets.
                if (sourceEnvelope?.assets == null)
                {
                    DLogger.LogError(this, "[CatalogService] DuplicatePlayfieldAsync: Failed to parse source envelope");
                    return null;
                }

                // 2) Identify playfield definition asset
                var sourceDefAsset = sourceEnvelope.assets.FirstOrDefault(a =>
                    a != null &&
                    string.Equals(a.role, "playfieldDefinition", StringComparison.OrdinalIgnoreCase));

                if (sourceDefAsset == null || string.IsNullOrEmpty(sourceDefAsset.storagePath))
                {
                    DLogger.LogError(this, "[CatalogService] DuplicatePlayfieldAsync: Source missing playfield definition");
                    return null;
                }

                // 3) Load definition BYTES
                var sourceDefBytes = await ldm.RequestBytesAndWaitAsync(catalogUid, sourceDefAsset.storagePath);
                if (sourceDefBytes == null)
                {
                    DLogger.LogError(this, "[CatalogService] DuplicatePlayfieldAsync: Failed to load source definition");
                    return null;
                }

                // 4) Load manifest for this catalog folder
                var folderManifest = await ldm.RequestFolderManifestAndWaitAsync(catalogUid);
                if (folderManifest?.folderAssets == null)
                {
                    DLogger.LogError(this, $"[CatalogService] DuplicatePlayfieldAsync: Failed to load manifest for {catalogUid}");
                    return null;
                }

                var uniqueName = ValidateAndGenerateUniqueName(folderManifest, newName, EnvelopePaths.GetEnvelopeExtension(EnvelopeType.Playfield));

                // 5) Generate new IDs + paths
                var newEnvelopeId = Guid.NewGuid().ToString("N");
                var newEnvelopePath = EnvelopePaths.ComposePlayfieldEnvelopePath(newEnvelopeId);
                // Both paths come from the new id, not from the source path, so the copy gets its
                // own definition file.
                var newDefinitionPath = EnvelopePaths.ComposePlayfieldDefinitionPath(newEnvelopeId);

                // 6) Save definition JSON copy FIRST
                var defSaveSuccess = await ldm.CreateBytes(catalogUid, newDefinitionPath, sourceDefBytes);
                if (!defSaveSuccess)
                {
                    DLogger.LogError(this, $"[CatalogService] DuplicatePlayfieldAsync: Failed to save new definition: {newDefinitionPath}");
                    return null;
                }

                // 6.25) Duplicate the setup timeline sidecar
                var sourceEnvId = EnvelopePaths.ExtractEnvelopeId(sourcePlayfieldPath);
                // The sidecar is keyed by envelope id, which is read from the source path. When no
                // id can be extracted the copy is skipped, and the awaited result is not checked,
                // so the sidecar step never stops the duplicate.
                if (!string.IsNullOrEmpty(sourceEnvId))
                {
                    await CopySetupTimelineSidecarBytesAsync(
                        ldm,
                        sourceCatalogUid: catalogUid,
                        sourceEnvelopeId: sourceEnvId,
                        targetCatalogUid: catalogUid,
                        targetEnvelopeId: newEnvelopeId);
                }

                // 6.5) Duplicate the thumbnail image file (if present).
                string newThumbnailPath = null;
                long thumbnailByteSize = 0;
                // Thumbnail copying is best effort: an unreadable or empty source thumbnail, or a
                // failed save, leaves the duplicate without a thumbnail instead of failing it.
                if (!string.IsNullOrEmpty(sourceEnvelope.thumbnailPath))
                {
                    var sourceThumbBytes = await ldm.RequestBytesAndWaitAsync(catalogUid, sourceEnvelope.thumbnailPath);
                    if (sourceThumbBytes != null && sourceThumbBytes.Length > 0)
                    {
                        // The path is composed from the new id and the image bytes, and its
                        // extension later sets the asset's content type.
                        newThumbnailPath = EnvelopePaths.ComposeThumbnailPath(newEnvelopeId, sourceThumbBytes);
                        thumbnailByteSize = sourceThumbBytes.Length;

                        var thumbSaveSuccess = await ldm.CreateBytes(catalogUid, newThumbnailPath, sourceThumbBytes);
                        if (!thumbSaveSuccess)
                        {
                            DLogger.LogWarning(this, $"[CatalogService] DuplicatePlayfieldAsync: Failed to save duplicate thumbnail: {newThumbnailPath}");
                            // Both values are reset so the envelope below does not reference a
                            // file that was not written.
                            newThumbnailPath = null;
                            thumbnailByteSize = 0;
                        }
                    }
                }

                // 7) Create new envelope (v2) and point it at the copied definition
                var userId = GetCurrentUserId() ?? string.Empty;
                // The byte size comes from the definition bytes actually copied.
                var newEnvelope = EnvelopeUtility.CreatePlayfieldEnvelopeV2(
                    newEnvelopeId,
                    uniqueName,
                    newDefinitionPath,
                    sourceDefBytes.Length,
                    userId,
                    catalogUid);

                // Wire thumbnail asset if we have one.
                if (!string.IsNullOrEmpty(newThumbnailPath))
                {
                    var ext = Path.GetExtension(newThumbnailPath);
                    EnvelopeUtility.EnsureAsset(
                        newEnvelope,
                        EnvelopeRole.Thumbnail,
                        EnvelopeUtility.ComputeContentTypeFromExt(ext),
                        ext,
                        thumbnailByteSize,
                        newThumbnailPath);
                }

                var newJson = EnvelopeUtility.Serialize(newEnvelope, pretty: true);
                var newBytes = System.Text.Encoding.UTF8.GetBytes(newJson);

                // 8) Save new envelope
                var envSaveSuccess = await ldm.CreateBytes(catalogUid, newEnvelopePath, newBytes);
                if (!envSaveSuccess)
                {
                    DLogger.LogError(this, $"[CatalogService] DuplicatePlayfieldAsync: Failed to save new envelope: {newEnvelopePath}");
                    return null;
                }

                // 9) Add to manifest
                var manifestSaveSuccess = await AddAssetToManifestAsync(
                    ldm,
                    catalogUid,
                    newEnvelopePath,
                    uniqueName,
                    EnvelopeType.Playfield);

                if (!manifestSaveSuccess)
                {
                    DLogger.LogError(this, "[CatalogService] DuplicatePlayfieldAsync: Failed to save manifest");
                    return null;
                }

                // 9.1) Refresh manifest cache so queries see the duplicate immediately.
                try
                {
                    // A failure here is only logged as a warning, because the envelope and
                    // manifest are already saved and the method still returns the new path.
                    ldm.TriggerFreshRequestsForActiveSubscriptions(
                        DORROVAN.Shared.Data.Cache.RequestType.FolderManifest,
                        catalogUid,
                        string.Empty);
                }
                catch (Exception ex)
                {
                    DLogger.LogWarning(this, $"[CatalogService] DuplicatePlayfieldAsync: Failed to refresh manifest caches for '{catalogUid}': {ex.Message}");
                }

                DLogger.Log(this, $"[CatalogService] Duplicated playfield: {sourcePlayfieldPath} → {newEnvelopePath} ('{uniqueName}')");
                return newEnvelopePath;
            }
            catch (Exception ex)
            {
                DLogger.LogError(this, $"[CatalogService] DuplicatePlayfieldAsync error: {ex.Message}");
                return null;
            }
        }
    }
}
