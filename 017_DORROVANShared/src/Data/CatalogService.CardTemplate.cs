/*
 * Copies card templates, within one catalog or from one catalog into another, and maintains the
 * thumbnail data kept on template envelopes. Both duplicate methods take the same path: resolve
 * the source envelope, find its template-definition asset, rewrite the definition JSON with a
 * unique name and a fresh envelope id, write the definition, copy any thumbnail, then build, save
 * and register a new envelope. Each copy is then passed to the fingerprint re-stamp routine, which
 * recomputes the thumbnail fingerprint from this catalog's manifest and saves it back onto the
 * envelope. Every read and write goes through the library data manager returned by
 * GetLibraryDataManager. Failures are logged and reported as null or false rather than thrown.
 */
using System;
using System.Text;
using System.Threading.Tasks;
using System.Linq;
using Newtonsoft.Json.Linq;
using DORROVAN.Shared.Logging;
using DORROVAN.Shared.Services;

namespace DORROVAN.Shared.Data
{
    public partial class CatalogService : IDiagnosticProvider

    {
        /// <summary>
        /// Duplicates a card template within the same catalog under a new, unique name.
        /// Copies the definition and thumbnail and creates a new envelope in the catalog.
        /// </summary>
        public async Task<string> DuplicateCardTemplateAsync(
            string catalogUid,
            string sourceTemplatePath,
            string newName,
            bool restampFingerprint = true)
        {
            try
            {
                // Nothing can be read or written without the data manager, so a null here ends the
                // copy before any work is done.
                var ldm = GetLibraryDataManager();
                if (ldm == null)
                {
                    DLogger.LogError(this, "[CatalogService] DuplicateCardTemplateAsync: LDM not available");
                    return null;
                }

                // Load source envelope to get the definition and thumbnail paths
                var envelopeId = EnvelopePaths.ExtractEnvelopeId(sourceTemplatePath);
                // The source envelope path is rebuilt from the extracted id below rather than
                // taken as given. Any path from which ExtractEnvelopeId can recover an id is
                // therefore accepted as the source.
                if (string.IsNullOrEmpty(envelopeId))
                {
                    DLogger.LogError(this, $"[CatalogService] Failed to extract envelope ID from: {sourceTemplatePath}");
                    return null;
                }

                var sourceEnvelopePath = EnvelopePaths.ComposeCardTemplateEnvelopePath(envelopeId);
                // The envelope is needed for two things: its asset list, which locates the
                // definition, and its thumbnailPath, which locates the image to copy.
                var envelopeResult = await RequestEnvelopeAsync(catalogUid, sourceEnvelopePath);

                // A successful result whose envelope has no asset list is treated as a failure,
                // because the definition cannot be found without it.
                if (!envelopeResult.IsSuccess || envelopeResult.Value?.assets == null)
                {
                    DLogger.LogError(this, $"[CatalogService] Failed to load source envelope: {sourceEnvelopePath}");
                    return null;
                }

                var sourceEnvelope = envelopeResult.Value;
                // The definition asset is matched by role, ignoring case, so "TemplateDefinition"
                // also matches. Null entries are skipped. When several assets carry that role, the
                // first one is used.
                var cardDefAsset = sourceEnvelope.assets.FirstOrDefault(a =>
                    a != null && string.Equals(a.role, "templateDefinition", StringComparison.OrdinalIgnoreCase));

                // A definition asset with an empty storagePath is rejected just like a missing
                // one. There would be nothing to read.
                if (cardDefAsset == null || string.IsNullOrEmpty(cardDefAsset.storagePath))
                {
                    DLogger.LogError(this, "[CatalogService] Source envelope missing card definition asset");
                    return null;
                }

                // Load source definition bytes
                var sourceDefBytes = await ldm.RequestBytesAndWaitAsync(catalogUid, cardDefAsset.storagePath);
                // Zero bytes count as a failed load. An empty definition could not be parsed as
                // JSON further down.
                if (sourceDefBytes == null || sourceDefBytes.Length == 0)
                {
                    DLogger.LogError(this, $"[CatalogService] Failed to load source definition: {cardDefAsset.storagePath}");
                    return null;
                }

                // The manifest is only needed to choose a name that does not clash inside this
                // same catalog. A missing folderAssets list aborts the copy before anything has
                // been written.
                var manifest = await ldm.RequestFolderManifestAndWaitAsync(catalogUid);
                if (manifest?.folderAssets == null)
                {
                    DLogger.LogError(this, $"[CatalogService] Failed to load manifest for {catalogUid}");
                    return null;
                }

                // Generate unique name in target catalog
                var uniqueName = ValidateAndGenerateUniqueName(manifest, newName, EnvelopePaths.GetEnvelopeExtension(EnvelopeType.CardTemplate));

                // Generate new envelope ID
                var newEnvelopeId = System.Guid.NewGuid().ToString("N");
                // Both new paths come from the same fresh id, in the 32-hex-digit "N" GUID format.
                // The envelope and definition written below therefore share that id and never
                // collide with the source's files.
                var newEnvelopePath = EnvelopePaths.ComposeCardTemplateEnvelopePath(newEnvelopeId);
                var newDefinitionPath = EnvelopePaths.ComposeCardTemplateDefinitionPath(newEnvelopeId);

                // Update definition with new name and envelope ID
                var defContent = Encoding.UTF8.GetString(sourceDefBytes);
                // Invalid JSON makes Parse throw, and the outer catch then returns null. Nothing
                // has been written at that point.
                var defObj = JObject.Parse(defContent);
                // Only these two keys are overwritten; every other property of the source
                // definition is carried over unchanged. Because the whole object is re-serialized
                // with indented formatting, the new file's whitespace may differ from the
                // source's.
                defObj["CardName"] = uniqueName;
                defObj["TemplateEnvelopeId"] = newEnvelopeId;

                var newDefBytes = Encoding.UTF8.GetBytes(defObj.ToString(Newtonsoft.Json.Formatting.Indented));

                // Save new definition
                if (!await ldm.CreateBytes(catalogUid, newDefinitionPath, newDefBytes))
                {
                    DLogger.LogError(this, $"[CatalogService] Failed to save duplicate definition: {newDefinitionPath}");
                    return null;
                }

                // Duplicate thumbnail if source has one
                string newThumbnailPath = null;
                // The thumbnail is optional. A missing path, an unreadable file or zero bytes all
                // leave newThumbnailPath null, and the copy goes on without one.
                if (!string.IsNullOrEmpty(sourceEnvelope.thumbnailPath))
                {
                    var thumbBytes = await ldm.RequestBytesAndWaitAsync(catalogUid, sourceEnvelope.thumbnailPath);
                    if (thumbBytes != null && thumbBytes.Length > 0)
                    {
                        // The thumbnail path is composed from the new envelope id together with
                        // the image bytes, so the copy does not reuse the source's thumbnail file
                        // path.
                        newThumbnailPath = EnvelopePaths.ComposeThumbnailPath(newEnvelopeId, thumbBytes);
                        // A failed thumbnail write is only a warning. Clearing newThumbnailPath
                        // keeps the envelope from listing an asset that was never stored.
                        if (!await ldm.CreateBytes(catalogUid, newThumbnailPath, thumbBytes))
                        {
                            DLogger.LogWarning(this, $"[CatalogService] Failed to save duplicate thumbnail: {newThumbnailPath}");
                            newThumbnailPath = null;
                        }
                    }
                }

                // Create new envelope — linked to the definition via TemplateEnvelopeId
                var userId = GetCurrentUserId() ?? string.Empty;
                // The envelope is built fresh rather than cloned from the source. byteSize is the
                // length of the re-serialized definition, not of the source bytes. createdBy is
                // the current user, or an empty string when there is none.
                var newEnvelope = EnvelopeUtility.CreateCardTemplateEnvelope(
                    envelopeId: newEnvelopeId,
                    name: uniqueName,
                    definitionPath: newDefinitionPath,
                    byteSize: newDefBytes.Length,
                    createdBy: userId,
                    catalogUid: catalogUid);

                // The thumbnail bytes are read back from their stored location only to record
                // their length. If that read returns null, the asset is registered with size 0.
                if (!string.IsNullOrEmpty(newThumbnailPath))
                {
                    var thumbBytes = await ldm.RequestBytesAndWaitAsync(catalogUid, newThumbnailPath);
                    var ext = System.IO.Path.GetExtension(newThumbnailPath);
                    EnvelopeUtility.EnsureAsset(newEnvelope,
                        EnvelopeRole.Thumbnail,
                        EnvelopeUtility.ComputeContentTypeFromExt(ext),
                        ext,
                        thumbBytes?.Length ?? 0,
                        newThumbnailPath);
                }

                // Save envelope
                var envJson = EnvelopeUtility.Serialize(newEnvelope, pretty: true);
                var envBytes = Encoding.UTF8.GetBytes(envJson);
                // If saving the envelope or updating the manifest fails, the method returns null,
                // but the definition and any thumbnail already written stay in the catalog.
                if (!await ldm.CreateBytes(catalogUid, newEnvelopePath, envBytes))
                {
                    DLogger.LogError(this, $"[CatalogService] Failed to save duplicate envelope: {newEnvelopePath}");
                    return null;
                }

                // Add to manifest
                if (!await AddAssetToManifestAsync(ldm, catalogUid, newEnvelopePath, uniqueName, EnvelopeType.CardTemplate))
                {
                    DLogger.LogError(this, "[CatalogService] Failed to add duplicate to manifest");
                    return null;
                }

                // Duplicates are byte-equal to their source, so the source's thumbnail
                // fingerprint is already valid — re-stamp it from this catalog's manifest
                // to clear remap placeholders, with no re-render.
                if (restampFingerprint)
                {
                    // This is skipped when the caller passes restampFingerprint as false.
                    // refreshServerStamps is false, so the re-stamp works from the manifest
                    // already loaded rather than fetching it again.
                    await RestampDuplicatedTemplateFingerprintsAsync(catalogUid, new[] { newEnvelopePath }, refreshServerStamps: false);
                }

                DLogger.Log(this, $"[CatalogService] Duplicated card template: {sourceTemplatePath} -> {newEnvelopePath} ('{uniqueName}')");
                // The result is the new envelope's path, not the name. Callers can read the unique
                // name through GetDisplayNameForEnvelopeAsync.
                return newEnvelopePath;
            }
            catch (Exception ex)
            {
                // Any exception thrown along the way, including a JSON parse error, is reported as
                // a null result and never rethrown.
                DLogger.LogError(this, $"[CatalogService] DuplicateCardTemplateAsync error: {ex.Message}");
                return null;
            }
        }

