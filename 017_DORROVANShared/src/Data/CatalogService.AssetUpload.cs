using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using DORROVAN.Shared.Logging;
using DORROVAN.Shared.Services;
using lanrovel.client.CatalogsMgr;
using Newtonsoft.Json;

namespace DORROVAN.Shared.Data
{
    /// <summary>
    /// Asset upload partial of CatalogService.
    /// Handles uploading external files (SVG, images, etc.) directly into a project namespace,
    /// wrapping them in envelopes for catalog consumption.
    /// </summary>
    public partial class CatalogService : IDiagnosticProvider
    {
        /// <summary>
        /// Upload an SVG file directly into a project's assets, wrap it in an envelope,
        /// and record the envelope in _folders.json.
        /// </summary>
        /// <param name="projectId">Project/catalog UID (namespace) to write into.</param>
        /// <param name="svgBytes">Raw SVG file contents.</param>
        /// <param name="fileName">Original file name (used for display name/extension hint).</param>
        /// <param name="targetFolderId">Target folder within the catalog (null for root).</param>
        /// <param name="catalogType">
        /// Catalog type (e.g., "imagecollection", "gamebuilderprojects").
        /// Determines which assets API to use for saving files and manifest paths.
        /// </param>
        /// <returns>Envelope asset path (e.g. "assets/{envelopeId}/envelope.symbol.json"), or null on failure.</returns>
        public async Task<string> UploadSvgToProjectEnvelopeAsync(
            string projectId,
            byte[]? svgBytes,
            string fileName,
            string? targetFolderId,
            string? catalogType = null)
        {
            // Every failure path, including thrown exceptions, ends in a null return, so callers
            // only need a null check. A manifest failure is the one exception: it is caught
            // further down and the envelope path is still returned.
            try
            {

                if (!IsAvailable)
                {
                    DLogger.LogError(this, "[CatalogService] Not available for SVG upload");
                    return null;
                }

                if (string.IsNullOrEmpty(projectId))
                {
                    DLogger.LogError(this, "[CatalogService] No project ID provided to upload SVG envelope");
                    return null;
                }

                // The catalog type is compared without regard to case, so "ImageCollection" also
                // selects the image collection assets API. A null or any other value falls through
                // to the default assets API.
                var assetsApi = string.Equals(catalogType, "imagecollection", StringComparison.OrdinalIgnoreCase)
                    ? GetImageCollectionAssetsApi()
                    : GetAssetsApi();

                if (assetsApi == null)
                {
                    DLogger.LogError(this, "[CatalogService] Assets API unavailable for SVG envelope upload");
                    return null;
                }

                // The "N" format gives 32 hex digits with no hyphens. The same id names both the
                // asset folder and the envelope, so the original SVG and its envelope always share
                // one "assets/{envelopeId}/" prefix.
                var envelopeId = Guid.NewGuid().ToString("N");
                var originalAssetPath = $"assets/{envelopeId}/original.svg";
                var envelopeAssetPath = EnvelopePaths.ComposeSymbolEnvelopePath(envelopeId);

                // 1) Save the raw SVG under the canonical assets path
                var svgSaveResult = await assetsApi.SaveBinaryAssetAsync(
                    projectId,
                    originalAssetPath,
                    svgBytes).ConfigureAwait(false);

                // If this save fails, nothing has been written yet and the upload stops cleanly.
                // If the envelope save below fails instead, the original SVG is left in storage
                // with no envelope pointing at it.
                if (svgSaveResult == null)
                {
                    DLogger.LogError(this, $"[CatalogService] Failed to save original SVG to {originalAssetPath}");
                    return null;
                }

                // 2) Build and save symbol envelope JSON
                var envelope = new
                {
                    envelopeId = envelopeId,
                    kind = "symbol",
                    version = 1,
                    label = Path.GetFileNameWithoutExtension(fileName),
                    pluginId = "",
                    tags = new string[0],
                    createdAt = DateTimeOffset.UtcNow.ToUnixTimeSeconds(),
                    createdBy = GetCurrentUserId() ?? "",
                    sourceContext = projectId,
                    assets = new object[]
                    {
                        new
                        {
                            // This is the logical asset role inside the envelope, not a file path.
                            // The real location is held in storagePath.
                            path = "original",
                            mimeType = "image/svg+xml",
                            extension = "svg",
                            sizeBytes = svgBytes?.Length ?? 0,
                            storagePath = originalAssetPath
                        }
                    }
                };

                // The envelope is built as an anonymous object, so its JSON field names follow
                // these property names exactly. Renaming a property changes the stored format.
                var envelopeJson = JsonConvert.SerializeObject(envelope, Formatting.Indented);
                var envelopeBytes = System.Text.Encoding.UTF8.GetBytes(envelopeJson);

                var envelopeSaveResult = await assetsApi.SaveBinaryAssetAsync(
                    projectId,
                    envelopeAssetPath,
                    envelopeBytes).ConfigureAwait(false);

                if (envelopeSaveResult == null)
                {
                    DLogger.LogError(this, $"[CatalogService] Failed to save SVG envelope JSON to {envelopeAssetPath}");
                    return null;
                }

                // 3) Record the envelope in the project's _folders.json
                try
                {
                    // This runs only after both the SVG and the envelope saves succeed. Because of
                    // that, the manifest never lists an envelope whose file failed to save.
                    await AddEnvelopeToFolderManifestAsync(
                        projectId,
                        envelopeAssetPath,
                        targetFolderId,
                        "Symbol",
                        fileName,
                        catalogType);
                }
                catch (Exception ex)
                {
                    // Non-fatal: envelope still exists on the server; warn so the issue is visible
                    DLogger.LogWarning(this, $"[CatalogService] Failed to add symbol envelope to folder manifest (envelope still created): {ex.Message}");
                }

                // The envelope path is returned even when the manifest add failed. A caller cannot
                // tell from this value whether the envelope shows up in a folder.
                return envelopeAssetPath;
            }
            catch (Exception ex)
            {
                // Exceptions thrown inside the manifest step are caught inside the try block
                // above, so they never reach this handler.
                DLogger.LogError(this, $"[CatalogService] Exception during SVG envelope upload: {ex.Message}");
                return null;
            }
        }

