/*
 * Copies envelopes from one catalog into another under fresh GUIDs and rewrites every reference
 * through one shared old-to-new GUID map. AddImageSymbolDependencyAsync feeds same-catalog
 * dependencies into AnalyzeSingleEnvelopeAsync, which builds leveledDependencies.
 * PreGenerateAllGuidsAsync then fills guidTranslations for every listed envelope and for the
 * cardInstances inside deck envelopes. It must run before any copy, so an envelope copied early
 * already points at the GUIDs of envelopes copied later. CopyEnvelopeWithNewGuidAsync loads each
 * envelope, rewrites its paths, copies inner assets in parallel through CopyOneInnerAssetAsync,
 * hands definitions to UpdateEnvelopeReferencesAsync and writes the result, recording writes,
 * retry bytes and progress in SharedCopyCounters.
 */
#nullable enable
using DORROVAN.Shared.Models;
using DORROVAN.Shared.Services;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Text.Json;
using System.Security.Cryptography;
using DORROVAN.Shared.Data;
using DORROVAN.Shared.Logging;

namespace DORROVAN.Shared.Data;

public partial class CatalogService : IDiagnosticProvider
{
    /// <summary>
    /// Parses an asset key and, when it belongs to catalogUid, analyzes that envelope with the same
    /// leveledDependencies and processedPaths as the caller, so the dependency joins the same level
    /// map. Empty, unparseable and cross-catalog keys are dropped without error, and dataManager is
    /// only passed through.
    /// </summary>
    private async Task AddImageSymbolDependencyAsync(
        string assetKey,
        string catalogUid,
        object dataManager,
        Dictionary<int, List<string>> leveledDependencies,
        HashSet<string> processedPaths)
    {
        if (string.IsNullOrEmpty(assetKey))
            return;

        if (!EnvelopePaths.ParseAssetId(assetKey, out var parsedUid, out var filePath))
            return;

        // The catalog ids are compared case-insensitively. A reference into another catalog is
        // logged and not followed, so this method never pulls envelopes from a second catalog into
        // the analysis.
        if (!parsedUid.Equals(catalogUid, StringComparison.OrdinalIgnoreCase))
        {
            DLogger.Log(this, $"[CatalogSystem] Skipping cross-catalog dependency: {assetKey}");
            return;
        }

        var envelopePath = filePath;
        await AnalyzeSingleEnvelopeAsync(
            envelopePath, catalogUid, dataManager, leveledDependencies, processedPaths: processedPaths);
    }