        /// <summary>
        /// Duplicates a card template from one catalog to another (export/import).
        /// This copies definition, thumbnail, and creates a new envelope in the target catalog.
        /// </summary>
        public async Task<string> DuplicateCardTemplateCrossProjectAsync(
            string sourceCatalogUid,
            string sourceTemplatePath,
            string targetCatalogUid,
            string newName)
        {
            try
            {
                // This follows the same-catalog copy step for step. Reads use sourceCatalogUid and
                // writes use targetCatalogUid.
                var ldm = GetLibraryDataManager();
                if (ldm == null)
                {
                    DLogger.LogError(this, "[CatalogService] DuplicateCardTemplateCrossProjectAsync: LDM not available");
                    return null;
                }

                // Load source envelope
                var envelopeId = EnvelopePaths.ExtractEnvelopeId(sourceTemplatePath);
                if (string.IsNullOrEmpty(envelopeId))
                {
                    DLogger.LogError(this, $"[CatalogService] Failed to extract envelope ID from: {sourceTemplatePath}");
                    return null;
                }

                // The envelope id comes from the source path, but the envelope is loaded from the
                // source catalog only.
                var sourceEnvelopePath = EnvelopePaths.ComposeCardTemplateEnvelopePath(envelopeId);
                var envelopeResult = await RequestEnvelopeAsync(sourceCatalogUid, sourceEnvelopePath);

                if (!envelopeResult.IsSuccess || envelopeResult.Value?.assets == null)
                {
                    DLogger.LogError(this, $"[CatalogService] Failed to load source envelope from {sourceCatalogUid}: {sourceEnvelopePath}");
                    return null;
                }

                var sourceEnvelope = envelopeResult.Value;
                // The definition asset is matched the same way as in the same-catalog copy: by
                // role, ignoring case, taking the first match and skipping null entries.
                var cardDefAsset = sourceEnvelope.assets.FirstOrDefault(a =>
                    a != null && string.Equals(a.role, "templateDefinition", StringComparison.OrdinalIgnoreCase));

                if (cardDefAsset == null || string.IsNullOrEmpty(cardDefAsset.storagePath))
                {
                    DLogger.LogError(this, "[CatalogService] Source envelope missing card definition asset");
                    return null;
                }

                // Load source definition bytes
                var sourceDefBytes = await ldm.RequestBytesAndWaitAsync(sourceCatalogUid, cardDefAsset.storagePath);
                if (sourceDefBytes == null || sourceDefBytes.Length == 0)
                {
                    DLogger.LogError(this, $"[CatalogService] Failed to load source definition: {cardDefAsset.storagePath}");
                    return null;
                }

                // Get target catalog manifest
                var manifest = await ldm.RequestFolderManifestAndWaitAsync(targetCatalogUid);
                // The unique name is checked against the target catalog's manifest, since that is
                // where the copy will live. Names in the source catalog play no part.
                if (manifest?.folderAssets == null)
                {
                    DLogger.LogError(this, $"[CatalogService] Failed to load manifest for target {targetCatalogUid}");
                    return null;
                }

                // Generate unique name in target catalog
                var uniqueName = ValidateAndGenerateUniqueName(manifest, newName, EnvelopePaths.GetEnvelopeExtension(EnvelopeType.CardTemplate));

                // Generate new envelope ID
                var newEnvelopeId = System.Guid.NewGuid().ToString("N");
                var newEnvelopePath = EnvelopePaths.ComposeCardTemplateEnvelopePath(newEnvelopeId);
                var newDefinitionPath = EnvelopePaths.ComposeCardTemplateDefinitionPath(newEnvelopeId);

                // Update definition with new name and envelope ID
                var defContent = Encoding.UTF8.GetString(sourceDefBytes);
                // As in the same-catalog copy, a parse failure falls through to the outer catch
                // and returns null before anything is written to the target.
                var defObj = JObject.Parse(defContent);
                defObj["CardName"] = uniqueName;
                defObj["TemplateEnvelopeId"] = newEnvelopeId;

                // Merge the keywords the definition references into the target catalog.
                await MergeReferencedKeywordsCrossProjectAsync(defObj, sourceCatalogUid, targetCatalogUid).ConfigureAwait(false);

                // Serialization happens only after the keyword merge, so any changes that merge
                // makes to defObj end up in the saved definition.
                var newDefBytes = Encoding.UTF8.GetBytes(defObj.ToString(Newtonsoft.Json.Formatting.Indented));

                // Save new definition to target catalog
                if (!await ldm.CreateBytes(targetCatalogUid, newDefinitionPath, newDefBytes))
                {
                    DLogger.LogError(this, $"[CatalogService] Failed to save cross-project definition: {newDefinitionPath}");
                    return null;
                }

                // Duplicate thumbnail if source has one
                string newThumbnailPath = null;
                // The thumbnail is read from the source catalog and written into the target under
                // a path built from the new id.
                if (!string.IsNullOrEmpty(sourceEnvelope.thumbnailPath))
                {
                    var thumbBytes = await ldm.RequestBytesAndWaitAsync(sourceCatalogUid, sourceEnvelope.thumbnailPath);
                    if (thumbBytes != null && thumbBytes.Length > 0)
                    {
                        newThumbnailPath = EnvelopePaths.ComposeThumbnailPath(newEnvelopeId, thumbBytes);
                        if (!await ldm.CreateBytes(targetCatalogUid, newThumbnailPath, thumbBytes))
                        {
                            DLogger.LogWarning(this, $"[CatalogService] Failed to save cross-project thumbnail: {newThumbnailPath}");
                            newThumbnailPath = null;
                        }
                    }
                }

                // Create new envelope
                var userId = GetCurrentUserId() ?? string.Empty;
                // catalogUid is set to the target catalog, so the envelope records the catalog it
                // now lives in, not the one it came from.
                var newEnvelope = EnvelopeUtility.CreateCardTemplateEnvelope(
                    envelopeId: newEnvelopeId,
                    name: uniqueName,
                    definitionPath: newDefinitionPath,
                    byteSize: newDefBytes.Length,
                    createdBy: userId,
                    catalogUid: targetCatalogUid);

                // The length is taken by reading the thumbnail back from the target catalog, where
                // it was just written.
                if (!string.IsNullOrEmpty(newThumbnailPath))
                {
                    var thumbBytes = await ldm.RequestBytesAndWaitAsync(targetCatalogUid, newThumbnailPath);
                    var ext = System.IO.Path.GetExtension(newThumbnailPath);
                    EnvelopeUtility.EnsureAsset(newEnvelope,
                        EnvelopeRole.Thumbnail,
                        EnvelopeUtility.ComputeContentTypeFromExt(ext),
                        ext,
                        thumbBytes?.Length ?? 0,
                        newThumbnailPath);
                }

                // Save envelope to target catalog
                var envJson = EnvelopeUtility.Serialize(newEnvelope, pretty: true);
                var envBytes = Encoding.UTF8.GetBytes(envJson);
                // If this save or the manifest update below fails, the definition and thumbnail
                // already written to the target stay there.
                if (!await ldm.CreateBytes(targetCatalogUid, newEnvelopePath, envBytes))
                {
                    DLogger.LogError(this, $"[CatalogService] Failed to save cross-project envelope: {newEnvelopePath}");
                    return null;
                }

                // Add to target catalog manifest
                if (!await AddAssetToManifestAsync(ldm, targetCatalogUid, newEnvelopePath, uniqueName, EnvelopeType.CardTemplate))
                {
                    DLogger.LogError(this, "[CatalogService] Failed to add cross-project duplicate to target manifest");
                    return null;
                }

                // Cross-project copy is byte-equal to its source — re-stamp its thumbnail
                // fingerprint and clear remap placeholders.
                await RestampDuplicatedTemplateFingerprintsAsync(targetCatalogUid, new[] { newEnvelopePath }, refreshServerStamps: false);

                // Unlike the same-catalog copy, this method always runs the re-stamp. It has no
                // parameter to turn it off.
                DLogger.Log(this, $"[CatalogService] Cross-project duplicate: {sourceCatalogUid}/{sourceTemplatePath} -> {targetCatalogUid}/{newEnvelopePath} ('{uniqueName}')");
                return newEnvelopePath;
            }
            catch (Exception ex)
            {
                // Exceptions, including failures inside the keyword merge, end in a logged error
                // and a null result.
                DLogger.LogError(this, $"[CatalogService] DuplicateCardTemplateCrossProjectAsync error: {ex.Message}");
                return null;
            }
        }


