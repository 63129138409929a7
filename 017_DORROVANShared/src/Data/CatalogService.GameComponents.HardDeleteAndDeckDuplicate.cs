using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using DORROVAN.Shared.Logging;
using DORROVAN.Shared.Models;
using DORROVAN.Shared.Services;
using DORROVAN.Shared.Data.Cache;

namespace DORROVAN.Shared.Data
{
    public partial class CatalogService : IDiagnosticProvider
    {
        #region Asset Delete Helpers

        /// <summary>
        /// PERMANENTLY remove manifest entries AND on-disk files in one call.
        /// For envelope files, every declared asset (except foreign card template
        /// references), the playfield setup timeline sidecar and all thumbnail
        /// candidates are deleted as well.
        /// </summary>
        /// <param name="catalogUid">Catalog that owns the assets.</param>
        /// <param name="catalogType">Catalog type (Games, Boards, Chits, ...).</param>
        /// <param name="assetPaths">Manifest-relative original paths (trash IDs).</param>
        /// <param name="onlyTrashed">When true, only entries currently in the trash
        /// folder are eligible (defensive guard for the empty-trash flow).</param>
        /// <param name="force">Passed to the setup reference check.</param>
        /// <param name="treatPositivelyAbsentDecksAsUnreferenced">Passed to the setup reference scan.</param>
        /// <returns>(deleted count, fresh manifest) — manifest null on failure.</returns>
        public async Task<(int deleted, LibraryFolderManifest? freshManifest)> HardDeleteAssetsAsync(
            string catalogUid, string catalogType,
            IReadOnlyCollection<string> assetPaths, bool onlyTrashed = false,
            bool force = false, bool treatPositivelyAbsentDecksAsUnreferenced = false)
        {
            if (string.IsNullOrEmpty(catalogUid) || assetPaths == null || assetPaths.Count == 0)
                return (0, null);

            var libraryDataManager = GetLibraryDataManager();
            if (libraryDataManager == null)
            {
                DLogger.LogError(this, "[CatalogService] HardDeleteAssetsAsync: LibraryDataManager not available");
                return (0, null);
            }

            var manifest = await GetFolderManifestAsync(catalogUid, catalogType);
            if (manifest?.folderAssets == null)
            {
                DLogger.LogError(this, $"[CatalogService] HardDeleteAssetsAsync: Failed to load manifest for {catalogUid}");
                return (0, null);
            }

            // Check the setup references of every eligible asset before
            // anything is deleted. With onlyTrashed, entries outside the
            // trash folder are not eligible and are skipped here.
            foreach (var id in assetPaths)
            {
                // The onlyTrashed filter here must match the one in the delete loop below.
                // Otherwise an asset could be deleted without its setup references ever being
                // checked.
                if (onlyTrashed && !manifest.folderAssets.Any(a => a.assetPath == id && a.folderUid == "__deleted__"))
                    continue;
                var references = await GetAssetSetupReferencesAsync(catalogUid, id, treatPositivelyAbsentDecksAsUnreferenced);
                // Any single refused asset throws before the delete loop starts, so nothing in the
                // batch is deleted and the manifest is left unchanged.
                references.RequireDeletionAllowed(force);
            }

            // Deletion happens in a second pass so that every reference check passes before the
            // first file is touched.
            int deleted = 0;
            foreach (var id in assetPaths)
            {
                // Filter by trash when requested
                var assetEntry = manifest.folderAssets.FirstOrDefault(fa =>
                    fa != null && fa.assetPath == id && (!onlyTrashed || fa.folderUid == "__deleted__"));
                // Ids with no matching manifest entry, or entries outside the trash when
                // onlyTrashed is set, are skipped and not counted.
                if (assetEntry == null) continue;

                // Delete the actual file on the server. For envelope files,
                // also delete every declared asset from the envelope's assets[],
                // the playfield setup timeline sidecar and the thumbnail
                // candidates. Best-effort: a failure is logged and never
                // blocks the manifest update.
                if (id.EndsWith(".file", StringComparison.OrdinalIgnoreCase))
                {
                    // A failure anywhere in this block skips the remaining file deletes for this
                    // envelope, including the envelope file itself. The manifest entry is still
                    // removed below, so orphaned files can remain on the server.
                    try
                    {
                        var envelopeBytes = await libraryDataManager.RequestBytesAndWaitAsync(catalogUid, id);
                        if (envelopeBytes != null)
                        {
                            var env = EnvelopeUtility.Deserialize(System.Text.Encoding.UTF8.GetString(envelopeBytes));
                            if (env?.assets != null)
                            {
                                // Card templates that this envelope only references
                                // (and does not declare as its own) are preserved.
                                foreach (var rec in env.assets)
                                {
                                    if (rec == null || string.IsNullOrEmpty(rec.storagePath)) continue;
                                    // A card template that this envelope only points at is also
                                    // used by other decks, so deleting it here would break them.
                                    if (SharedTemplateHardDeleteGuard.IsForeignCardTemplateReference(id, rec.role, rec.storagePath))
                                        continue;
                                    await libraryDataManager.DeleteAssetAsync(
                                        catalogUid, catalogType, rec.storagePath);
                                }
                            }
                        }

                        // Only playfield envelopes have a setup timeline sidecar.
                        if (EnvelopePaths.GetEnvelopeType(id) == EnvelopeType.Playfield)
                        {
                            var envId = EnvelopePaths.ExtractEnvelopeId(id);
                            if (!string.IsNullOrEmpty(envId))
                                await libraryDataManager.DeleteAssetAsync(catalogUid, catalogType,
                                    EnvelopePaths.ComposeSetupTimelineSidecarPath(envId));
                        }

                        // Complete thumbnail family.
                        foreach (var thumbCandidate in EnvelopePaths.ComposeThumbnailPathCandidates(
                                     EnvelopePaths.ExtractEnvelopeId(id)))
                        {
                            // Each candidate has its own try block because most candidate paths
                            // will not exist. One missing thumbnail must not abort the rest of the
                            // family or the envelope delete.
                            try
                            {
                                await libraryDataManager.DeleteAssetAsync(catalogUid, catalogType, thumbCandidate);
                            }
                            catch (Exception thumbEx)
                            {
                                DLogger.LogWarning(this,
                                    $"[CatalogService] HardDeleteAssetsAsync: thumbnail delete failed for " +
                                    $"'{thumbCandidate}' (harmless): {thumbEx.Message}");
                            }
                        }

                        // The envelope is deleted last, after the assets it declares. If an
                        // earlier step throws, the envelope is left in place.
                        await libraryDataManager.DeleteAssetAsync(catalogUid, catalogType, id);
                    }
                    catch (Exception ex)
                    {
                        DLogger.LogWarning(this, $"[CatalogService] HardDeleteAssetsAsync: server file delete failed for '{id}': {ex.Message}");
                    }
                }
                else
                {
                    try
                    {
                        await libraryDataManager.DeleteAssetAsync(catalogUid, catalogType, id);
                    }
                    catch (Exception ex)
                    {
                        DLogger.LogWarning(this, $"[CatalogService] HardDeleteAssetsAsync: server file delete failed for '{id}': {ex.Message}");
                    }
                }

                // The entry is removed even when the server file delete failed. The manifest
                // reflects intent, not confirmed file removal.
                manifest.folderAssets.Remove(assetEntry);
                deleted++;
            }

            // When nothing matched, the manifest is not saved, and a null manifest is returned
            // just as for a failure.
            if (deleted == 0)
                return (0, null);

            manifest.ModifiedAt = DateTime.UtcNow;
            if (!await SaveFolderManifestAsync(catalogUid, manifest, catalogType))
            {
                DLogger.LogError(this, "[CatalogService] HardDeleteAssetsAsync: Failed to save manifest after delete");
                // The files are already gone at this point, but the saved manifest still lists
                // them. The caller gets the count with a null manifest and can tell this case
                // apart from an early failure.
                return (deleted, null);
            }

            DLogger.Log(this, $"[CatalogService] HARD-deleted {deleted} asset(s) from {catalogUid}");
            return (deleted, manifest);
        }

