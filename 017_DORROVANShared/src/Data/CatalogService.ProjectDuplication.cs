using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using lanrovel.shared.CatalogsMgr.Models;
using DORROVAN.Shared.Logging;
using lanrovel.client.CatalogsMgr;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Diagnostics;
using DlLogger = DORROVAN.Shared.Logging.DLogger;

namespace DORROVAN.Shared.Data
{
    public partial class CatalogService
    {
        #region Project Duplication

        /// <summary>
        /// Duplicate a full game project by name (lanrovel.shared.CatalogsMgr.Models.GameProject copy, includes all assets/widgets).
        /// Copies: folder manifest + all envelopes (with dependency resolution).
        /// </summary>
        public virtual async Task<GameProject> DuplicateGameProjectAsync(string sourceProjectUid, string newName, IProgress<DuplicationProgress> progress = null)
        {
            // Every failure path returns null instead of throwing; callers can only tell success
            // from failure by checking for null.
            Func<Task> rollbackCreatedEntry = null;
            try
            {
                DlLogger.Log(this, $"[DuplicateProject] START: '{sourceProjectUid}' -> '{newName}'");

                // Input and availability checks run before anything is created, so these early
                // returns need no rollback.
                if (string.IsNullOrEmpty(sourceProjectUid) || string.IsNullOrEmpty(newName))
                {
                    DlLogger.LogError(this, "[DuplicateProject] ERROR: sourceProjectUid or newName is null/empty");
                    return null;
                }

                if (!IsAvailable)
                {
                    DlLogger.LogError(this, "[DuplicateProject] ERROR: CatalogService not available");
                    return null;
                }

                var api = GetCatalogApi<GameProject>("projects");
                if (api == null)
                {
                    DlLogger.LogError(this, "[DuplicateProject] ERROR: GameProjects API is null");
                    return null;
                }

                // Copy-phase progress range (prep + per-file copy + verify), captured into the copy
                // steps below; the overall mapping keeps analysis ticks on their own scale.
                IProgress<DuplicationProgress> copyProgress = progress == null ? null : new RangeMappedDuplicationProgress(progress, DuplicationPreparationPercent, DuplicationCopyEndPercent);
                // Continuous analysis progress: shown while envelopes are analyzed serially at the top
                // of CopyEnvelopesWithDependenciesAsync instead of a frozen 10% bar.
                var analysisProgress = new InlineProgress<float>(pct => progress?.Report(new DuplicationProgress { ProgressPercentageOverride = DuplicationPreparationPercent * pct }));

                // [STEP 1] Load source project
                var sourceProject = await api.GetByUid(sourceProjectUid).ConfigureAwait(false);
                if (sourceProject == null)
                {
                    DlLogger.LogError(this, $"[DuplicateProject] ERROR: Source project not found: {sourceProjectUid}");
                    return null;
                }

                // Progress milestones rise in a fixed order: 2, 5, 8, 10, then the thumbnail band
                // up to 15, then the mapped copy range, then 96, 99 and 100. Reordering the steps
                // would make the bar jump backwards.
                progress?.Report(new DuplicationProgress { ProgressPercentageOverride = 2 });

                // [STEP 2] Generate unique name (check local cache for duplicates)
                var uniqueName = await GenerateUniqueCatalogNameAsync(newName).ConfigureAwait(false);
                DlLogger.Log(this, $"[DuplicateProject] Generated unique name: '{uniqueName}'");

                // [STEP 3] Create new catalog entry with unique name
                var projectBuilder = GameProject.NewBuilder()
                    .WithName(uniqueName)
                    .WithDescription(sourceProject.Description ?? "")
                    .WithMinimumPlayers(sourceProject.MinimumPlayers)
                    .WithMaximumPlayers(sourceProject.MaximumPlayers);

                // From here on, every failure path must delete duplicateProject.Uid, or an empty
                // catalog entry is left behind.
                var duplicateProject = await api.Create("DORROVAN", projectBuilder).ConfigureAwait(false);
                if (duplicateProject == null || string.IsNullOrEmpty(duplicateProject.Uid))
                {
                    DlLogger.LogError(this, "[DuplicateProject] ERROR: Failed to create duplicate catalog entry");
                    return null;
                }

                DlLogger.Log(this, $"[DuplicateProject] Created catalog entry: {duplicateProject.Uid}");
                rollbackCreatedEntry = async () => await api.Delete(duplicateProject.Uid).ConfigureAwait(false);
                progress?.Report(new DuplicationProgress { ProgressPercentageOverride = 5 });

                // Register catalog type for path resolution
                var ldm = GetLibraryDataManager();
                if (ldm != null)
                {
                    // Registration happens before any file is written so path resolution for the
                    // new UID resolves as a project.
                    ldm.RegisterNewCatalogType(duplicateProject.Uid, "projects");
                }

                // [STEP 5] Get source manifest (Ground Truth)
                var sourceManifest = await GetFolderManifestAsync(sourceProjectUid).ConfigureAwait(false);
                if (sourceManifest == null)
                {
                    DlLogger.LogError(this, $"[DuplicateProject] ERROR: Failed to load source manifest for {sourceProjectUid}");
                    // Rollback: delete the entry we created
                    DlLogger.LogError(this, $"[DuplicateProject] ROLLBACK: Deleting duplicate project {duplicateProject.Uid}");
                    await api.Delete(duplicateProject.Uid).ConfigureAwait(false);
                    return null;
                }

                DlLogger.Log(this, $"[DuplicateProject] Loaded source manifest: {sourceManifest.folderAssets?.Count ?? 0} assets");
                progress?.Report(new DuplicationProgress { ProgressPercentageOverride = 8 });

                // [STEP 6] Create new destination manifest with copied folder definitions
                var destinationManifest = new LibraryFolderManifest(duplicateProject.Uid);

                // Copy folder definitions with new UIDs
                // Build mapping of old folder UIDs to new folder UIDs
                var folderUidMapping = new Dictionary<string, string>();

                // Folders get fresh UIDs, and parents are rewritten in a second pass because a
                // child can come before its parent in the list.
                if (sourceManifest.folders != null)
                {
                    foreach (var sourceFolder in sourceManifest.folders)
                    {
                        var newFolderUid = Guid.NewGuid().ToString();
                        string thumbnailPath = null;
                        
                        // Update thumbnail path to use new UID if source has one
                        if (!string.IsNullOrEmpty(sourceFolder.Thumbnail))
                        {
                            // The path is built from the new UID so it matches what STEP 6b
                            // writes; the source path is never reused.
                            thumbnailPath = EnvelopePaths.ComposeFolderThumbnailPath(newFolderUid);
                        }
                        
                        var newFolder = new LibraryFolderDefinition
                        {
                            FolderUid = newFolderUid,
                            Name = sourceFolder.Name,
                            ParentFolderUid = sourceFolder.ParentFolderUid, // Will update after all folders are mapped
                            Description = sourceFolder.Description,
                            Color = sourceFolder.Color,
                            Icon = sourceFolder.Icon,
                            Thumbnail = thumbnailPath ?? string.Empty,
                            CreatedAt = DateTime.UtcNow,
                            ModifiedAt = DateTime.UtcNow
                        };
                        
                        // A repeated source FolderUid overwrites the earlier mapping, so children
                        // resolve to the last copy.
                        folderUidMapping[sourceFolder.FolderUid] = newFolder.FolderUid;
                        destinationManifest.folders.Add(newFolder);
                    }
                    
                    // Update parent folder references to point to new UIDs
                    // Also update root-level folder references (e.g., "_dupe001-root")
                    string oldSourceRootUid = sourceProjectUid + "-root";
                    // The project root is not in the folder list, so it is remapped by its "-root"
                    // suffix convention rather than through the mapping.
                    string newDestRootUid = duplicateProject.Uid + "-root";
                    
                    foreach (var folder in destinationManifest.folders)
                    {
                        if (!string.IsNullOrEmpty(folder.ParentFolderUid))
                        {
                            // Check if this is a reference to the source project root folder
                            if (folder.ParentFolderUid == oldSourceRootUid)
                            {
                                folder.ParentFolderUid = newDestRootUid;
                            }
                            // Update other folder references using the mapping
                            else if (folderUidMapping.ContainsKey(folder.ParentFolderUid))
                            {
                                folder.ParentFolderUid = folderUidMapping[folder.ParentFolderUid];
                            }
                        }
                    }
                    
                    DlLogger.Log(this, $"[DuplicateProject] Copied {destinationManifest.folders.Count} folder definitions");
                }

                // Save manifest to ensure folder hierarchy is preserved during duplication
                bool manifestSaved = await SaveFolderManifestAsync(duplicateProject.Uid, destinationManifest, "gameproject").ConfigureAwait(false);
                if (!manifestSaved)
                {
                    DlLogger.LogError(this, $"[DuplicateProject] ERROR: Failed to create initial manifest");
                    DlLogger.LogError(this, $"[DuplicateProject] ROLLBACK: Deleting duplicate project {duplicateProject.Uid}");
                    await api.Delete(duplicateProject.Uid).ConfigureAwait(false);
                    return null;
                }

                progress?.Report(new DuplicationProgress { ProgressPercentageOverride = 10 });

                // [STEP 6b] Copy folder thumbnails BEFORE closing the staging catalog. Thumbnails live
                // as AssetPackService files in the source project staging, so this must run while that
                // catalog is still open — it cannot be deferred to the verification stage. The folder
                // AAD picker reads folders.json + thumbnail from the project the browser is viewing
                // (the duplicate), so missing thumbnails here showed as broken-image placeholders.
                if (sourceManifest.folders != null && ldm != null)
                {
                    int folderIndex = 0;
                    foreach (var sourceFolder in sourceManifest.folders)
                    {
                        // Thumbnail copy fills the 10-15% band; folderIndex counts every folder,
                        // including ones skipped below, so the bar still reaches near 15. Example:
                        // 4 folders report 10, 11.25, 12.5, 13.75. The Count divisor is never zero
                        // because the loop only runs when the list has items.
                        progress?.Report(new DuplicationProgress { ProgressPercentageOverride = 10 + (5f * folderIndex / sourceManifest.folders.Count) });
                        folderIndex++;

                        if (string.IsNullOrEmpty(sourceFolder.Thumbnail))
                        {
                            continue;
                        }

                        // A folder missing from the mapping is skipped silently; the new UID must
                        // come from the mapping so the path matches the Thumbnail written into the
                        // destination manifest above.
                        string newFolderUid = folderUidMapping.TryGetValue(sourceFolder.FolderUid, out var mappedUid) ? mappedUid : null;
                        if (string.IsNullOrEmpty(newFolderUid))
                        {
                            continue;
                        }

                        string newThumbnailPath = EnvelopePaths.ComposeFolderThumbnailPath(newFolderUid);
                        try
                        {
                            // Both the load and the save run through retry helpers; the log
                            // wording "after 3 attempt(s)" assumes their attempt count, so keep
                            // the two in step if the retry count changes.
                            byte[] thumbBytes = await LoadCopySourceBytesWithRetryAsync(
                                () => ldm.RequestBytesAndWaitAsync(sourceProjectUid, sourceFolder.Thumbnail)).ConfigureAwait(false);
                            // Empty or null bytes are treated as a dangling reference and only
                            // warned about, so a folder whose thumbnail is unreadable still keeps
                            // its composed Thumbnail path in the manifest.
                            if (thumbBytes != null && thumbBytes.Length > 0)
                            {
                                bool ok = await WriteCopiedBytesWithRetryAsync(
                                    () => ldm.CreateBytes(duplicateProject.Uid, newThumbnailPath, thumbBytes)).ConfigureAwait(false);
                                if (!ok)
                                {
                                    DlLogger.LogError(this, $"[DuplicateProject] Failed to copy folder thumbnail after 3 attempt(s): {newThumbnailPath}");
                                }
                            }
                            else
                            {
                                DlLogger.LogWarning(this, $"[DuplicateProject] Could not read folder thumbnail after 3 attempt(s) (missing/dangling?): {sourceFolder.Thumbnail}");
                            }
                        }
                        catch (Exception thumbEx)
                        {
                            DlLogger.LogWarning(this, $"[DuplicateProject] Could not copy folder thumbnail: {thumbEx.Message}");
                        }
                    }
                }

                // [STEP 7] Copy all project files (envelopes with dependency resolution)
                List<LibraryFolderAsset> foldersAssets = sourceManifest.folderAssets;
                // Entries whose folderUid is "__deleted__" are excluded so soft-deleted assets are
                // not carried into the duplicate; null entries are skipped rather than throwing. A
                // null folderAssets list yields an empty list.
                var envelopeList = foldersAssets?.Where(fa => fa != null && fa.folderUid != "__deleted__").Select(fa => fa.assetPath).ToList() ?? new List<string>();
                if (envelopeList == null)
                {
                    envelopeList = new List<string>();
                }

                DlLogger.Log(this, $"[DuplicateProject] Found {envelopeList.Count} envelopes to copy");

                // Certificate provenance: stamp the start time now (first mutation of the duplicate).
                string duplicationStartedAt = DateTime.UtcNow.ToString("o");
                var diagnostics = new DuplicationDiagnostics();

                // Pass sourceManifest to copy AssetUse metadata, folderUidMapping for folder UID translation, and diagnostics for file count tracking.
                // analysisProgress surfaces the serial analysis phase.
                var copiedEnvelopePaths = await CopyEnvelopesWithDependenciesAsync(envelopeList, sourceProjectUid, duplicateProject.Uid, null, copyProgress, sourceManifest, folderUidMapping, diagnostics, analysisProgress).ConfigureAwait(false);
                
                // An empty result counts as failure, so a source project with no live envelopes
                // cannot be duplicated and its new catalog entry is deleted.
                if (copiedEnvelopePaths == null || copiedEnvelopePaths.Count == 0)
                {
                    DlLogger.LogError(this, $"[DuplicateProject] ERROR: Failed to copy project files");
                    // Rollback: delete the entry we created
                    DlLogger.LogError(this, $"[DuplicateProject] ROLLBACK: Deleting duplicate project {duplicateProject.Uid}");
                    await api.Delete(duplicateProject.Uid).ConfigureAwait(false);
                    return null;
                }

                DlLogger.Log(this, $"[DuplicateProject] Successfully copied {copiedEnvelopePaths.Count} envelopes");

                // A component chain we could not classify (unknown *Comp class) may have been skipped
                // wholesale, which can orphan child envelopes present in the source manifest. Abort
                // cleanly rather than leaving a silently-incomplete duplicate: tear down what was
                // copied (same rollback as a total copy failure) and report the types involved.
                string uncopyable = DescribeUncopyableComponents(diagnostics.UnclassifiedEnvelopePaths);
                if (uncopyable != null)
                {
                    DlLogger.LogError(this, $"[DuplicateProject] ABORT: {uncopyable}");
                    DlLogger.LogError(this, $"[DuplicateProject] ROLLBACK: Deleting duplicate project {duplicateProject.Uid}");
                    await api.Delete(duplicateProject.Uid).ConfigureAwait(false);
                    // The abort is reported as 100% with a summary so the progress UI closes
                    // instead of stalling at the copy percentage.
                    progress?.Report(new DuplicationProgress
                    {
                        CurrentAssetName = "Duplication aborted",
                        ProgressPercentageOverride = 100,
                        CompletionSummary = new List<string>
                        {
                            $"Could not duplicate '{sourceProject.Name}'.",
                            uncopyable
                        }
                    });
                    return null;
                }

                // [STEP 7b] Project root singletons (Play 2D "Logo"/"Wrapper"): the manifest only
                // lists AssetUse descendants, so they must be copied explicitly or every duplicate
                // ships without a play wrapper.
                progress?.Report(new DuplicationProgress { CurrentAssetName = "Copying project settings...", ProgressPercentageOverride = 96 });
                // Singletons are copied after the envelope pass so a failed envelope copy rolls
                // back before any of them are written.
                foreach (string singletonFileName in ProjectRootSingletonFileNames)
                {
                    await CopyProjectRootSingletonAsync(singletonFileName, sourceProjectUid, duplicateProject.Uid, diagnostics, ldm, true).ConfigureAwait(false);
                }

                // [STEP 7d] Play 2D widget logos are AssetPackService ZIPs the dependency walk never reaches.
                await CopyPlay2dWidgetAssetsAsync(sourceProjectUid, duplicateProject.Uid, diagnostics, ldm).ConfigureAwait(false);

                // [STEP 7c] Project cover thumbnail (catalog-entry .dat + background-job slots):
                // an image loss, not a gameplay one, but the duplicate otherwise loses its image.
                // Generated time-based covers differ per rebuild; regenerate on the destination.
                await CopyProjectCoverAsync(sourceProjectUid, duplicateProject.Uid, diagnostics, ldm).ConfigureAwait(false);

                // [STEP 8] Verify all files and re-list assets
                // Run repeatedly until no more missing files are found (or max iterations reached)
                int retryIterations = 0;
                // Both lists start empty so the summary and certificate still work when
                // verification is skipped or throws.
                var finalMissingFiles = new List<string>();
                var allResubmittedFiles = new List<string>();
                
                try
                {
                    // Get the assets API to re-register files
                    var assetsApi = api.GetAssetsApi();
                    // Verification needs the counters filled in by the copy pass; without them it
                    // is skipped and the summary reports every file as confirmed.
                    if (assetsApi != null && diagnostics.Counters != null)
                    {
                        (retryIterations, finalMissingFiles, allResubmittedFiles) = await VerifyAndRetryMissingFilesAsync(
                            duplicateProject.Uid, assetsApi, diagnostics, progress).ConfigureAwait(false);
                    }
                }
                catch (Exception verifyEx)
                {
                    DlLogger.LogError(this, $"[DuplicateProject] Verification/retry error: {verifyEx.Message}");
                }

                // [STEP 8b] Save duplication certificate while all sources are still accessible.
                progress?.Report(new DuplicationProgress { CurrentAssetName = "Saving duplication certificate...", ProgressPercentageOverride = 99 });
                // The certificate is written before the retry buffer is cleared, because it
                // records the resubmitted and missing lists.
                await SaveDuplicationCertificateAsync(
                    sourceProjectUid, duplicateProject.Uid,
                    sourceProject.Name, uniqueName,
                    duplicationStartedAt,
                    retryIterations, allResubmittedFiles, finalMissingFiles,
                    diagnostics, api, ldm).ConfigureAwait(false);

                // [STEP 9] Clear the retry buffer
                diagnostics.Counters?.RetryBuffer?.Clear();

                // [STEP 9b] Repair detection (Phase 2 — warning only).
                // Two orthogonal invariants must both hold for a usable destination:
                //  (A) every asset_* file the catalog advertises has a folder placement (a "repair"
                //      candidate if not), and (B) every placement references an existing folder
                //      (do nothing; the AAD projects against the valid folders). If folders.json is
                //      non-conformant it means the entire initial manifest was lost (e.g. an
                //      intra-operation reload overwrote the saved folders with the engine's),
                //      leaving the destination with a default single Assets folder only.
                // Repair itself is deferred to a legacy-project migration step; for now we surface
                // the issue in the logs so it is identifiable in support reports without changing
                // the duplication path's runtime behavior here.
                try
                {
                    var assetsApiForRepair = api.GetAssetsApi();
                    lanrovel.shared.CatalogsMgr.Models.CatalogManifest assetManifest = null;
                    if (assetsApiForRepair != null)
                    {
                        assetManifest = await assetsApiForRepair.GetAssetsCollection(duplicateProject.Uid).ConfigureAwait(false);
                    }
                    var folderManifestForRepair = await GetFolderManifestAsync(duplicateProject.Uid).ConfigureAwait(false);
                    // Repair detection only logs; a positive delta never alters the returned
                    // project.
                    if (assetManifest != null && folderManifestForRepair != null)
                    {
                        int repairDelta = GetGameProjectFolderRepairDelta(assetManifest, folderManifestForRepair, duplicateProject.Uid);
                        if (repairDelta > 0)
                        {
                            DlLogger.LogWarning(this, $"[DuplicateProject] FOLDER MANIFEST ISSUE: {repairDelta} issue(s) in '{uniqueName}' ({duplicateProject.Uid})");
                        }
                    }
                }
                catch (Exception repairEx)
                {
                    DlLogger.LogWarning(this, $"[DuplicateProject] Repair detection failed: {repairEx.Message}");
                }

                // [STEP 10] Re-stamp every copied envelope's source-of-truth template fingerprints
                // from its own serialized class and RESAVE the envelope whenever a stamp changed —
                // a stale stamp is what makes the project designer's tolerant loader enable the
                // LOSSY re-marshal path on an otherwise byte-faithful copy ("[PD] ... loaded with
                // data the designer cannot encode" on first load), and persisting the refreshed
                // stamps makes every later open take the VERBATIM path (designer #220). Also a
                // NON-CRITICAL "folderLibraryType" repair (always null after duplication; the designer
                // re-derives from the TYPE). Failures: stamps are idempotently recoverable on every
                // project save, so a failure here must never fail the whole duplication.
                try
                {
                    // Restamping runs after verification so it works on the files that actually
                    // landed at the destination.
                    await RestampDuplicatedTemplateFingerprintsAsync(duplicateProject.Uid, copiedEnvelopePaths, true).ConfigureAwait(false);
                }
                catch (Exception restampEx)
                {
                    DlLogger.LogWarning(this, $"[DuplicateProject] Template fingerprint re-stamp non-critical error: {restampEx.Message}");
                }

                // Persist the duplicate's catalog header (folder UIDs + refreshed template stamps) to the
                // master header cache. RestampDuplicatedTemplateFingerprintsAsync rewrites the header via
                // the engine API, but nothing re-read it back into m_CatalogHeaderCache — so the cache
                // would otherwise hold the thin, pre-restamp header from the original cache fill.
                try
                {
                    // This reload must follow the restamp; otherwise the header cache keeps the
                    // pre-restamp header.
                    if (m_DataManager != null)
                    {
                        await m_DataManager.LoadCatalogHeadersAsync(RequestPriority.High).ConfigureAwait(false);
                    }
                }
                catch (Exception cacheEx)
                {
                    DlLogger.LogWarning(this, $"[DuplicateProject] Cache reload non-critical error: {cacheEx.Message}");
                }

                // [STEP 11] Build completion summary
                var completionSummary = new List<string>();
                completionSummary.Add($"Duplicated '{sourceProject.Name}' to '{uniqueName}'");
                if (allResubmittedFiles.Count > 0)
                {
                    completionSummary.Add($"{allResubmittedFiles.Count} file(s) required resubmission");
                }
                if (finalMissingFiles.Count > 0)
                {
                    completionSummary.Add($"{finalMissingFiles.Count} file(s) still missing after {retryIterations} verification pass(es)");
                }
                else
                {
                    completionSummary.Add("All files confirmed at destination");
                }

                progress?.Report(new DuplicationProgress { CurrentAssetName = "Complete", ProgressPercentageOverride = 100, CompletionSummary = completionSummary });
                // Headers are announced as changed only on the success path, after the cache
                // reload, so listeners read the refreshed entry.
                NotifyCatalogHeadersChanged();
                DlLogger.Log(this, $"[DuplicateProject] SUCCESS: '{uniqueName}' ({duplicateProject.Uid})");

                return duplicateProject;
            }
            catch (Exception ex)
            {
                // Any unexpected exception deletes a catalog entry created before the throw,
                // then returns null.
                DlLogger.LogError(this, $"[DuplicateProject] FATAL: {ex.Message}\n{ex.StackTrace}");
                if (rollbackCreatedEntry != null)
                {
                    try
                    {
                        await rollbackCreatedEntry().ConfigureAwait(false);
                    }
                    catch (Exception rollbackEx)
                    {
                        DlLogger.LogError(this, $"[DuplicateProject] ROLLBACK failed: {rollbackEx.Message}");
                    }
                }
                return null;
            }
        }