        /// <summary>
        /// Record a newly created UI/symbol/image envelope in the catalog's _folders.json manifest.
        /// Works for any catalog that uses a folder manifest (gameproject, imagecollection, gamebuilderprojects).
        /// </summary>
        /// <param name="catalogUid">Catalog/project UID.</param>
        /// <param name="envelopeAssetPath">Envelope asset path as stored in the catalog's assets namespace.</param>
        /// <param name="targetFolderId">Target folder within the catalog (null for root).</param>
        /// <param name="assetType">Asset type code (e.g., "Symbol", "Image", "Card").</param>
        /// <param name="originalFileName">Original file name (used to derive a unique displayName).</param>
        /// <param name="catalogType">Catalog type for manifest load/save.</param>
        public async Task AddEnvelopeToFolderManifestAsync(
            string catalogUid,
            string envelopeAssetPath,
            string? targetFolderId,
            string assetType,
            string originalFileName,
            string? catalogType = null)
        {
            // A missing manifest is treated as a broken project rather than an empty one. The
            // method throws instead of creating a new manifest.
            var manifest = await GetFolderManifestAsync(catalogUid, catalogType).ConfigureAwait(false);
            if (manifest == null)
            {
                throw new Exception($"CRITICAL ERROR: _folders.json not found for catalog {catalogUid}. This indicates project creation failed or _folders.json was not properly created during project setup.");
            }

            // An empty string counts the same as null here, so either one means "use the root
            // folder".
            var folderUid = targetFolderId;
            if (string.IsNullOrEmpty(folderUid))
            {
                // Fall back to the root folder when no target folder is given
                folderUid = GetRootFolderUid(catalogUid) ?? string.Empty;
            }

            // The unique name is computed before the duplicate check. On a repeated add, the name
            // is generated but never used.
            var displayName = Path.GetFileNameWithoutExtension(originalFileName);
            // Ensure the display name is unique, using the .symbol.file suffix
            var uniqueDisplayName = ValidateAndGenerateUniqueName(manifest, displayName, ".symbol.file");

            var folderAsset = new LibraryFolderAsset
            {
                folderUid = folderUid,
                assetType = assetType,
                assetPath = envelopeAssetPath,
                displayName = uniqueDisplayName,
                AddedAt = DateTime.UtcNow
            };

            // Idempotency guard: skip the add when this envelopeAssetPath is already registered in
            // the manifest.
            var alreadyRegistered = manifest.folderAssets?.Any(fa =>
                fa != null &&
                string.Equals(fa.assetPath, envelopeAssetPath, StringComparison.OrdinalIgnoreCase) &&
                !string.Equals(fa.folderUid, "__deleted__", StringComparison.OrdinalIgnoreCase)) == true;

            if (alreadyRegistered)
            {
                DLogger.Log(this,
                    $"[CatalogService] AddEnvelopeToFolderManifestAsync: '{envelopeAssetPath}' already in manifest — skipping duplicate add");
                return;
            }

            if (manifest.folderAssets == null)
            {
                manifest.folderAssets = new List<LibraryFolderAsset>();
            }
            // The entry is changed in memory first. If the save fails, the in-memory manifest
            // still holds the entry, while the stored copy does not.
            manifest.folderAssets.Add(folderAsset);
            manifest.ModifiedAt = DateTime.UtcNow;

            // A failed save is thrown instead of returned. UploadSvgToProjectEnvelopeAsync relies
            // on this throw to log its warning.
            var saveSuccess = await SaveFolderManifestAsync(catalogUid, manifest, catalogType).ConfigureAwait(false);
            if (!saveSuccess)
            {
                throw new Exception($"Failed to save folder manifest for catalog {catalogUid}");
            }
        }
    }
}