    /// <summary>
    /// Pre-generates GUIDs for every envelope in leveledDependencies and for the cardInstance
    /// assets inside deck envelopes, so all references can be replaced in a single pass.
    /// </summary>
    private async Task PreGenerateAllGuidsAsync(
        Dictionary<int, List<string>> leveledDependencies,
        string sourceCatalogUid,
        object dataManager,
        IDictionary<string, string> guidTranslations,
        IProgress<float>? preparationProgress = null)
    {
        // These counts only feed the summary log at the end; the map itself is the result.
        var envelopeGuidCount = 0;
        var cardInstanceGuidCount = 0;
        // An envelope listed on two levels is counted twice here. When leveledDependencies is
        // empty, the loops never run, so the division by a zero total below is never reached.
        var totalEnvelopes = leveledDependencies.Values.Sum(l => l.Count);
        var visited = 0;

        foreach (var levelEntry in leveledDependencies)
        {
            foreach (var envelopePath in levelEntry.Value)
            {
                // visited++ is a post-increment, so progress starts exactly at PrepScanEnd and
                // stops one step short of the span's end. For example, with 4 envelopes the
                // reports sit at 0, 1/4, 2/4 and 3/4 of the span.
                preparationProgress?.Report(PrepScanEnd + 0.15000004f * visited++ / totalEnvelopes);
                var envelopeId = EnvelopePaths.ExtractEnvelopeId(envelopePath);

                // A path that yields no envelope id is skipped entirely, including the deck scan
                // below.
                if (!string.IsNullOrEmpty(envelopeId))
                {
                    // Pre-generate GUID for envelope itself
                    if (!guidTranslations.ContainsKey(envelopeId))
                    {
                        // Format "N" gives 32 hex digits with no hyphens. The ContainsKey check
                        // above keeps any existing entry, so an envelope listed on two levels, or
                        // one already in the map, keeps a single GUID.
                        var newEnvelopeGuid = Guid.NewGuid().ToString("N");
                        guidTranslations[envelopeId] = newEnvelopeGuid;
                        envelopeGuidCount++;
                        DLogger.Log(this, $"[CatalogSystem] PreGenerateGuids: envelope {envelopeId} -> {newEnvelopeGuid} (Level {levelEntry.Key})");
                    }

                    // Also pre-generate GUIDs for cardInstance assets within decks
                    if (envelopePath.Contains(".deckcomposer."))
                    {
                        // The explicit cast needs dataManager to implement ILibraryDataManager, or
                        // it throws InvalidCastException. The deck is read through the same
                        // three-attempt retry helper that the copy uses.
                        var deckBytes = await LoadCopySourceBytesWithRetryAsync(() =>
                            ((ILibraryDataManager)dataManager).RequestBytesAndWaitAsync(sourceCatalogUid, envelopePath,
                                RequestPriority.Medium, CancellationToken.None));
                        // When the deck cannot be read, only its cardInstances are missed, because
                        // its own GUID was recorded above. CopyEnvelopeWithNewGuidAsync later
                        // creates those missing GUIDs on demand.
                        if (deckBytes == null || deckBytes.Length == 0)
                        {
                            DLogger.LogError(this,
                                $"[CatalogSystem] PreGenerateGuids: failed to load deck envelope after 3 attempt(s) — its cardInstance guids will not be pre-generated: {envelopePath}");
                            continue;
                        }

                        // Parse envelope to find cardInstance assets
                        var deckEnvelopeJson = Encoding.UTF8.GetString(deckBytes);
                        // Deserialize can yield null or an envelope with no assets; both are
                        // treated as a deck with no card instances.
                        var deckEnvelope = EnvelopeUtility.Deserialize(deckEnvelopeJson);

                        if (deckEnvelope?.assets != null)
                        {
                            foreach (var asset in deckEnvelope.assets)
                            {
                                // Only assets whose role is cardInstance (in any letter case) and
                                // that have a storage path are considered. Templates, definitions
                                // and other roles get their translations elsewhere.
                                if (asset != null && !string.IsNullOrEmpty(asset.storagePath) &&
                                    string.Equals(asset.role, "cardInstance", StringComparison.OrdinalIgnoreCase))
                                {
                                    // Extract GUID from cardInstance storagePath
                                    var cardInstanceGuid = ExtractGuidFromCardInstancePath(asset.storagePath);
                                    // The same no-overwrite rule applies here, so a card instance
                                    // referenced by two decks gets one new GUID.
                                    if (!string.IsNullOrEmpty(cardInstanceGuid) &&
                                        !guidTranslations.ContainsKey(cardInstanceGuid))
                                    {
                                        var newCardInstanceGuid = Guid.NewGuid().ToString("N");
                                        guidTranslations[cardInstanceGuid] = newCardInstanceGuid;
                                        cardInstanceGuidCount++;
                                    }
                                }
                            }
                        }
                    }
                }
            }
        }

        DLogger.Log(this, $"[CatalogSystem] PreGenerateAllGuids: {envelopeGuidCount} envelope GUIDs, {cardInstanceGuidCount} cardInstance GUIDs pre-generated. Total translations: {guidTranslations.Count}");
    }