        /// <summary>Load manifest + definitions of the deck composers other than the dying deck.</summary>
        private async Task<(List<ScannedDeck> otherDecks, bool allLoaded)> LoadSiblingDecksForSharedTemplateRefcountAsync(
            string catalogUid, string dyingDeckPath)
        {
            var otherDecks = new List<ScannedDeck>();
            LibraryFolderManifest? deckManifest;
            // Every failure path in this method returns allLoaded=false. The caller can then
            // refuse to delete shared templates instead of undercounting the decks that still
            // reference them.
            try
            {
                deckManifest = await GetFolderManifestAsync(catalogUid, "projects");
            }
            catch (Exception ex)
            {
                DLogger.LogWarning(this,
                    $"[CatalogService] HardDeleteDeckWithTemplates: sibling manifest load failed for " +
                    $"'{catalogUid}': {ex.Message}");
                return (otherDecks, false);
            }
            if (deckManifest?.folderAssets == null) return (otherDecks, false);
            foreach (var fa in deckManifest.folderAssets)
            {
                if (fa == null || string.IsNullOrEmpty(fa.assetPath)) continue;
                var path = fa.assetPath;
                // Trashed decks are left out of the sibling set, so templates that only they
                // reference count as unreferenced.
                if (fa.folderUid == "__deleted__") continue;
                // The comparison ignores case here to match the case-insensitive path checks used
                // elsewhere. Differing case must not let the dying deck count itself as a sibling.
                if (string.Equals(path, dyingDeckPath, StringComparison.OrdinalIgnoreCase)) continue;
                if (EnvelopePaths.GetEnvelopeType(path) != EnvelopeType.DeckComposer) continue;
                Models.DeckDefinition? def;
                try
                {
                    def = await LoadDeckDefinitionAsync(catalogUid, path);
                }
                catch (Exception ex)
                {
                    DLogger.LogWarning(this,
                        $"[CatalogService] HardDeleteDeckWithTemplates: sibling deck '{path}' " +
                        $"unreadable: {ex.Message}");
                    // A single unreadable sibling aborts the whole scan instead of being skipped,
                    // because skipping it could hide a template reference.
                    return (otherDecks, false);
                }
                if (def == null)
                {
                    DLogger.LogWarning(this,
                        $"[CatalogService] HardDeleteDeckWithTemplates: sibling deck '{path}' " +
                        $"unreadable — fail closed");
                    return (otherDecks, false);
                }
                // Only readable, live deck-composer siblings are added. Other envelope types in
                // the projects manifest are ignored.
                otherDecks.Add(new ScannedDeck { EnvelopePath = path, Name = def.DeckName, Deck = def });
            }
            return (otherDecks, true);
        }

