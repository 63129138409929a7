/*
 * Copies a set of envelopes from one catalog into another in dependency order, then registers the
 * copies in the target folder manifest. CopyEnvelopesWithDependenciesAsync gets the envelopes
 * grouped into levels 1 to 3 from AnalyzeDependenciesAsync. It estimates the total number of asset
 * files, using two per simple level 1 envelope plus a per-envelope count from
 * PreAnalyzeComplexEnvelopesForAssetCountAsync. It then copies each level in parallel through
 * CopyEnvelopeWithConcurrencyAsync, and every level's tasks finish before the next level starts. A
 * single SharedCopyCounters instance and a concurrent GUID translation dictionary are handed to
 * every copy; the counters drive progress reports and hold the metadata cache that
 * UpdateManifestForCopiedEnvelopesAsync turns into entries for AddAssetsToManifestAsync. Errors
 * are logged and surface as null or false rather than as exceptions.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using DORROVAN.Shared.Logging;
using Newtonsoft.Json.Linq;

namespace DORROVAN.Shared.Data
{
#region Duplication (Unified — V5 + V4 + V2 fallback)

    public partial class CatalogService
    {
        /// <summary>
        /// Fraction of the preparation progress at which the asset-count pre-analysis begins.
        /// Pre-analysis reports from 0.85 up to just under 1.0, and the caller reports exactly 1
        /// once it returns.
        /// </summary>
        private const float PrepAssetCountStart = 0.85f;

        /// <summary>
        /// Returns the new envelope paths in the target catalog. It returns null when there is no
        /// input, when dependency analysis fails, or when any exception escapes. A single envelope
        /// that fails to copy is logged and left out, so a non-null list can be shorter than the
        /// analysed set. A failed manifest update is also only logged and does not change the
        /// return value.
        /// </summary>
        public async Task<List<string>> CopyEnvelopesWithDependenciesAsync(
            List<string> sourceEnvelopePaths,
            string sourceCatalogUid,
            string targetCatalogUid,
            string targetFolderUid = null,
            IProgress<DuplicationProgress> progress = null,
            LibraryFolderManifest sourceManifest = null,
            Dictionary<string, string> folderUidMapping = null,
            DuplicationDiagnostics diagnostics = null,
            IProgress<float> preparationProgress = null)
        {
            try
            {
                // Null and empty input both yield null rather than an empty list, so callers must
                // treat null as failure.
                if (sourceEnvelopePaths == null || sourceEnvelopePaths.Count == 0)
                {
                    DLogger.LogError(this, "[CatalogService] No source envelopes provided");
                    return null;
                }

                DLogger.Log(this,
                    $"[CatalogService] CopyEnvelopesWithDependenciesAsync: Copying {sourceEnvelopePaths.Count} envelopes");

                // Concurrent because every parallel copy task shares this one dictionary.
                // Translations added by an earlier level are already in place before any later
                // level starts.
                var guidTranslations = new ConcurrentDictionary<string, string>();
                // When diagnostics are supplied, the analysis writes into the caller's list so the
                // unclassified paths stay visible afterwards; otherwise a throwaway list absorbs
                // them.
                var unclassifiedEnvelopePaths = diagnostics?.UnclassifiedEnvelopePaths ?? new List<string>();

                // Analyze dependencies before copying
                var leveledDependencies = await AnalyzeDependenciesAsync(
                    sourceEnvelopePaths,
                    sourceCatalogUid,
                    guidTranslations,
                    unclassifiedEnvelopePaths,
                    preparationProgress);

                if (leveledDependencies == null)
                {
                    DLogger.LogError(this, "[CatalogService] Failed to analyze dependencies");
                    return null;
                }

                // Count the envelopes across all levels
                int totalEnvelopes = 0;
                foreach (var level in leveledDependencies)
                {
                    totalEnvelopes += level.Value.Count;
                }

                // Two-pass progress: Level 1 Images/Symbols are SIMPLE (2 files each);
                // deckrelease envelopes are complex and need pre-analysis
                int level1SimpleEnvelopes = 0;
                int level1ComplexEnvelopes = 0;
                // Level 1 is split by a substring test on the path. For example, 10 level 1 paths
                // of which 3 contain ".deckrelease." give 7 simple envelopes (an estimate of 14
                // files) and 3 complex ones that get pre-analysed.
                if (leveledDependencies.ContainsKey(1))
                {
                    foreach (var path in leveledDependencies[1])
                    {
                        if (path.Contains(".deckrelease."))
                        {
                            level1ComplexEnvelopes++;
                        }
                        else
                        {
                            level1SimpleEnvelopes++;
                        }
                    }
                }

                // Level 1 simple envelopes have deterministic 2 files each (1 JSON + 1 asset)
                int level1SimpleEstimate = level1SimpleEnvelopes * 2;

                DLogger.Log(this,
                    $"[CatalogService] Level 1: {level1SimpleEnvelopes} simple envelopes (estimated {level1SimpleEstimate}), {level1ComplexEnvelopes} deckrelease envelopes (will pre-analyze)");

                // Pass 2: Pre-analyze Level 2 and Level 3 envelopes to get precise asset counts
                // also pre-analyze deckrelease envelopes in Level 1
                int preAnalyzedAssetFiles =
                    await PreAnalyzeComplexEnvelopesForAssetCountAsync(leveledDependencies, sourceCatalogUid, preparationProgress);

                // Pre-analysis stops just short of 1.0, so this closes the preparation phase
                // explicitly.
                preparationProgress?.Report(1f); // 0.85 + 0.15 = 100% of the "Preparing" phase

                // The total is the denominator for copy progress, for example 14 estimated plus 40
                // pre-analysed gives 54. The estimate and the actual copied count can differ,
                // because simple envelopes are assumed to have exactly two files.
                int totalAssetFiles = level1SimpleEstimate + preAnalyzedAssetFiles;

                DLogger.Log(this,
                    $"[CatalogService] Pre-analysis complete: {totalAssetFiles} total asset files to copy (Level 1 simple estimated: {level1SimpleEstimate}, pre-analyzed: {preAnalyzedAssetFiles})");

                // Process each level in order, copying envelopes and assets
                var copiedEnvelopePaths = new List<string>();
                // Envelope IDs are compared without regard to case. The set is filled only after
                // each level's tasks complete, so it skips an ID that a previous level has already
                // copied.
                var copiedEnvelopeGuids = new HashSet<string>(StringComparer.OrdinalIgnoreCase); // Track copied GUIDs to prevent duplicates
                var overallStopwatch = System.Diagnostics.Stopwatch.StartNew();

                // Concurrent envelope copying within each dependency level.
                // This semaphore limits how many CopyEnvelopeWithNewGuidAsync() calls run at once.
                const int MaxParallelEnvelopeCopies = 8;
                // One semaphore serves all three levels, so at most 8 copies are in flight at any
                // moment. Each level's tasks are created immediately, but their work waits here
                // for a slot.
                SemaphoreSlim copySemaphore = new SemaphoreSlim(MaxParallelEnvelopeCopies);
                DLogger.Log(this, $"[CatalogService] Parallel envelope copy concurrency: {MaxParallelEnvelopeCopies}");

                // Shared by every copy task. It carries the asset total and the stopwatch used for
                // progress, and it collects the per-envelope metadata that the manifest step reads
                // later.
                var counters = new SharedCopyCounters
                {
                    TotalAssetFiles = totalAssetFiles,
                    Stopwatch = overallStopwatch,
                };

                var ldm = GetLibraryDataManager();
                if (ldm != null)
                {
                    // Matches the target catalog's save concurrency to the copy parallelism. The
                    // finally block below restores it even when a copy throws.
                    ldm.SetSaveConcurrency(targetCatalogUid, MaxParallelEnvelopeCopies);
                }

                try
                {
                    // Level 1: Images and Symbols (sent in parallel)
                    if (leveledDependencies.ContainsKey(1) && leveledDependencies[1].Count > 0)
                    {
                        DLogger.Log(this,
                            $"[CatalogService] Copying {leveledDependencies[1].Count} Level 1 envelopes (Images/Symbols) in parallel");
                        var level1Tasks = new List<Task<(EnvelopeCopyResult, string)>>();
                        foreach (var envelopePath in leveledDependencies[1])
                        {
                            // The ID comes from the source path, so it can be compared with the
                            // IDs recorded from earlier levels.
                            string envelopeId = EnvelopePaths.ExtractEnvelopeId(envelopePath);
                            if (copiedEnvelopeGuids.Contains(envelopeId))
                            {
                                DLogger.Log(this,
                                    $"[CatalogService] Skipping already copied envelope: {envelopePath}");
                                continue;
                            }

                            var envelopePathCopy = envelopePath;
                            // Only the task is created here; the semaphore controls when its copy
                            // actually runs.
                            level1Tasks.Add(CopyEnvelopeWithConcurrencyAsync(copySemaphore, envelopePathCopy, sourceCatalogUid,
                                targetCatalogUid, guidTranslations, progress, counters, sourceManifest));
                        }

                        // Wait for all Level 1 envelopes to complete
                        var level1Results = await Task.WhenAll(level1Tasks).ConfigureAwait(false);
                        // Task.WhenAll returns results in task order, so the copied paths keep the
                        // level's input order. A null result means that envelope failed; it is
                        // logged and the remaining envelopes still count.
                        foreach ((EnvelopeCopyResult Result, string EnvelopePath) result in level1Results)
                        {
                            if (result.Result != null)
                            {
                                copiedEnvelopePaths.Add(result.Result.NewEnvelopePath);
                                // The ID comes from the source path, not the new path, so it
                                // matches what later levels check before they copy.
                                string envelopeId = EnvelopePaths.ExtractEnvelopeId(result.EnvelopePath);
                                if (!string.IsNullOrEmpty(envelopeId))
                                {
                                    // An empty ID is not recorded, so such an envelope is never
                                    // skipped later.
                                    copiedEnvelopeGuids.Add(envelopeId);
                                }
                            }
                            else
                            {
                                DLogger.LogError(this,
                                    $"[CatalogService] Failed to copy Level 1 envelope: {result.EnvelopePath}");
                            }
                        }
                    }

                    // Level 2: Card templates
                    if (leveledDependencies.ContainsKey(2) && leveledDependencies[2].Count > 0)
                    {
                        DLogger.Log(this,
                            $"[CatalogService] Copying {leveledDependencies[2].Count} Level 2 envelopes (CardTemplates) in parallel");
                        var level2Tasks = new List<Task<(EnvelopeCopyResult, string)>>();
                        foreach (var envelopePath in leveledDependencies[2])
                        {
                            // Check if this envelope was already copied
                            string envelopeId = EnvelopePaths.ExtractEnvelopeId(envelopePath);
                            // Same skip rule as level 1; it applies to any envelope copied by
                            // level 1.
                            if (copiedEnvelopeGuids.Contains(envelopeId))
                            {
                                DLogger.Log(this,
                                    $"[CatalogService] Skipping already copied envelope: {envelopePath}");
                                continue;
                            }

                            var envelopePathCopy = envelopePath;
                            level2Tasks.Add(CopyEnvelopeWithConcurrencyAsync(copySemaphore, envelopePathCopy, sourceCatalogUid,
                                targetCatalogUid, guidTranslations, progress, counters, sourceManifest));
                        }

                        // Wait for all Level 2 envelopes to complete
                        var level2Results = await Task.WhenAll(level2Tasks).ConfigureAwait(false);
                        foreach ((EnvelopeCopyResult Result, string EnvelopePath) result in level2Results)
                        {
                            if (result.Result != null)
                            {
                                // Level 2 additionally logs the bytes and asset file count of each
                                // copied envelope.
                                copiedEnvelopePaths.Add(result.Result.NewEnvelopePath);
                                string envelopeId = EnvelopePaths.ExtractEnvelopeId(result.EnvelopePath);
                                if (!string.IsNullOrEmpty(envelopeId))
                                {
                                    copiedEnvelopeGuids.Add(envelopeId);
                                }
                                DLogger.Log(this,
                                    $"[CatalogService] Level 2: BytesCopied={result.Result.BytesCopied}, AssetFilesCopied={result.Result.AssetFilesCopied}");
                            }
                            else
                            {
                                DLogger.LogError(this,
                                    $"[CatalogService] Failed to copy Level 2 envelope: {result.EnvelopePath}");
                            }
                        }
                    }

                    // Level 3: Deck composers
                    if (leveledDependencies.ContainsKey(3) && leveledDependencies[3].Count > 0)
                    {
                        DLogger.Log(this,
                            $"[CatalogService] Copying {leveledDependencies[3].Count} Level 3 envelopes (DeckComposers) in parallel");
                        var level3Tasks = new List<Task<(EnvelopeCopyResult, string)>>();
                        foreach (var envelopePath in leveledDependencies[3])
                        {
                            // Check if this envelope was already copied
                            string envelopeId = EnvelopePaths.ExtractEnvelopeId(envelopePath);
                            // Skips IDs already copied by level 1 or level 2.
                            if (copiedEnvelopeGuids.Contains(envelopeId))
                            {
                                DLogger.Log(this,
                                    $"[CatalogService] Skipping already copied envelope: {envelopePath}");
                                continue;
                            }

                            var envelopePathCopy = envelopePath;
                            level3Tasks.Add(CopyEnvelopeWithConcurrencyAsync(copySemaphore, envelopePathCopy, sourceCatalogUid,
                                targetCatalogUid, guidTranslations, progress, counters, sourceManifest));
                        }

                        // Wait for all Level 3 envelopes to complete
                        var level3Results = await Task.WhenAll(level3Tasks).ConfigureAwait(false);
                        foreach ((EnvelopeCopyResult Result, string EnvelopePath) result in level3Results)
                        {
                            if (result.Result != null)
                            {
                                copiedEnvelopePaths.Add(result.Result.NewEnvelopePath);
                                string envelopeId = EnvelopePaths.ExtractEnvelopeId(result.EnvelopePath);
                                if (!string.IsNullOrEmpty(envelopeId))
                                {
                                    copiedEnvelopeGuids.Add(envelopeId);
                                }
                            }
                            else
                            {
                                DLogger.LogError(this,
                                    $"[CatalogService] Failed to copy Level 3 envelope: {result.EnvelopePath}");
                            }
                        }
                    }

                    // The reported count covers successful copies only; failures were logged per
                    // envelope above.
                    DLogger.Log(this,
                        $"[CatalogService] Successfully copied {copiedEnvelopePaths.Count} envelopes");

                    // Progress is pinned at 97% while the manifest is written, so 100% is only
                    // shown after registration has been attempted.
                    progress?.Report(new DuplicationProgress
                    {
                        CurrentAsset = counters.GetAssetFilesCopied(),
                        TotalAssets = counters.GetTotalAssetFiles(),
                        CurrentAssetName = "Updating manifest...",
                        BytesTransferred = counters.GetTotalBytesCopied(),
                        TotalAssetFilesCopied = counters.GetAssetFilesCopied(),
                        ElapsedSeconds = counters.GetElapsedSeconds(),
                        ProgressPercentageOverride = 97,
                    });

                    // Register the copied envelopes in the target folder manifest
                    bool manifestUpdated = await WriteCopiedBytesWithRetryAsync(
                        () => UpdateManifestForCopiedEnvelopesAsync(
                            copiedEnvelopePaths, targetCatalogUid, targetFolderUid,
                            counters, sourceManifest, folderUidMapping));
                    // A manifest failure does not fail the copy: the copied paths are still
                    // returned, and the envelopes are simply not listed in the folder.
                    if (!manifestUpdated)
                    {
                        DLogger.LogError(this,
                            $"[CatalogService] Failed to update the target folder manifest after " +
                            $"3 attempt(s) — {copiedEnvelopePaths.Count} envelope(s) " +
                            $"were copied but are NOT registered, so the duplicate will look empty until " +
                            $"folder repair runs");
                    }

                    // Counter values are read once so the log line and the final report agree.
                    int finalAssetsCopied = counters.GetAssetFilesCopied();
                    int finalTotal = counters.GetTotalAssetFiles();
                    double finalElapsedSec = counters.GetElapsedSeconds();
                    DLogger.Log(this,
                        $"[COPY_PROGRESS] COMPLETE: {finalAssetsCopied}/{finalTotal} assets, {counters.GetTotalBytesCopied()} bytes, elapsed={finalElapsedSec:F1}s, parallelism={MaxParallelEnvelopeCopies}");
                    progress?.Report(new DuplicationProgress
                    {
                        CurrentAsset = finalAssetsCopied,
                        TotalAssets = finalTotal,
                        CurrentAssetName = "Complete",
                        BytesTransferred = counters.GetTotalBytesCopied(),
                        TotalAssetFilesCopied = finalAssetsCopied,
                        ElapsedSeconds = finalElapsedSec,
                        ProgressPercentageOverride = 100,
                    });

                    if (diagnostics != null)
                    {
                        // Diagnostics receive the counters and translations only on this success
                        // path; the catch below leaves them unset.
                        diagnostics.Counters = counters;
                        diagnostics.GuidTranslations = guidTranslations;
                    }

                    return copiedEnvelopePaths;
                }
                finally
                {
                    if (ldm != null)
                    {
                        // Runs on success and on exceptions alike, so the target catalog never
                        // keeps the raised save concurrency.
                        ldm.ResetSaveConcurrency(targetCatalogUid);
                    }
                }
            }
            catch (Exception ex)
            {
                // Any exception, including one propagated from a copy task through Task.WhenAll,
                // abandons the whole operation with null, even if some envelopes were already
                // written.
                DLogger.LogError(this,
                    $"[CatalogService] CopyEnvelopesWithDependenciesAsync error: {ex.Message}\n{ex.StackTrace}");
                return null;
            }
        }

        /// <summary>
        ///     Update the target folder's manifest to register all copied envelopes
        ///     so they appear in the UI when the folder is loaded
        /// </summary>
        private async Task<bool> UpdateManifestForCopiedEnvelopesAsync(
            List<string> copiedEnvelopePaths,
            string targetCatalogUid,
            string targetFolderUid,
            SharedCopyCounters sharedCounters,
            LibraryFolderManifest sourceManifest = null,
            Dictionary<string, string> folderUidMapping = null)
        {
            // Builds one manifest entry per copied envelope from cached metadata, with no file
            // reads, and then hands the batch to AddAssetsToManifestAsync.
            try
            {
                // With nothing copied there is nothing to register, which counts as success;
                // contrast the case below where every entry was skipped.
                if (copiedEnvelopePaths == null || copiedEnvelopePaths.Count == 0)
                {
                    return true;
                }

                // If sourceManifest and folderUidMapping are provided, we need to assign each envelope
                // to the correct folder UID rather than using a single default folder UID
                bool useFolderHierarchy = sourceManifest != null && folderUidMapping != null;

                // Get the target folder UID to assign to the copied envelopes
                // If no folder UID is provided, use root folder as default
                string defaultFolderUid = !string.IsNullOrEmpty(targetFolderUid)
                    ? targetFolderUid
                    : GetRootFolderUid(targetCatalogUid) ?? string.Empty;

                // Each tuple holds the copied envelope path, its type, the destination folder UID
                // and a display name.
                var assetsToAdd = new List<(string RelativePath, string AssetType, string FolderUid, string DisplayName)>();

                // Use cached metadata from EnvelopeCopyResults instead of file I/O
                int cacheHits = 0;
                int cacheMisses = 0;

                foreach (string folderPath in copiedEnvelopePaths)
                {
                    try
                    {
                        (string DisplayName, string AssetType, string OriginalGuid) metadata;

                        // Use cached metadata instead of file I/O
                        if (!sharedCounters.EnvelopeMetadataCache.TryGetValue(folderPath, out metadata))
                        {
                            // Without cached metadata the envelope stays copied but unregistered;
                            // the loop moves on to the next one.
                            cacheMisses++;
                            // Cache miss - metadata should exist since envelope was just copied and cached
                            DLogger.LogError(this,
                                $"[CatalogService] No cached metadata for envelope: {folderPath} - manifest entry skipped");
                            continue;
                        }

                        cacheHits++;

                        // Determine the correct folder UID to use for this asset
                        string assetFolderUid = defaultFolderUid;

                        if (useFolderHierarchy && sourceManifest != null && folderUidMapping != null)
                        {
                            // Find the source asset's original folder UID by matching the original GUID
                            string originalAssetPath = metadata.OriginalGuid;

                            // Looks up the source entry whose assetPath exactly equals the cached
                            // OriginalGuid. If it is found and its folder has a mapping, the
                            // mapped UID is used. If the folder is unmapped, a warning is logged
                            // and the default is used. If no entry matches, the default is used
                            // silently.
                            LibraryFolderAsset sourceAsset =
                                sourceManifest.folderAssets?.FirstOrDefault(fa => fa.assetPath == originalAssetPath);
                            if (sourceAsset != null && !string.IsNullOrEmpty(sourceAsset.folderUid))
                            {
                                // Map the source folder UID to the new folder UID
                                if (folderUidMapping.ContainsKey(sourceAsset.folderUid))
                                {
                                    assetFolderUid = folderUidMapping[sourceAsset.folderUid];
                                }
                                else
                                {
                                    DLogger.LogWarning(this,
                                        $"[CatalogService] No folder mapping for {sourceAsset.folderUid}, using default for {folderPath}");
                                }
                            }
                        }

                        // A null display name becomes an empty string, so every entry gets a
                        // non-null name.
                        assetsToAdd.Add((folderPath, metadata.AssetType, assetFolderUid, metadata.DisplayName ?? string.Empty));
                    }
                    catch (Exception ex)
                    {
                        // An exception here drops only this envelope's entry.
                        DLogger.LogError(this, $"[CatalogService] Error preparing envelope for manifest: {folderPath} - {ex.Message}");
                    }
                }

                DLogger.Log(this,
                    $"[CatalogService] Manifest update: {cacheHits} cache hits, {cacheMisses} cache misses out of {copiedEnvelopePaths.Count} envelopes");

                // Update the target folder's manifest with the retrieved metadata
                if (assetsToAdd.Count == 0)
                {
                    DLogger.LogWarning(this, "[CatalogService] No assets to add to manifest");
                    // When every envelope was skipped, the method reports failure even though the
                    // input was not empty.
                    return false;
                }

                // The catalog type passed to the manifest helper is always "project" here.
                bool updated = await AddAssetsToManifestAsync(targetCatalogUid, "project", assetsToAdd);
                if (updated)
                {
                    DLogger.Log(this,
                        $"[CatalogService] Successfully updated manifest with {assetsToAdd.Count} envelopes");
                }
                return updated;
            }
            catch (Exception ex)
            {
                DLogger.LogError(this, $"[CatalogService] UpdateManifestForCopiedEnvelopesAsync error: {ex.Message}");
                return false;
            }
        }

        /// <summary>
        ///     Pre-analyze Level 1 deckrelease envelopes and all Level 2/3 envelopes to calculate exact asset counts
        /// </summary>
        private async Task<int> PreAnalyzeComplexEnvelopesForAssetCountAsync(
            Dictionary<int, List<string>> leveledDependencies,
            string sourceCatalogUid,
            IProgress<float> preparationProgress = null)
        {
            // Returns the number of files counted from the complex envelopes only; the simple
            // level 1 estimate is added by the caller.
            int totalAssetFiles = 0;

            // Get LibraryDataManager for reading envelope bytes
            ILibraryDataManager dataManager = GetLibraryDataManager();
            // Without a data manager the result is 0, so the caller's total becomes just the
            // simple level 1 estimate.
            if (dataManager == null)
            {
                DLogger.LogError(this, "[CatalogService] LibraryDataManager not available for pre-analysis");
                return 0;
            }

            // Collect envelopes that need pre-analysis:
            // - Level 1 deckrelease envelopes
            // - All Level 2 card template envelopes
            // - All Level 3 deck composer envelopes
            var envelopesToAnalyze = new List<string>();

            // Add Level 1 deckrelease envelopes only
            if (leveledDependencies.ContainsKey(1))
            {
                // Only deckrelease envelopes are taken from level 1; every level 2 and level 3
                // envelope is analysed.
                foreach (string envelopePath in leveledDependencies[1])
                {
                    if (envelopePath.Contains(".deckrelease."))
                    {
                        envelopesToAnalyze.Add(envelopePath);
                    }
                }
            }

            // Add all Level 2 envelopes
            if (leveledDependencies.ContainsKey(2))
            {
                envelopesToAnalyze.AddRange(leveledDependencies[2]);
            }

            // Add all Level 3 envelopes
            if (leveledDependencies.ContainsKey(3))
            {
                envelopesToAnalyze.AddRange(leveledDependencies[3]);
            }

            int analyzedCount = 0;
            // Pre-analyze each identified complex envelope
            foreach (string envelopePath in envelopesToAnalyze)
            {
                // Reports before each envelope. With 4 envelopes it reports 0.85, 0.8875, 0.925
                // and 0.9625, and it never reaches 1.0. An empty list skips the loop, so the
                // division never runs with a zero count.
                preparationProgress?.Report(PrepAssetCountStart + (0.14999998f*analyzedCount/envelopesToAnalyze.Count));
                analyzedCount++;
                try
                {
                    // Null or empty bytes, or an envelope that deserializes to null, add nothing
                    // at all, unlike the fixed count of 2 used when an exception is thrown.
                    byte[] bytes = await LoadCopySourceBytesWithRetryAsync(dataManager, sourceCatalogUid, envelopePath);
                    if (bytes != null && bytes.Length > 0)
                    {
                        string jsonContent = Encoding.UTF8.GetString(bytes);
                        EnvelopeUtility.GenericEnvelope envelope = EnvelopeUtility.Deserialize(jsonContent);

                        if (envelope != null)
                        {
                            // Count envelope JSON itself + all referenced asset files
                            int assetCount = 1;
                            if (envelope.assets != null)
                            {
                                // The envelope JSON counts as one file and each listed asset as
                                // one more; for example, 3 assets give 4.
                                assetCount += envelope.assets.Length;
                            }

                            totalAssetFiles += assetCount;
                            DLogger.Log(this,
                                $"[CatalogService] Pre-analyzed {envelopePath}: {assetCount} asset files");
                        }
                    }
                }
                catch (Exception ex)
                {
                    // If pre-analysis fails, log warning but add a default count of 2 (1 JSON + 1 asset typically)
                    DLogger.LogWarning(this,
                        $"[CatalogService] Failed to pre-analyze envelope {envelopePath}: {ex.Message}");
                    // A thrown read or parse error adds a fixed 2, so one bad envelope does not
                    // stop the pre-analysis.
                    totalAssetFiles += 2;
                }
            }

            return totalAssetFiles;
        }

        /// <summary>
        /// Runs one copy inside a semaphore slot. It pairs the result with the source path so the
        /// caller can log a failure and record the source ID even when the result is null. An
        /// exception from the copy propagates into Task.WhenAll.
        /// </summary>
        private async Task<(EnvelopeCopyResult Result, string EnvelopePath)> CopyEnvelopeWithConcurrencyAsync(
            SemaphoreSlim semaphore,
            string envelopePath,
            string sourceCatalogUid,
            string targetCatalogUid,
            System.Collections.Generic.IDictionary<string, string> guidTranslations,
            IProgress<DuplicationProgress> progress,
            SharedCopyCounters sharedCounters,
            LibraryFolderManifest sourceManifest)
        {
            // The wait sits outside the try, so Release only runs for a slot that was actually
            // acquired; the finally frees the slot even if the copy throws.
            await semaphore.WaitAsync().ConfigureAwait(false);
            try
            {
                EnvelopeCopyResult result = await CopyEnvelopeWithNewGuidAsync(
                    envelopePath, sourceCatalogUid, targetCatalogUid, guidTranslations,
                    sharedCounters, progress, sourceManifest).ConfigureAwait(false);
                return (result, envelopePath);
            }
            finally
            {
                semaphore.Release();
            }
        }

        /// <summary>
        ///     Add assets to the target folder manifest (public helper for batch operations)
        /// </summary>
        public async Task<bool> AddAssetsToManifestAsync(
            string catalogUid,
            string catalogType,
            List<(string RelativePath, string AssetType, string FolderUid, string DisplayName)> assets)
        {
            // Merges the entries into the stored folder manifest and saves it. The result is the
            // save outcome, or false when the manifest cannot be loaded or an exception occurs.
            try
            {
                if (assets == null || assets.Count == 0)
                {
                    // An empty batch returns true without loading or saving the manifest.
                    return true;
                }

                // Load the target folder manifest
                var manifest = await GetFolderManifestAsync(catalogUid, catalogType).ConfigureAwait(false);
                if (manifest == null)
                {
                    DLogger.LogError(this,
                        $"[CatalogService] AddAssetsToManifestAsync: Failed to load manifest for {catalogUid}");
                    return false;
                }

                // Initialize folderAssets if needed
                if (manifest.folderAssets == null)
                {
                    // A manifest with no asset list gets an empty one, so the merge below can
                    // always add to it.
                    manifest.folderAssets = new List<LibraryFolderAsset>();
                }

                // Build a set of existing asset paths to prevent duplicates
                var existingPaths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                // Paths are compared without regard to case, and entries with empty paths are
                // ignored when the set is built.
                foreach (var existing in manifest.folderAssets)
                {
                    if (!string.IsNullOrEmpty(existing.assetPath))
                    {
                        existingPaths.Add(existing.assetPath);
                    }
                }

                // Add new assets (skip if already exists)
                int addedCount = 0;
                foreach ((string RelativePath, string AssetType, string FolderUid, string DisplayName) in assets)
                {
                    string relativePath = RelativePath;
                    string assetType = AssetType;
                    string folderUid = FolderUid;
                    string displayName = DisplayName;

                    // A path already in the manifest, or repeated earlier in this batch, is
                    // skipped, and the existing entry keeps its folder and name unchanged.
                    if (!existingPaths.Contains(relativePath))
                    {
                        manifest.folderAssets.Add(new LibraryFolderAsset
                        {
                            assetPath = relativePath,
                            assetType = assetType,
                            folderUid = folderUid,
                            displayName = displayName,
                        });
                        existingPaths.Add(relativePath);
                        addedCount++;
                    }
                }

                // The timestamp is updated and the manifest is saved even when every entry was a
                // duplicate and nothing was added.
                manifest.ModifiedAt = DateTime.UtcNow;

                // Save the updated manifest
                bool saved = await SaveFolderManifestAsync(catalogUid, manifest, catalogType).ConfigureAwait(false);
                if (saved)
                {
                    DLogger.Log(this,
                        $"[CatalogService] AddAssetsToManifestAsync: Added {addedCount} assets to manifest for {catalogUid}");
                }

                // True here means the save succeeded, which includes a save where zero new assets
                // were added.
                return saved;
            }
            catch (Exception ex)
            {
                DLogger.LogError(this, $"[CatalogService] AddAssetsToManifestAsync error: {ex.Message}");
                return false;
            }
        }
    }

#endregion
}