    /// <summary>
    /// Extracts the GUID from a cardInstance storagePath.
    /// Example: "dorrovan#./cardInstances/9a1267c22d64422aa01c3244736a9c8f.spot.json" -> "9a1267c22d64422aa01c3244736a9c8f"
    /// </summary>
    private string? ExtractGuidFromCardInstancePath(string path)
    {
        // Returns null for an empty path, for a path with no '/', and for a file name with no '.'.
        if (string.IsNullOrEmpty(path))
            return null;

        // Find the filename part (after last /)
        var lastSlash = path.LastIndexOf('/');
        if (lastSlash < 0)
            return null;

        // Only the text after the last slash is used, so the directories never affect the result.
        var filename = path.Substring(lastSlash + 1);

        // Find the extension part (after first .)
        var firstDot = filename.IndexOf('.');
        if (firstDot < 0)
            return null;

        // The name is cut at the first dot, not the last, so multi-part extensions are removed
        // whole: "card_ab12.x.json" becomes "card_ab12".
        var nameWithoutExt = filename.Substring(0, firstDot);

        // Extract GUID: "name_guid" format -> return guid
        var underscoreIdx = nameWithoutExt.LastIndexOf('_');
        // Only the part after the last underscore is kept: "card_ab12" gives "ab12". With a
        // trailing underscore, as in "card_", the length test fails and the whole "card_" is
        // returned.
        if (underscoreIdx >= 0 && underscoreIdx + 1 < nameWithoutExt.Length)
        {
            return nameWithoutExt.Substring(underscoreIdx + 1);
        }

        // A name with no underscore is returned whole. A file name that starts with '.' gives an
        // empty string, which the caller's IsNullOrEmpty check treats as no GUID.
        return nameWithoutExt;
    }

    /// <summary>
    /// Loads the bytes of a copy source from the given catalog, retrying when the read comes back empty.
    /// </summary>
    private static Task<byte[]?> LoadCopySourceBytesWithRetryAsync(ILibraryDataManager dataManager, string catalogUid, string assetPath)
    {
        // Binds a Medium-priority, non-cancellable request for one path into the retry loop below.
        return LoadCopySourceBytesWithRetryAsync(() =>
            dataManager.RequestBytesAndWaitAsync(catalogUid, assetPath, RequestPriority.Medium, CancellationToken.None));
    }

    /// <summary>
    /// Runs a load up to three times until it returns non-empty bytes, waiting a little longer
    /// before each retry. Returns the last result when every attempt came back empty.
    /// </summary>
    private static async Task<byte[]?> LoadCopySourceBytesWithRetryAsync(Func<Task<byte[]>> load)
    {
        // Null is kept as the starting value, so the caller also gets null if load itself returns
        // null on every attempt.
        byte[]? bytes = null;
        // There are at most three attempts. The waits are COPY_RETRY_DELAY_MS times 1 after the
        // first and times 2 after the second, and there is no wait after the third. An exception
        // from load is not caught and ends the loop at once.
        for (var attempt = 1; attempt <= 3; attempt++)
        {
            bytes = await load().ConfigureAwait(false);
            if (bytes != null && bytes.Length != 0)
                return bytes;

            if (attempt < 3)
                await Task.Delay(COPY_RETRY_DELAY_MS * attempt).ConfigureAwait(false);
        }

        // The last empty or null result is returned as is, so every caller checks for both null
        // and zero length.
        return bytes;
    }

    /// <summary>
    /// Runs a write up to three times until it reports success, waiting a little longer before each retry.
    /// </summary>
    private static async Task<bool> WriteCopiedBytesWithRetryAsync(Func<Task<bool>> write)
    {
        // Uses the same schedule as the load retry: three attempts, growing waits between them and
        // none after the last. An exception from write propagates to the caller.
        for (var attempt = 1; attempt <= 3; attempt++)
        {
            if (await write().ConfigureAwait(false))
                return true;

            if (attempt < 3)
                await Task.Delay(COPY_RETRY_DELAY_MS * attempt).ConfigureAwait(false);
        }

        return false;
    }