        /// <summary>
        /// After byte-verbatim copies (cross-project import / same-project duplicate) the
        /// destination envelope's <c>thumbnailFingerprint</c> may still carry stamps copied
        /// off the source. This re-derives the visuals content fingerprint for each copied
        /// template definition (using whatever this catalog currently knows about its own
        /// assets), patches it into the copied envelope JSON, and saves it back. No re-render
        /// happens: the thumbnail bytes are the source's verbatim copy, so they already
        /// visually match the new fingerprint.
        /// </summary>
        private async Task RestampDuplicatedTemplateFingerprintsAsync(string catalogUid, System.Collections.Generic.IEnumerable<string> templateEnvelopePaths, bool refreshServerStamps)
        {
            // A missing catalog id or path list makes the method do nothing at all, without
            // logging.
            if (string.IsNullOrEmpty(catalogUid) || templateEnvelopePaths == null)
            {
                return;
            }

            // Only paths whose envelope type is CardTemplate are kept. Duplicates are dropped
            // ignoring case, so "A.x" and "a.x" are processed once.
            var paths = templateEnvelopePaths
                .Where(p => EnvelopePaths.GetEnvelopeType(p) == EnvelopeType.CardTemplate)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();

            // If filtering leaves no paths, the method returns before touching the data manager or
            // the manifest.
            if (paths.Count == 0)
            {
                return;
            }

            var ldm = GetLibraryDataManager();
            if (ldm == null)
            {
                return;
            }

            try
            {
                // When refreshServerStamps is true, the cached manifest is dropped and fetched
                // again first. Otherwise whatever copy is already loaded is used. Both callers in
                // this file pass false.
                if (refreshServerStamps)
                {
                    // Pull the manifest fresh so the compute below lands the server's stamps
                    // instead of placeholders.
                    await ldm.InvalidateAssetManifestCache(catalogUid);
                    await ldm.GetAssetsManifestAsync(catalogUid, "gameproject");
                }
                else
                {
                    // Just make sure the manifest is loaded.
                    await ldm.EnsureManifestLoadedAsync(catalogUid, "gameproject");
                }
            }
            catch (Exception ex)
            {
                // If manifest preparation fails, no envelope is touched. The whole batch is
                // skipped rather than stamped against a stale or missing manifest.
                DLogger.LogWarning(this, $"[CatalogService] RestampDuplicatedTemplateFingerprints: manifest prep failed for {catalogUid}: {ex.Message} — skipping (reconciler will regen)");
                return;
            }

            // This counts only envelopes that were actually saved. Skipped paths and failed saves
            // lower it, so the closing log can show, for example, 1/2.
            int stamped = 0;
            foreach (var templateEnvelopePath in paths)
            {
                try
                {
                    // Envelopes that fail to load are skipped silently. One bad path does not stop
                    // the rest of the batch.
                    var envelopeResult = await RequestEnvelopeAsync(catalogUid, templateEnvelopePath);
                    if (!envelopeResult.IsSuccess || envelopeResult.Value == null)
                    {
                        continue;
                    }

                    var envelope = envelopeResult.Value;
                    // The existing fingerprint is replaced only when it is non-empty, contains the
                    // "|layout:" marker, and has no unresolved asset stamps. Any other envelope is
                    // left exactly as it is.
                    if (string.IsNullOrEmpty(envelope.thumbnailFingerprint)
                        || !envelope.thumbnailFingerprint.Contains("|layout:", StringComparison.Ordinal)
                        || EnvelopeUtility.HasUnresolvedAssetStamps(envelope.thumbnailFingerprint))
                    {
                        continue;
                    }

                    // The definition is loaded through the envelope path, and the new fingerprint
                    // is computed from that definition's content.
                    var defResult = await RequestCardTemplateAsync(catalogUid, templateEnvelopePath);
                    if (!defResult.IsSuccess)
                    {
                        continue;
                    }

                    // A successful result that carries no definition is treated the same as a
                    // failed load.
                    var cardDef = defResult.Value.Definition;
                    if (cardDef == null)
                    {
                        continue;
                    }

                    // The per-asset stamps come from this catalog's manifest; unresolved
                    // stamps leave the envelope untouched below.
                    var expected = EnvelopeUtility.ComputeTemplateThumbnailFingerprint(
                        cardDef,
                        catalogUid,
                        (cuid, key) => AssetStampResolver.Resolve(ldm, cuid, key));

                    // When the stored and expected fingerprints are already the same under an
                    // ordinal comparison, nothing is saved. A null stored fingerprint is compared
                    // as an empty string.
                    if (string.Equals(envelope.thumbnailFingerprint ?? string.Empty, expected, StringComparison.Ordinal))
                    {
                        continue;
                    }

                    // If the freshly computed fingerprint still has unresolved stamps, the
                    // envelope is not updated, so an incomplete value never replaces the current
                    // one.
                    if (EnvelopeUtility.HasUnresolvedAssetStamps(expected))
                    {
                        continue;
                    }

                    // Only thumbnailFingerprint changes. The envelope's other fields are written
                    // back as they were loaded.
                    envelope.thumbnailFingerprint = expected;
                    var envJson = EnvelopeUtility.Serialize(envelope, pretty: true);
                    var envBytes = Encoding.UTF8.GetBytes(envJson);
                    // The save goes through AutoSaveBytesAsync with the "gameproject" scope, not
                    // through CreateBytes, because the envelope file already exists.
                    if (await ldm.AutoSaveBytesAsync(catalogUid, "gameproject", templateEnvelopePath, envBytes))
                    {
                        stamped++;
                    }
                    else
                    {
                        DLogger.LogWarning(this, $"[CatalogService] RestampDuplicatedTemplateFingerprints: failed to save envelope {templateEnvelopePath}");
                    }
                }
                catch (Exception ex)
                {
                    // An exception on one path is logged as a skip, and the loop moves on to the
                    // next path.
                    DLogger.LogWarning(this, $"[CatalogService] RestampDuplicatedTemplateFingerprints: skipped {templateEnvelopePath}: {ex.Message}");
                }
            }

            DLogger.Log(this, $"[CatalogService] Re-stamped {stamped}/{paths.Count} duplicated template thumbnail fingerprint(s) for {catalogUid} (no re-render)");
        }