        /// <summary>
        /// Duplicate a Deck-Composer entity end-to-end: load source envelope,
        /// remap every group id and card id to fresh GUIDs, write the new deck
        /// definition, new envelope, refresh manifest.
        ///
        /// Card templates declared on the envelope (role "cardTemplate"):
        /// - duplicateTemplates=false: the new envelope references the source's
        ///   template paths.
        /// - duplicateTemplates=true: every declared template is duplicated and
        ///   the new deck references the copies; a template that fails to
        ///   duplicate stays shared.
        ///
        /// The thumbnail is copied to a new path. All other declared envelope
        /// assets are remapped through the group/card ID maps and their files
        /// copied to their new paths.
        ///
        /// Returns the new envelope path, or null on any step failing.
        /// </summary>
        public async Task<string?> DuplicateDeckComposerAsync(string catalogUid, string sourceDeckPath, string newName, bool duplicateTemplates = false)
        {
            // Every exception is caught below and turned into a null result. Files already written
            // before the failure, such as the definition or copied assets, are not cleaned up.
            try
            {
                var libraryDataManager = GetLibraryDataManager();
                if (libraryDataManager == null)
                {
                    DLogger.LogError(this, "[CatalogService] DuplicateDeckComposerAsync: LibraryDataManager not available");
                    return null;
                }

                // 1) Load source envelope.
                var sourceEnvBytes = await libraryDataManager.RequestBytesAndWaitAsync(catalogUid, sourceDeckPath);
                if (sourceEnvBytes == null)
                {
                    DLogger.LogError(this, $"[CatalogService] DuplicateDeckComposerAsync: Failed to load source envelope: {sourceDeckPath}");
                    return null;
                }
                var sourceEnvelope = EnvelopeUtility.Deserialize(sourceEnvBytes);
                if (sourceEnvelope?.assets == null)
                {
                    DLogger.LogError(this, "[CatalogService] DuplicateDeckComposerAsync: Failed to parse source envelope");
                    return null;
                }

                // 2) Resolve the deckDefinition storage path from the envelope.
                var sourceDefRole = sourceEnvelope.assets.FirstOrDefault(a =>
                    a != null && string.Equals(a.role, "deckDefinition", StringComparison.OrdinalIgnoreCase));
                if (sourceDefRole == null || string.IsNullOrEmpty(sourceDefRole.storagePath))
                {
                    DLogger.LogError(this, "[CatalogService] DuplicateDeckComposerAsync: Source missing deck definition");
                    return null;
                }
                var sourceDefBytes = await libraryDataManager.RequestBytesAndWaitAsync(catalogUid, sourceDefRole.storagePath);
                // An empty definition is treated as missing because JObject.Parse below would
                // throw on it.
                if (sourceDefBytes == null || sourceDefBytes.Length == 0)
                {
                    DLogger.LogError(this, $"[CatalogService] DuplicateDeckComposerAsync: Failed to load source definition");
                    return null;
                }

                // 3) Generate fresh envelope ID for the new deck.
                var newEnvelopeId = Guid.NewGuid().ToString("N");
                var newEnvelopePath = EnvelopePaths.ComposeDeckComposerEnvelopePath(newEnvelopeId);
                var newDefinitionPath = EnvelopePaths.ComposeDeckDefinitionPath(newEnvelopeId);

                // 4) Get current manifest — needed to generate a unique name.
                var manifest = await libraryDataManager.RequestFolderManifestAndWaitAsync(catalogUid);
                if (manifest?.folderAssets == null)
                {
                    DLogger.LogError(this, $"[CatalogService] DuplicateDeckComposerAsync: Failed to load manifest for {catalogUid}");
                    return null;
                }
                // The unique name is computed against this snapshot of the manifest. A deck added
                // concurrently could still end up with the same name.
                var uniqueName = ValidateAndGenerateUniqueName(manifest, newName, EnvelopePaths.GetEnvelopeExtension(EnvelopeType.DeckComposer));

                // 5) Mutate the definition.
                var defJson = System.Text.Encoding.UTF8.GetString(sourceDefBytes);
                var defObj = Newtonsoft.Json.Linq.JObject.Parse(defJson);

                var groupIdMap = new Dictionary<string, string>(StringComparer.Ordinal);
                var cardGuidMap = new Dictionary<string, string>(StringComparer.Ordinal);

                // This fills both maps with old-to-new id pairs. The maps are used for the
                // definition, for asset paths and for card instance JSON, so all three stay
                // consistent.
                CollectGroupAndCardIds(defObj, groupIdMap, cardGuidMap);

                // Optional full template copy: duplicate each declared
                // cardTemplate asset. Fresh ids go into templateIdMap, which
                // MutateDeckDefForDuplicate uses to rewrite the template
                // references.
                var templateIdMap = new Dictionary<string, string>(StringComparer.Ordinal);
                var newTemplateEnvelopePathByOld = new Dictionary<string, string>(StringComparer.Ordinal);
                if (duplicateTemplates)
                {
                    // The set ignores case, so a template listed twice with differently cased
                    // paths is duplicated only once.
                    var sourceTemplatePaths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                    foreach (var asset in sourceEnvelope.assets)
                    {
                        if (asset != null
                            && string.Equals(asset.role, "cardTemplate",
                                StringComparison.OrdinalIgnoreCase)
                            && !string.IsNullOrEmpty(asset.storagePath))
                        {
                            sourceTemplatePaths.Add(asset.storagePath);
                        }
                    }
                    foreach (var sourceTplPath in sourceTemplatePaths)
                    {
                        var oldTplId = EnvelopePaths.ExtractEnvelopeId(sourceTplPath);
                        if (string.IsNullOrEmpty(oldTplId)) continue;
                        var tplName = await GetDisplayNameForEnvelopeAsync(catalogUid, sourceTplPath);
                        // A template with no display name gets "Template" as its base name, so the
                        // copy is named "Template copy".
                        if (string.IsNullOrEmpty(tplName)) tplName = "Template";
                        var newTplPath = await DuplicateCardTemplateAsync(
                            catalogUid, sourceTplPath, tplName + " copy", false);
                        if (string.IsNullOrEmpty(newTplPath))
                        {
                            DLogger.LogWarning(this,
                                $"[CatalogService] DuplicateDeckComposerAsync: failed to duplicate template " +
                                $"{sourceTplPath} — falling back to share for that one");
                            // When a copy fails, no entry is added to templateIdMap. The
                            // definition and the envelope then keep pointing at the source
                            // template, so the deck stays usable.
                            continue;
                        }
                        var newTplId = EnvelopePaths.ExtractEnvelopeId(newTplPath);
                        if (!string.IsNullOrEmpty(oldTplId) && !string.IsNullOrEmpty(newTplId))
                        {
                            templateIdMap[oldTplId] = newTplId;
                            newTemplateEnvelopePathByOld[sourceTplPath] = newTplPath;
                        }
                    }
                }

                // Template duplication has to finish before this call, so that templateIdMap is
                // complete when the definition is rewritten.
                MutateDeckDefForDuplicate(defObj, uniqueName, newEnvelopeId, groupIdMap, cardGuidMap, templateIdMap);
                var newDefBytes = System.Text.Encoding.UTF8.GetBytes(defObj.ToString(Newtonsoft.Json.Formatting.Indented));

                // The definition is written before the envelope. An envelope is never saved that
                // points at a definition which does not exist.
                if (!await libraryDataManager.CreateBytes(catalogUid, newDefinitionPath, newDefBytes))
                {
                    DLogger.LogError(this, "[CatalogService] DuplicateDeckComposerAsync: Failed to save new definition");
                    return null;
                }

                // 6) Build new envelope.
                var userId = GetCurrentUserId() ?? string.Empty;
                var newEnvelope = EnvelopeUtility.CreateDeckComposerEnvelope(
                    envelopeId: newEnvelopeId,
                    name: uniqueName,
                    definitionPath: newDefinitionPath,
                    byteSize: newDefBytes.Length,
                    createdBy: userId,
                    catalogUid: catalogUid);

                // 7) Carry the optional thumbnail: copy bytes to the new
                //    thumbnail path and declare it on the envelope.
                var sourceSidecarPath = ResolveThumbnailSourcePath(sourceEnvelope);
                if (!string.IsNullOrEmpty(sourceSidecarPath))
                {
                    var sidecarBytes = await libraryDataManager.RequestBytesAndWaitAsync(catalogUid, sourceSidecarPath);
                    if (sidecarBytes != null && sidecarBytes.Length > 0)
                    {
                        // The thumbnail path is derived from both the new id and the bytes, so the
                        // extension follows the actual image content.
                        var newSidecarPath = EnvelopePaths.ComposeThumbnailPath(newEnvelopeId, sidecarBytes);
                        if (await libraryDataManager.CreateBytes(catalogUid, newSidecarPath, sidecarBytes))
                        {
                            var ext = Path.GetExtension(newSidecarPath);
                            EnvelopeUtility.EnsureAsset(
                                newEnvelope,
                                EnvelopeRole.Thumbnail,
                                EnvelopeUtility.ComputeContentTypeFromExt(ext),
                                ext,
                                sidecarBytes.Length,
                                newSidecarPath);
                        }
                    }
                }

                // 8) Walk the source envelope's assets[]:
                //      - skips deckDefinition and thumbnail (handled above)
                //      - declares cardTemplate assets with the shared or the
                //        duplicated template path
                //      - applies the deck's group/card ID remap to the path,
                //        copies the file and re-emits the asset with
                //        role+contentType+ext preserved.
                foreach (var asset in sourceEnvelope.assets)
                {
                    if (asset == null || string.IsNullOrEmpty(asset.storagePath)) continue;
                    var role = asset.role ?? string.Empty;
                    if (string.Equals(role, "deckDefinition", StringComparison.OrdinalIgnoreCase)) continue;
                    if (string.Equals(role, "thumbnail", StringComparison.OrdinalIgnoreCase)) continue;

                    if (string.Equals(role, "cardTemplate", StringComparison.OrdinalIgnoreCase))
                    {
                        // Shared: declare the source's template path verbatim.
                        // Copied: declare the pre-duplicated envelope path instead.
                        var newTplPathForAsset = duplicateTemplates
                            && newTemplateEnvelopePathByOld.TryGetValue(asset.storagePath, out var dupTplPath)
                                ? dupTplPath
                                : asset.storagePath;
                        // Template assets are only declared, never copied here. Any copying
                        // already happened through DuplicateCardTemplateAsync.
                        EnvelopeUtility.EnsureAsset(newEnvelope, EnvelopeRole.CardTemplate, asset.contentType, asset.ext, asset.byteSize, newTplPathForAsset);
                        continue;
                    }

                    // Compose the new path through the group/card ID remap.
                    var newAssetPath = RemapDeckAssetPath(asset.storagePath, groupIdMap, cardGuidMap);
                    // An unchanged path means no group or card id appeared in it. Copying the file
                    // would overwrite the source's own file, so the asset is dropped.
                    if (string.Equals(newAssetPath, asset.storagePath, StringComparison.Ordinal))
                    {
                        // Path remap is a no-op: the asset is not carried over.
                        DLogger.LogWarning(this,
                            $"[CatalogService] DuplicateDeckComposerAsync: skipping asset with no remappable ID in path: {asset.storagePath} (role={asset.role})");
                        continue;
                    }

                    var assetBytes = await libraryDataManager.RequestBytesAndWaitAsync(catalogUid, asset.storagePath);
                    // Empty or missing source assets are dropped with a warning instead of failing
                    // the whole duplicate.
                    if (assetBytes == null || assetBytes.Length == 0)
                    {
                        DLogger.LogWarning(this,
                            $"[CatalogService] DuplicateDeckComposerAsync: failed to load source asset: {asset.storagePath}");
                        continue;
                    }

                    if (asset.storagePath.IndexOf(".cardInstance.json", StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        // Card instance files embed card and template ids in their JSON, so the
                        // contents are rewritten as well as the path. Otherwise the copy would
                        // still point at the source deck's cards.
                        assetBytes = RewriteCardInstanceJson(assetBytes, cardGuidMap, templateIdMap);
                    }

                    if (!await libraryDataManager.CreateBytes(catalogUid, newAssetPath, assetBytes))
                    {
                        DLogger.LogWarning(this,
                            $"[CatalogService] DuplicateDeckComposerAsync: failed to save asset to {newAssetPath}");
                        continue;
                    }

                    var newRole = EnvelopeRoleExtensions.ParseRoleString(asset.role ?? string.Empty);
                    // The declared size comes from the bytes actually written, which can differ
                    // from the source size after the JSON rewrite.
                    EnvelopeUtility.EnsureAsset(newEnvelope, newRole, asset.contentType, asset.ext, assetBytes.Length, newAssetPath);
                }

                // 9) Serialize + write the new envelope with indented JSON.
                var newEnvelopeJson = EnvelopeUtility.Serialize(newEnvelope, pretty: true);
                var newEnvelopeBytes = System.Text.Encoding.UTF8.GetBytes(newEnvelopeJson);
                // The envelope is written after all its assets, so it only declares files that
                // were saved successfully.
                if (!await libraryDataManager.CreateBytes(catalogUid, newEnvelopePath, newEnvelopeBytes))
                {
                    DLogger.LogError(this, "[CatalogService] DuplicateDeckComposerAsync: Failed to save new envelope");
                    return null;
                }

                // 10) Update manifest + invalidate caches for new entry.
                if (!await AddAssetToManifestAsync(libraryDataManager, catalogUid, newEnvelopePath, uniqueName, EnvelopeType.DeckComposer))
                {
                    DLogger.LogError(this, "[CatalogService] DuplicateDeckComposerAsync: Failed to save manifest");
                    return null;
                }

                // A failed cache refresh does not fail the duplicate, because the manifest has
                // already been saved.
                try { libraryDataManager.TriggerFreshRequestsForActiveSubscriptions(RequestType.FolderManifest, catalogUid, ""); }
                catch (Exception ex)
                {
                    DLogger.LogWarning(this, $"[CatalogService] DuplicateDeckComposerAsync: Failed to refresh manifest caches for '{catalogUid}': {ex.Message}");
                }

                // Full-templates duplicate: restamp each copied template's
                // recorded fingerprints to its new envelope.
                if (duplicateTemplates && newTemplateEnvelopePathByOld.Count > 0)
                {
                    // This runs only after the new deck is fully saved, and only for templates
                    // that were actually copied.
                    await RestampDuplicatedTemplateFingerprintsAsync(
                        catalogUid, newTemplateEnvelopePathByOld.Values, false);
                }

                DLogger.Log(this, $"[CatalogService] Duplicated deck composer: {sourceDeckPath} → {newEnvelopePath} ('{uniqueName}'; {groupIdMap.Count} groups, {cardGuidMap.Count} cards, {templateIdMap.Count} templates remapped)");
                return newEnvelopePath;
            }
            catch (Exception ex)
            {
                DLogger.LogError(this, $"[CatalogService] DuplicateDeckComposerAsync error: {ex.Message}");
                return null;
            }
        }

        /// <summary>
        /// Optional callback for rewriting a deck definition.
        /// </summary>
        public Func<string, string, string, Task>? ApplyDeckDefinitionRewrite { get; set; }

        #endregion
    }
}