    /// <summary>
    /// Copies one envelope and its inner assets into the target catalog under a new GUID,
    /// rewriting its references through guidTranslations. Returns null when the copy failed.
    /// </summary>
    public async Task<EnvelopeCopyResult?> CopyEnvelopeWithNewGuidAsync(
        string sourceEnvelopePath,
        string sourceCatalogUid,
        string targetCatalogUid,
        IDictionary<string, string> guidTranslations,
        SharedCopyCounters sharedCounters,
        IProgress<DuplicationProgress>? progress = null,
        LibraryFolderManifest? sourceManifest = null)
    {
        // The try covers everything, including the parallel inner copies. Any exception is logged
        // and turned into null, so callers see failure only as a null result.
        try
        {
            long totalBytesCopied = 0;
            var assetFilesCopied = 0;

            var dataManager = GetLibraryDataManager();
            if (dataManager == null)
            {
                DLogger.LogError(this, "[CatalogService] LibraryDataManager not available for envelope copy");
                return null;
            }

            var sourceGuid = EnvelopePaths.ExtractEnvelopeId(sourceEnvelopePath);
            if (string.IsNullOrEmpty(sourceGuid))
            {
                DLogger.LogError(this, $"[CatalogService] Failed to extract GUID from envelope path: {sourceEnvelopePath}");
                return null;
            }

            string newGuid;
            // A pre-generated GUID is reused so this copy matches the references that other
            // envelopes already rewrote. Otherwise a new GUID is stored in the shared map, so
            // envelopes copied later translate to it too.
            if (guidTranslations.TryGetValue(sourceGuid, out var preGeneratedGuid))
            {
                newGuid = preGeneratedGuid;
                DLogger.Log(this, $"[CatalogService] Copying envelope: {sourceEnvelopePath} -> pre-generated GUID: {newGuid}");
            }
            else
            {
                newGuid = Guid.NewGuid().ToString("N");
                guidTranslations[sourceGuid] = newGuid;
                DLogger.Log(this, $"[CatalogService] Copying envelope: {sourceEnvelopePath} -> new GUID: {newGuid} (not pre-generated)");
            }

            var sourceEnvelopeBytes = await LoadCopySourceBytesWithRetryAsync(dataManager, sourceCatalogUid, sourceEnvelopePath);
            if (sourceEnvelopeBytes == null || sourceEnvelopeBytes.Length == 0)
            {
                DLogger.LogError(this, $"[CatalogService] Failed to load source envelope: {sourceEnvelopePath}");
                return null;
            }

            // The source envelope counts as one file, measured by its source length rather than by
            // the length of the rewritten bytes written later.
            totalBytesCopied += sourceEnvelopeBytes.Length;
            assetFilesCopied++;

            var fileName = Path.GetFileName(sourceEnvelopePath);
            var envelope = EnvelopeUtility.Deserialize(Encoding.UTF8.GetString(sourceEnvelopeBytes));
            if (envelope == null)
            {
                DLogger.LogError(this, $"[CatalogService] Failed to deserialize envelope: {sourceEnvelopePath}");
                return null;
            }

            // The file name is used as the display name unless a manifest is given and yields a
            // non-empty name.
            var displayName = fileName;
            if (sourceManifest != null)
            {
                var manifestName = GetDisplayNameFromManifest(sourceManifest, sourceEnvelopePath);
                if (!string.IsNullOrEmpty(manifestName))
                    displayName = manifestName;
            }

            envelope.id = newGuid;

            // Correct the progress total now that the number of files this envelope writes is known
            var innerFileCount = 0;
            if (envelope.assets != null)
            {
                foreach (var asset in envelope.assets)
                {
                    if (asset != null && !string.IsNullOrEmpty(asset.storagePath) &&
                        !(asset.ext == "file" || asset.storagePath.Contains(".file")))
                    {
                        innerFileCount++;
                    }
                }
            }

            // actualFiles counts the envelope plus every inner asset that is copied now or
            // deferred as a definition, and it excludes ".file" envelope references. For example,
            // a deckcomposer with 5 asset slots, 2 of them ".file" references, is estimated at 6
            // and has 4 actual files, so the adjustment is -2. Another type with 3 inner assets
            // goes from 2 to 4, an adjustment of +2.
            var actualFiles = 1 + innerFileCount;
            var filetypeLower = envelope.filetype?.ToLower();
            int estimatedFiles;
            if (filetypeLower == "cardtemplate" || filetypeLower == "deckcomposer" || filetypeLower == "deckrelease")
                estimatedFiles = 1 + (envelope.assets?.Length ?? 0);
            else
                estimatedFiles = 2;

            var adjustment = actualFiles - estimatedFiles;
            if (adjustment != 0)
            {
                // The shared total is corrected right away, so the percentage reported by this and
                // the concurrent copies uses the corrected number of files.
                var newTotal = sharedCounters.AdjustTotalAssetFiles(adjustment);
                DLogger.Log(this, $"[COPY_PROGRESS] Adjusted TotalAssetFiles by {adjustment} for {displayName} (estimated={estimatedFiles}, actual={actualFiles}, newTotal={newTotal})");
            }

            // Only this envelope's own GUID is replaced in the thumbnail path, not the other
            // translations.
            if (!string.IsNullOrEmpty(envelope.thumbnailPath))
                envelope.thumbnailPath = envelope.thumbnailPath.Replace(sourceGuid, newGuid);

            // innerCopies holds the old and new paths for files copied by this method.
            // definitionSourcePaths maps each rewritten definition path back to its source path
            // for UpdateEnvelopeReferencesAsync.
            var innerCopies = new List<(string OldPath, string NewPath)>();
            var definitionSourcePaths = new Dictionary<string, string>();
            if (envelope.assets != null)
            {
                foreach (var asset in envelope.assets)
                {
                    if (asset == null || string.IsNullOrEmpty(asset.storagePath))
                        continue;

                    var oldStoragePath = asset.storagePath;
                    // For a cardInstance, only the GUID extracted from its own path is swapped. A
                    // translation missing from the map, for example because the deck load failed
                    // during pre-generation, is created here and stored for the other decks.
                    if (string.Equals(asset.role, "cardInstance", StringComparison.OrdinalIgnoreCase))
                    {
                        var oldInstanceGuid = ExtractGuidFromPath(oldStoragePath);
                        if (!string.IsNullOrEmpty(oldInstanceGuid))
                        {
                            if (!guidTranslations.TryGetValue(oldInstanceGuid, out var newInstanceGuid))
                            {
                                newInstanceGuid = Guid.NewGuid().ToString("N");
                                guidTranslations[oldInstanceGuid] = newInstanceGuid;
                                DLogger.Log(this, $"[CatalogService] CardInstance GUID not pre-generated: {oldInstanceGuid} -> {newInstanceGuid}");
                            }

                            // Replace swaps every occurrence of the old instance GUID in the path,
                            // not only the occurrence in the file name.
                            asset.storagePath = oldStoragePath.Replace(oldInstanceGuid, newInstanceGuid);
                            DLogger.Log(this, $"[CatalogService] CardInstance GUID: {oldInstanceGuid} -> {newInstanceGuid}");
                        }
                    }
                    else
                    {
                        // Every translation in the map is applied as a plain substring
                        // replacement, in the map's enumeration order. A path that contains any
                        // mapped old GUID therefore receives its new one, and the work per asset
                        // grows with the size of the map.
                        var updatedPath = asset.storagePath;
                        foreach (var translation in guidTranslations)
                            updatedPath = updatedPath.Replace(translation.Key, translation.Value);
                        asset.storagePath = updatedPath;
                    }

                    // The check runs on the rewritten path. Entries that reference another
                    // envelope are only re-pointed, because that envelope is copied through its
                    // own call.
                    if (asset.ext == "file" || (asset.storagePath != null && asset.storagePath.Contains(".file")))
                    {
                        // References to other envelopes are only rewritten, not copied
                        DLogger.Log(this, $"[CatalogService] Updated envelope reference GUID: {asset.storagePath}");
                    }
                    else if (!string.IsNullOrEmpty(asset.role) &&
                             (string.Equals(asset.role, "templateDefinition", StringComparison.OrdinalIgnoreCase) ||
                              string.Equals(asset.role, "deckDefinition", StringComparison.OrdinalIgnoreCase) ||
                              string.Equals(asset.role, "deckReleaseDefinition", StringComparison.OrdinalIgnoreCase) ||
                              string.Equals(asset.role, "playfieldDefinition", StringComparison.OrdinalIgnoreCase)) &&
                             asset.storagePath != null)
                    {
                        // Definitions are copied later by UpdateEnvelopeReferencesAsync
                        definitionSourcePaths[asset.storagePath] = oldStoragePath;
                        DLogger.Log(this, $"[CatalogService] Definition asset deferred: {asset.role} old={oldStoragePath} new={asset.storagePath}");
                    }
                    else
                    {
                        // Every other asset is queued for a real byte copy. The storage path is
                        // already known to be non-empty at this point.
                        innerCopies.Add((oldStoragePath, asset.storagePath ?? string.Empty));
                    }
                }
            }

            // innerCounts[0] = copied files, innerCounts[1] = failed copies
            var innerBytes = new long[1];
            // Arrays are used because the concurrent tasks update these totals through Interlocked
            // with a ref to shared storage, which a local captured by an async method cannot
            // provide.
            var innerCounts = new int[2];
            if (innerCopies.Count > 0)
            {
                var envelopeFiletype = envelope.filetype ?? string.Empty;
                // At most eight inner assets of this envelope are loaded and written at the same
                // time.
                var innerSemaphore = new SemaphoreSlim(8);
                var copyTasks = new List<Task>(innerCopies.Count);
                foreach (var (oldPath, newPath) in innerCopies)
                {
                    copyTasks.Add(CopyOneInnerAssetAsync(innerSemaphore, dataManager, sourceCatalogUid, targetCatalogUid,
                        oldPath, newPath, envelopeFiletype, displayName, sharedCounters, progress, innerBytes, innerCounts,
                        guidTranslations));
                }

                // If any task throws, WhenAll rethrows here after all tasks finish, and the outer
                // catch returns null.
                await Task.WhenAll(copyTasks).ConfigureAwait(false);
            }

            totalBytesCopied += Interlocked.Read(ref innerBytes[0]);
            assetFilesCopied += Volatile.Read(ref innerCounts[0]);
            // One failed inner write abandons the envelope before it is written. Nothing here
            // removes the inner assets that were already written or buffered for retry.
            if (Volatile.Read(ref innerCounts[1]) > 0)
            {
                DLogger.LogError(this, $"[CatalogService] {innerCounts[1]} inner asset copies failed for: {sourceEnvelopePath}");
                return null;
            }

            var filetype = envelope.filetype?.ToLower() ?? string.Empty;
            var envelopeType = FiletypeToEnvelopeType(filetype);
            // The target path depends only on the new GUID and the envelope type mapped from the
            // filetype, not on the source file name.
            var newEnvelopePath = EnvelopePaths.ComposeEnvelopePath(newGuid, envelopeType);

            // Definitions are handled only after all inner copies succeed, using the old and new
            // paths gathered above. A failure reports the definition path that failed.
            var (definitionsCopied, failedDefinitionPath) = await UpdateEnvelopeReferencesAsync(
                envelope, filetype, sourceCatalogUid, targetCatalogUid, guidTranslations, dataManager,
                definitionSourcePaths, sharedCounters);
            if (!definitionsCopied)
            {
                DLogger.LogError(this, $"[CatalogService] ABORTING envelope copy — definition copy failed for: {sourceEnvelopePath} (the envelope is deliberately NOT written here: a definition-less component in the manifest is silent data loss)");

                // The envelope is queued for retry only when its failed definition is itself in
                // RetryBuffer. ResubmitOnlyAfter makes the envelope wait for that definition.
                // Otherwise the failure is recorded only in the write log.
                if (!string.IsNullOrEmpty(failedDefinitionPath) && sharedCounters.RetryBuffer.ContainsKey(failedDefinitionPath))
                {
                    sharedCounters.RetryBuffer[newEnvelopePath] = Encoding.UTF8.GetBytes(EnvelopeUtility.Serialize(envelope, true));
                    sharedCounters.ResubmitOnlyAfter[newEnvelopePath] = failedDefinitionPath;
                    DLogger.Log(this, $"[CatalogService] Abandoned envelope {newEnvelopePath} is queued for the verify pass behind its definition {failedDefinitionPath} (restored only as a pair)");
                }

                sharedCounters.WriteLog.Add(new WriteLogEntry
                {
                    AssetPath = newEnvelopePath,
                    ByteSize = 0,
                    TimestampUtc = DateTime.UtcNow.ToString("o"),
                    Iteration = 0,
                    Success = false,
                    ErrorMessage = $"envelope copy abandoned — definition copy failed for source '{sourceEnvelopePath}'"
                });
                return null;
            }

            // Metadata is cached under the new path before the write, so it is present even when
            // the write fails below.
            sharedCounters.EnvelopeMetadataCache[newEnvelopePath] =
                (envelope.name ?? string.Empty, envelope.filetype ?? string.Empty, sourceEnvelopePath);

            var updatedEnvelopeBytes = Encoding.UTF8.GetBytes(EnvelopeUtility.Serialize(envelope, true));
            // The bytes go into RetryBuffer before the write is attempted, so a failed write still
            // leaves them available to a later pass.
            sharedCounters.RetryBuffer[newEnvelopePath] = updatedEnvelopeBytes;
            var saved = await WriteCopiedBytesWithRetryAsync(() =>
                dataManager.CreateBytes(targetCatalogUid, newEnvelopePath, updatedEnvelopeBytes));

            sharedCounters.WriteLog.Add(new WriteLogEntry
            {
                AssetPath = newEnvelopePath,
                ByteSize = updatedEnvelopeBytes.Length,
                TimestampUtc = DateTime.UtcNow.ToString("o"),
                Iteration = 0,
                Success = saved,
                ErrorMessage = saved ? null : "CreateBytes returned false for envelope"
            });

            if (!saved)
            {
                DLogger.LogError(this, $"[CatalogService] Failed to save envelope: {newEnvelopePath}");
                return null;
            }

            // The shared byte counter gets the source length, which is the same figure used for
            // totalBytesCopied above.
            sharedCounters.AddBytes(sourceEnvelopeBytes.Length);
            var filesDone = sharedCounters.IncrementAssetFiles();
            DLogger.Log(this, $"[CatalogService] Successfully copied envelope: {newEnvelopePath} ({totalBytesCopied} bytes, {assetFilesCopied} asset files)");

            var totalFiles = sharedCounters.GetTotalAssetFiles();
            var elapsed = sharedCounters.GetElapsedSeconds();
            // The file ratio is scaled to 0..DuplicationCopyEndPercent. For example, 30 of 120
            // files reports a quarter of that end value. A zero total reports 0 instead of
            // dividing.
            var percent = totalFiles > 0 ? (float)filesDone / totalFiles * DuplicationCopyEndPercent : 0f;
            var remaining = sharedCounters.ComputeSmoothedTimeRemaining(filesDone, totalFiles, elapsed);
            var bytesSoFar = sharedCounters.GetTotalBytesCopied();
            DLogger.Log(this, $"[COPY_PROGRESS] ENVELOPE_DONE {filesDone}/{totalFiles} type={envelope.filetype} name={displayName} bytes={bytesSoFar} elapsed={elapsed:F1}s remaining={remaining:F1}s pct={percent:F1}%");

            progress?.Report(new DuplicationProgress
            {
                CurrentAsset = filesDone,
                TotalAssets = totalFiles,
                CurrentAssetName = displayName,
                CurrentAssetType = envelope.filetype,
                BytesTransferred = bytesSoFar,
                TotalBytes = 0,
                TotalAssetFilesCopied = filesDone,
                ElapsedSeconds = elapsed,
                ProgressPercentageOverride = percent,
                EstimatedTimeRemaining = remaining
            });

            // The counts cover this envelope and its inner copies only. Definitions copied by
            // UpdateEnvelopeReferencesAsync are not included.
            return new EnvelopeCopyResult
            {
                NewEnvelopePath = newEnvelopePath,
                BytesCopied = totalBytesCopied,
                AssetFilesCopied = assetFilesCopied
            };
        }
        catch (Exception ex)
        {
            DLogger.LogError(this, $"[CatalogService] CopyEnvelopeWithNewGuidAsync error: {ex.Message}\n{ex.StackTrace}");
            return null;
        }
    }