        /// <summary>
        /// Saves the rendered thumbnail for a card template envelope. Used to backfill
        /// a thumbnail onto a template that was originally saved without one.
        /// Writes the thumbnail bytes via the LDM and registers the thumbnail asset on the
        /// envelope's asset list.
        /// </summary>
        public Task<bool> SaveCardTemplateThumbnailAsync(string catalogUid, string templateEnvelopePath, byte[] thumbnailBytes)
        {
            // This overload passes a null fingerprint, which leaves the envelope's stored
            // fingerprint as it is.
            return SaveCardTemplateThumbnailAsync(catalogUid, templateEnvelopePath, thumbnailBytes, null);
        }

        /// <summary>
        /// Saves the rendered thumbnail AND stamps the snapshot fingerprint on the
        /// envelope in a single envelope load/save. A null fingerprint leaves the
        /// envelope's existing fingerprint untouched.
        /// </summary>
        public async Task<bool> SaveCardTemplateThumbnailAsync(string catalogUid, string templateEnvelopePath, byte[] thumbnailBytes, string fingerprint)
        {
            // A null or empty catalog id, a null or empty envelope path, or null or empty
            // thumbnail bytes all return false straight away, with nothing logged or written.
            if (string.IsNullOrEmpty(catalogUid) || string.IsNullOrEmpty(templateEnvelopePath) ||
                thumbnailBytes == null || thumbnailBytes.Length == 0)
            {
                return false;
            }

            var ldm = GetLibraryDataManager();
            if (ldm == null)
            {
                DLogger.LogWarning(this, "[CatalogService] SaveCardTemplateThumbnailAsync: LDM not available");
                return false;
            }

            // Figure out where the thumbnail for this envelope lives.
            var envelopeId = EnvelopePaths.ExtractEnvelopeId(templateEnvelopePath);
            if (string.IsNullOrEmpty(envelopeId))
            {
                DLogger.LogWarning(this, $"[CatalogService] SaveCardTemplateThumbnailAsync: could not extract envelopeId from {templateEnvelopePath}");
                return false;
            }

            // The thumbnail path depends only on the envelope id and the bytes. Saving again for
            // the same envelope can therefore write to the same path as an earlier save.
            var thumbnailPath = EnvelopePaths.ComposeThumbnailPath(envelopeId, thumbnailBytes);
            var ext = System.IO.Path.GetExtension(thumbnailPath);
            var contentType = EnvelopeUtility.ComputeContentTypeFromExt(ext);

            // Persist the thumbnail bytes.
            if (!await ldm.AutoSaveBytesAsync(catalogUid, "gameproject", thumbnailPath, thumbnailBytes))
            {
                // At this point nothing has been changed yet, because the image is written before
                // the envelope is touched.
                DLogger.LogError(this, $"[CatalogService] SaveCardTemplateThumbnailAsync: failed to save thumbnail to {thumbnailPath}");
                return false;
            }

            // Load, update, re-save the envelope so it tracks the thumbnail as an asset.
            try
            {
                // From here on, a failure returns false even though the thumbnail bytes are
                // already stored. Callers cannot tell this case apart from one where nothing was
                // written.
                var envelopeResult = await RequestEnvelopeAsync(catalogUid, templateEnvelopePath);
                if (!envelopeResult.IsSuccess || envelopeResult.Value == null)
                {
                    DLogger.LogWarning(this, $"[CatalogService] SaveCardTemplateThumbnailAsync: could not load envelope {templateEnvelopePath}");
                    return false;
                }

                var envelope = envelopeResult.Value;
                // The thumbnail is recorded on the envelope with the size of the bytes passed in,
                // so no read-back is needed here.
                EnvelopeUtility.EnsureAsset(envelope,
                    EnvelopeRole.Thumbnail,
                    contentType,
                    ext,
                    thumbnailBytes.Length,
                    thumbnailPath);

                // Only null skips the update. An empty string is a value like any other and
                // overwrites the stored fingerprint.
                if (fingerprint != null)
                {
                    envelope.thumbnailFingerprint = fingerprint;
                }

                var envJson = EnvelopeUtility.Serialize(envelope, pretty: true);
                var envBytes = Encoding.UTF8.GetBytes(envJson);
                // A failed envelope save returns false, since the envelope does not record the thumbnail.
                if (!await ldm.AutoSaveBytesAsync(catalogUid, "gameproject", templateEnvelopePath, envBytes))
                {
                    // The thumbnail file stays in storage, but the envelope does not list it, so
                    // the method reports failure.
                    DLogger.LogError(this, $"[CatalogService] SaveCardTemplateThumbnailAsync: thumbnail saved but envelope save failed for {templateEnvelopePath}");
                    return false;
                }

            }
            catch (Exception ex)
            {
                // Exceptions while loading or serializing the envelope are caught here. The
                // thumbnail bytes saved earlier remain in place.
                DLogger.LogError(this, $"[CatalogService] SaveCardTemplateThumbnailAsync: thumbnail saved but envelope update failed for {templateEnvelopePath}: {ex.Message}");
                return false;
            }

            // A null fingerprint is logged as "(none)", which marks a call where the stored
            // fingerprint was left alone.
            DLogger.Log(this, $"[CatalogService] Saved thumbnail for {templateEnvelopePath} ({thumbnailBytes.Length} bytes, fingerprint='{fingerprint ?? "(none)"}')");
            return true;
        }

        /// <summary>
        /// Gets the display name for an envelope from the manifest.
        /// The manifest contains the display names the user sees in the tree.
        /// </summary>
        public async Task<string> GetDisplayNameForEnvelopeAsync(string catalogUid, string envelopePath)
        {
            try
            {
                // An empty or null path returns an empty string, not a file-name fallback.
                if (string.IsNullOrEmpty(envelopePath))
                {
                    return string.Empty;
                }

                // Load manifest to get display name
                var manifest = await GetFolderManifestAsync(catalogUid, null).ConfigureAwait(false);
                // A null manifest, or a manifest with no non-empty name for this path, falls
                // through to the file-name fallback below.
                if (manifest != null)
                {
                    var displayName = GetDisplayNameFromManifest(manifest, envelopePath);
                    if (!string.IsNullOrEmpty(displayName))
                    {
                        return displayName;
                    }
                }

                // Fallback to filename
                return System.IO.Path.GetFileNameWithoutExtension(envelopePath);
            }
            catch
            {
                // Any exception, for example while loading the manifest, gives the same fallback
                // as a missing name. A path such as "folder/Goblin.json" yields "Goblin".
                return System.IO.Path.GetFileNameWithoutExtension(envelopePath);
            }
        }
    }
}