        /// <summary>
        /// Returns <paramref name="baseName"/> if no catalog uses it yet (case-insensitive), otherwise
        /// "baseName (n)" with the first free n. Optionally only catalogs of <paramref name="catalogTypeFilter"/> are considered.
        /// </summary>
        public async Task<string> GenerateUniqueCatalogNameAsync(string baseName, string catalogTypeFilter = null)
        {
            // Null or empty names fall back to "Untitled" before the uniqueness check.
            if (string.IsNullOrEmpty(baseName))
            {
                baseName = "Untitled";
            }

            try
            {
                if (m_DataManager == null)
                {
                    // With no data manager or no headers, baseName is returned unchanged and no
                    // uniqueness check is done.
                    return baseName;
                }

                var headers = await m_DataManager.LoadCatalogHeadersAsync(RequestPriority.High).ConfigureAwait(false);
                if (headers == null || headers.Count == 0)
                {
                    return baseName;
                }

                // Headers with an empty name are ignored; the type filter compares
                // case-insensitively.
                IEnumerable<CatalogHeaderInfo> candidates = headers.Where(h => !string.IsNullOrEmpty(h.Name));
                if (!string.IsNullOrEmpty(catalogTypeFilter))
                {
                    candidates = candidates.Where(h => string.Equals(h.Type, catalogTypeFilter, StringComparison.OrdinalIgnoreCase));
                }

                var existingNames = candidates.Select(h => h.Name).ToList();
                if (!existingNames.Any(name => string.Equals(name, baseName, StringComparison.OrdinalIgnoreCase)))
                {
                    return baseName;
                }

                // Suffixes start at 1 and the first free one wins. Example: if "Map" and "Map (1)"
                // exist, the result is "Map (2)". Gaps are filled, so with "Map" and "Map (2)" the
                // result is "Map (1)".
                int suffix = 1;
                string uniqueName;
                do
                {
                    uniqueName = $"{baseName} ({suffix})";
                    suffix++;
                }
                while (existingNames.Any(name => string.Equals(name, uniqueName, StringComparison.OrdinalIgnoreCase)));

                return uniqueName;
            }
            catch (Exception ex)
            {
                // On error the unchecked baseName is returned, which can collide with an existing
                // catalog.
                DlLogger.LogError(this, $"[DuplicateProject] GenerateUniqueCatalogNameAsync error: {ex.Message}");
                return baseName;
            }
        }

        /// <summary>Wording used when a duplicate cannot be trusted because it omitted whole component chains (see the ABORT in <see cref="DuplicateGameProjectAsync"/>).</summary>
        internal static string DescribeUncopyableComponents(IReadOnlyList<string> unclassifiedEnvelopePaths)
        {
            // Null or empty input returns null, which the caller treats as "nothing uncopyable".
            if (unclassifiedEnvelopePaths == null || unclassifiedEnvelopePaths.Count == 0)
            {
                return null;
            }

            // Every path is listed in the message, so a long list makes a long summary line.
            return $"{unclassifiedEnvelopePaths.Count} component(s) use a file type this version "
                + "cannot copy, so the duplicate would be incomplete: "
                + string.Join(", ", unclassifiedEnvelopePaths);
        }

        #endregion
    }
}