    /// <summary>
    /// Copies one inner asset of an envelope to its new path in the target catalog, limited by
    /// innerSemaphore, and adds its bytes and count to the shared totals.
    /// </summary>
    private async Task CopyOneInnerAssetAsync(
        SemaphoreSlim innerSemaphore,
        ILibraryDataManager dataManager,
        string sourceCatalogUid,
        string targetCatalogUid,
        string oldStoragePath,
        string newStoragePath,
        string envelopeFiletype,
        string envelopeDisplayName,
        SharedCopyCounters sharedCounters,
        IProgress<DuplicationProgress>? progress,
        long[] innerBytes,
        int[] innerCounts,
        IDictionary<string, string>? guidTranslations = null)
    {
        // The wait happens before the try, so finally releases only a slot that was actually
        // taken.
        await innerSemaphore.WaitAsync().ConfigureAwait(false);
        try
        {
            var assetBytes = await LoadCopySourceBytesWithRetryAsync(dataManager, sourceCatalogUid, oldStoragePath);
            if (assetBytes == null || assetBytes.Length == 0)
            {
                // A missing source is only a warning. It counts neither as copied nor as failed,
                // so the envelope copy goes on without this file.
                DLogger.LogWarning(this, $"[CatalogService] Failed to load asset after 3 attempt(s) (missing/dangling?): {oldStoragePath}");
                return;
            }

            // Only paths containing ".cardInstance.json" (in any letter case) have the GUIDs
            // inside their JSON rewritten, and only when a map is given. Every other asset is
            // copied byte for byte.
            if (oldStoragePath != null &&
                oldStoragePath.IndexOf(".cardInstance.json", StringComparison.OrdinalIgnoreCase) >= 0 &&
                guidTranslations != null)
            {
                assetBytes = ReplaceGuidsInJson(assetBytes, guidTranslations, sourceCatalogUid, targetCatalogUid);
                DLogger.Log(this, $"[CatalogService] Applied ReplaceGuidsInJson to CardInstance: {newStoragePath}");
            }

            // The bytes are buffered before the write, the same way as for the envelope, so a
            // later pass can resubmit them.
            sharedCounters.RetryBuffer[newStoragePath] = assetBytes;
            var bytesToSave = assetBytes;
            var saved = await WriteCopiedBytesWithRetryAsync(() =>
                dataManager.CreateBytes(targetCatalogUid, newStoragePath, bytesToSave));

            sharedCounters.WriteLog.Add(new WriteLogEntry
            {
                AssetPath = newStoragePath,
                ByteSize = assetBytes.Length,
                TimestampUtc = DateTime.UtcNow.ToString("o"),
                Iteration = 0,
                Success = saved,
                ErrorMessage = saved ? null : "CreateBytes returned false for inner asset"
            });

            if (!saved)
            {
                DLogger.LogError(this, $"[CatalogService] Failed to save asset: {newStoragePath}");
                // This failure count makes CopyEnvelopeWithNewGuidAsync abandon the whole envelope
                // once all the inner tasks are done.
                Interlocked.Increment(ref innerCounts[1]);
                return;
            }

            // Interlocked is needed because up to eight of these tasks update the same
            // per-envelope totals at once.
            Interlocked.Add(ref innerBytes[0], assetBytes.Length);
            Interlocked.Increment(ref innerCounts[0]);
            sharedCounters.AddBytes(assetBytes.Length);
            var filesDone = sharedCounters.IncrementAssetFiles();
            DLogger.Log(this, $"[CatalogService] Copied asset: {newStoragePath}");

            var totalFiles = sharedCounters.GetTotalAssetFiles();
            var elapsed = sharedCounters.GetElapsedSeconds();
            // Uses the same percentage and time-remaining calculation as the envelope report, so
            // both kinds of report share one scale.
            var percent = totalFiles > 0 ? (float)filesDone / totalFiles * DuplicationCopyEndPercent : 0f;
            var remaining = sharedCounters.ComputeSmoothedTimeRemaining(filesDone, totalFiles, elapsed);
            var bytesSoFar = sharedCounters.GetTotalBytesCopied();
            DLogger.Log(this, $"[COPY_PROGRESS] {filesDone}/{totalFiles} type={envelopeFiletype} name={envelopeDisplayName} bytes={bytesSoFar} elapsed={elapsed:F1}s remaining={remaining:F1}s pct={percent:F1}%");

            progress?.Report(new DuplicationProgress
            {
                CurrentAsset = filesDone,
                TotalAssets = totalFiles,
                CurrentAssetName = envelopeDisplayName,
                CurrentAssetType = envelopeFiletype,
                BytesTransferred = bytesSoFar,
                TotalBytes = 0,
                TotalAssetFilesCopied = filesDone,
                ElapsedSeconds = elapsed,
                ProgressPercentageOverride = percent,
                EstimatedTimeRemaining = remaining
            });
        }
        finally
        {
            // The release is in finally, so an early return or an exception never keeps one of the
            // eight slots.
            innerSemaphore.Release();
        }
    }
}
