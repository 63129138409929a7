/*
 * Copies project-root JSON files and Play2D widget records into a duplicated project, remapping
 * GUIDs on the way. It then checks the target's asset manifest against what was written and writes
 * a certificate that summarises the run. Each copy made through CopyProjectRootSingletonAsync adds
 * its path to diagnostics.Counters.WriteLog and its final bytes to RetryBuffer.
 * VerifyAndRetryMissingFilesAsync reads both, so it has to run after the copies, and its three
 * results feed SaveDuplicationCertificateAsync. ParseKeepPlayfields is a separate static helper
 * that turns "name" or "source => target" lines into pairs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;
using lanrovel.shared.CatalogsMgr;
using lanrovel.shared.CatalogsMgr.Models;
using DORROVAN.Shared.Logging;
using DORROVAN.Shared.Services;

namespace DORROVAN.Shared.Data;

/// <summary>
/// Partial class extension for CatalogService
/// - Project duplication
/// </summary>
public partial class CatalogService : DORROVAN.Shared.Services.IDiagnosticProvider
{
    /// <summary>
    /// Copies every Play2D widget record in the source project's gameproject assets to the target.
    /// The widgets are found by their asset path pattern and each one is copied through
    /// CopyProjectRootSingletonAsync.
    /// </summary>
    private async Task CopyPlay2dWidgetAssetsAsync(
        string sourceProjectUid,
        string targetProjectUid,
        DuplicationDiagnostics diagnostics,
        ILibraryDataManager? ldm)
    {
        // Any failure, including a failed manifest fetch, is logged and swallowed so the rest of
        // the duplication continues.
        try
        {
            // With no data manager the method returns without logging, and no widget is copied.
            if (ldm == null) return;
            // Only the source's "gameproject" manifest is read, and only its OwnAssets are
            // considered.
            var sourceManifest = await ldm.GetAssetsManifestAsync(sourceProjectUid, "gameproject").ConfigureAwait(false);
            if (sourceManifest?.OwnAssets == null) return;
            var widgetPaths = sourceManifest.OwnAssets
                .Where(a => EnvelopePaths.IsPlay2dWidgetPath(a.AssetPath))
                .Select(a => a.AssetPath)
                .ToList();
            foreach (var widgetPath in widgetPaths)
            {
                // Widget JSON gets its GUIDs translated through diagnostics.GuidTranslations. Each
                // widget also lands in WriteLog and RetryBuffer, which puts it in the set that
                // verification expects and can resubmit.
                await CopyProjectRootSingletonAsync(widgetPath, sourceProjectUid, targetProjectUid, diagnostics, ldm, true).ConfigureAwait(false);
            }
            // A source with no widgets produces no log line at all.
            if (widgetPaths.Count > 0)
                DLogger.Log(this, $"[DuplicateProject] Copied {widgetPaths.Count} Play2D widget record(s)", memberName: "CopyPlay2dWidgetAssetsAsync");
        }
        catch (Exception ex)
        {
            // CopyProjectRootSingletonAsync catches its own exceptions, so this handler mostly
            // sees failures from the manifest fetch or the path filter.
            DLogger.LogError(this, $"[DuplicateProject] Error copying Play2D widget records: {ex.Message} — the duplicate's widget library may be incomplete", memberName: "CopyPlay2dWidgetAssetsAsync");
        }
    }

    public event Action<string, string>? PlayfieldDefinitionReset;

    /// <summary>
    /// Copies a project-root singleton JSON file from source to target with optional GUID remapping.
    /// </summary>
    private async Task CopyProjectRootSingletonAsync(
        string fileName,
        string sourceProjectUid,
        string targetProjectUid,
        DuplicationDiagnostics diagnostics,
        ILibraryDataManager? ldm,
        bool remapGuids = true)
    {
        try
        {
            // A null data manager skips the file silently: no log entry, no WriteLog entry, no
            // RetryBuffer entry.
            if (ldm == null) return;

            // Load source bytes through the retry pipeline
            var sourceBytes = await LoadCopySourceBytesWithRetryAsync(ldm, sourceProjectUid, fileName).ConfigureAwait(false);

            // Null and zero-length bytes are both treated as an absent file. Nothing is logged to
            // WriteLog, so verification will not expect this path on the target.
            if (sourceBytes == null || sourceBytes.Length == 0)
            {
                DLogger.Log(this, $"[DuplicateProject] Source has no {fileName}, skipping", memberName: "CopyProjectRootSingletonAsync");
                return;
            }

            // GUID remapping: replace old GUIDs with new GUIDs in JSON.
            // Skipped (remapGuids:false) for files whose bytes must stay as copied.
            var updatedBytes = remapGuids
                ? ReplaceGuidsInJson(sourceBytes, diagnostics.GuidTranslations, sourceProjectUid, targetProjectUid)
                : sourceBytes;

            // Store for grandchild retry (failure recovery fallback)
            if (diagnostics.Counters != null)
                diagnostics.Counters.RetryBuffer[fileName] = updatedBytes;

            // Save to target project through the write pipeline
            var singletonSaved = await WriteCopiedBytesWithRetryAsync(
                () => ldm.CreateBytes(targetProjectUid, fileName, updatedBytes)).ConfigureAwait(false);

            // The entry is added whether or not the save succeeded, and Iteration 0 marks it as
            // the first write. Because BuildExpectedAssetPaths ignores Success, a failed save here
            // still counts as expected and can be resubmitted from RetryBuffer. When Counters is
            // null the file is neither buffered nor logged, so it falls outside verification.
            diagnostics.Counters?.WriteLog.Add(new WriteLogEntry
            {
                AssetPath = fileName,
                ByteSize = updatedBytes.Length,
                TimestampUtc = DateTime.UtcNow.ToString("o"),
                Iteration = 0,
                Success = singletonSaved,
                ErrorMessage = singletonSaved ? null : $"CreateBytes returned false for {fileName}"
            });

            if (singletonSaved)
            {
                DLogger.Log(this, $"[DuplicateProject] Copied {fileName} ({updatedBytes.Length} bytes)", memberName: "CopyProjectRootSingletonAsync");
            }
            else
            {
                DLogger.LogError(this, $"[DuplicateProject] Failed to save {fileName} after 3 attempt(s)", memberName: "CopyProjectRootSingletonAsync");
            }
        }
        catch (Exception ex)
        {
            // The caller never learns that the copy failed. If the exception comes before the
            // WriteLog entry is added, verification will not look for this file.
            DLogger.LogError(this, $"[DuplicateProject] Error copying {fileName}: {ex.Message}", memberName: "CopyProjectRootSingletonAsync");
        }
    }

    /// <summary>
    /// Collects the distinct non-empty paths in the log, compared case-insensitively, regardless of
    /// Success or Iteration. Example: entries "a.json" (iteration 0, failed), "A.JSON" (iteration
    /// 1, succeeded) and "b.json" yield two expected paths.
    /// </summary>
    internal static HashSet<string> BuildExpectedAssetPaths(IEnumerable<WriteLogEntry> writeLog)
    {
        var expected = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var entry in writeLog)
        {
            if (!string.IsNullOrEmpty(entry.AssetPath))
                expected.Add(entry.AssetPath!);
        }
        return expected;
    }

    /// <summary>
    /// Loops: list the target manifest, diff it against the expected paths, resubmit missing files
    /// from RetryBuffer, wait, repeat. Returns the last pass reached, the files still missing when
    /// it gave up, and the files that were saved again at least once. diagnostics.Counters is
    /// dereferenced without a null check, so it must be set.
    /// </summary>
    internal async Task<(int retryIterations, List<string> finalMissingFiles, List<string> allResubmittedFiles)> VerifyAndRetryMissingFilesAsync(
        string targetProjectUid,
        lanrovel.client.CatalogsMgr.IAssetsApi assetsApi,
        DuplicationDiagnostics diagnostics,
        IProgress<DuplicationProgress>? progress)
    {
        int retryIterations = 0;
        var finalMissingFiles = new List<string>();
        var allResubmittedFiles = new List<string>();

        // Built once before the loop; entries added during retries name the same paths, so the set
        // does not need rebuilding.
        var expectedPaths = BuildExpectedAssetPaths(diagnostics.Counters.WriteLog);
        DLogger.Log(this, $"[DuplicateProject] Verification: {expectedPaths.Count} files expected on server", memberName: "VerifyAndRetryMissingFilesAsync");

        // At most 10 verification passes: the initial check, then a re-check
        // after each resubmit pass.
        for (int iteration = 1; iteration <= 10; iteration++)
        {
            // Progress stays pinned at 97% during checking and resubmitting, and moves to 98% only
            // when every file is confirmed.
            progress?.Report(new DuplicationProgress
            {
                CurrentAssetName = $"Checking all files are at destination... (pass {iteration})",
                ProgressPercentageOverride = 97
            });

            // A null manifest or null OwnAssets leaves serverPaths empty, so every expected path
            // counts as missing on this pass.
            var manifest = await assetsApi.GetAssetsCollection(targetProjectUid).ConfigureAwait(false);

            var serverPaths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            if (manifest?.OwnAssets != null)
            {
                foreach (var asset in manifest.OwnAssets)
                {
                    if (!string.IsNullOrEmpty(asset.AssetPath))
                        serverPaths.Add(asset.AssetPath);
                }
            }

            // Missing means expected but absent from the server listing, compared
            // case-insensitively.
            var missingPaths = new List<string>();
            foreach (var expected in expectedPaths)
            {
                if (!serverPaths.Contains(expected))
                    missingPaths.Add(expected);
            }

            // An empty expected set passes on the first pass, returning 1 with both lists empty.
            // finalMissingFiles stays empty on this route because it is only filled in the give-up
            // branch.
            if (missingPaths.Count == 0)
            {
                DLogger.Log(this, $"[DuplicateProject] Verification PASSED: all {expectedPaths.Count} files confirmed (iteration {iteration})", memberName: "VerifyAndRetryMissingFilesAsync");
                retryIterations = iteration;
                progress?.Report(new DuplicationProgress
                {
                    CurrentAssetName = "All files confirmed at destination",
                    ProgressPercentageOverride = 98
                });
                break;
            }

            DLogger.LogWarning(this, $"[DuplicateProject] Verification iteration {iteration}: {missingPaths.Count}/{expectedPaths.Count} files missing, resubmitting...", memberName: "VerifyAndRetryMissingFilesAsync");

            // Records the pass reached even when the loop later stops, so the certificate can
            // report how many passes ran.
            retryIterations = iteration;
            progress?.Report(new DuplicationProgress
            {
                CurrentAssetName = $"Resubmitting {missingPaths.Count} missing file(s)... (pass {iteration})",
                ProgressPercentageOverride = 97
            });

            int resubmitIndex = 0;
            int resubmittable = 0;
            foreach (var missingPath in missingPaths)
            {
                resubmitIndex++;

                // Paths without buffered bytes (written by other routes, or never buffered) cannot
                // be resubmitted. They do not count towards resubmittable.
                if (!diagnostics.Counters.RetryBuffer.TryGetValue(missingPath, out var retryBytes))
                {
                    DLogger.LogError(this, $"[DuplicateProject] Retry {iteration}: No bytes in RetryBuffer for {missingPath}", memberName: "VerifyAndRetryMissingFilesAsync");
                    continue;
                }

                // Hold this file back while a file it depends on is still absent
                // from the target: resubmitting it now could only lose the same
                // race again. The next pass's re-verification releases it once
                // the dependency is confirmed.
                if (diagnostics.Counters.ResubmitOnlyAfter.TryGetValue(missingPath, out var dependency)
                    && !serverPaths.Contains(dependency))
                {
                    DLogger.LogWarning(this, $"[DuplicateProject] Retry {iteration}: holding {missingPath} back until {dependency} is confirmed at the destination", memberName: "VerifyAndRetryMissingFilesAsync");
                    continue;
                }
                // Counted before the save, so a file whose save fails or throws still keeps the
                // loop going to another pass.
                resubmittable++;

                try
                {
                    // A non-null result counts as success here. Whether the file actually appears
                    // is only checked on the next pass's manifest listing.
                    var result = await assetsApi.SaveBinaryAssetAsync(targetProjectUid, missingPath, retryBytes).ConfigureAwait(false);
                    bool retrySuccess = result != null;

                    // The entry carries the pass number as Iteration, which separates retries from
                    // first writes (Iteration 0) in the certificate's log.
                    diagnostics.Counters.WriteLog.Add(new WriteLogEntry
                    {
                        AssetPath = missingPath,
                        ByteSize = retryBytes.Length,
                        TimestampUtc = DateTime.UtcNow.ToString("o"),
                        Iteration = iteration,
                        Success = retrySuccess,
                        ErrorMessage = retrySuccess ? null : "SaveBinaryAssetAsync returned null on retry"
                    });

                    if (retrySuccess)
                    {
                        // The Contains check keeps the list distinct when the same file is
                        // resubmitted in several passes.
                        if (!allResubmittedFiles.Contains(missingPath))
                            allResubmittedFiles.Add(missingPath);
                    }
                }
                catch (Exception ex)
                {
                    // An exception is logged with its message and the loop moves on to the next
                    // missing file. It does not end the pass.
                    diagnostics.Counters.WriteLog.Add(new WriteLogEntry
                    {
                        AssetPath = missingPath,
                        ByteSize = retryBytes.Length,
                        TimestampUtc = DateTime.UtcNow.ToString("o"),
                        Iteration = iteration,
                        Success = false,
                        ErrorMessage = ex.Message
                    });
                    DLogger.LogError(this, $"[DuplicateProject] Retry {iteration}: Exception resubmitting {missingPath}: {ex.Message}", memberName: "VerifyAndRetryMissingFilesAsync");
                }
            }

            // No file in this pass could be resubmitted (no buffered bytes, or held
            // back on a dependency that is still absent), so no further pass can
            // make progress.
            bool cannotMakeProgress = resubmittable == 0;

            // On the last pass, or when no pass can make progress, re-fetch the
            // manifest and record the files that are still missing.
            if (iteration == 10 || cannotMakeProgress)
            {
                // A fresh listing is taken after this pass's resubmits, so files that just landed
                // are not reported missing. Example: pass 3 resubmits nothing and finds 2 files
                // missing; if the re-fetch shows one of them arrived, finalMissingFiles gets 1
                // entry.
                manifest = await assetsApi.GetAssetsCollection(targetProjectUid).ConfigureAwait(false);
                var finalServerPaths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                if (manifest?.OwnAssets != null)
                {
                    foreach (var asset in manifest.OwnAssets)
                    {
                        if (!string.IsNullOrEmpty(asset.AssetPath))
                            finalServerPaths.Add(asset.AssetPath);
                    }
                }

                foreach (var expected in expectedPaths)
                {
                    if (!finalServerPaths.Contains(expected))
                        finalMissingFiles.Add(expected);
                }

                // The word is "retry" when iteration is 1 and "retries" otherwise.
                if (finalMissingFiles.Count > 0)
                    DLogger.LogError(this, $"[DuplicateProject] FAILED: {finalMissingFiles.Count} files still missing after {iteration} retr{(iteration == 1 ? "y" : "ies")}", memberName: "VerifyAndRetryMissingFilesAsync");
            }

            // This is the only early stop besides a full confirmation. When pass 10 ends with
            // resubmits, the loop simply ends after the delay.
            if (cannotMakeProgress)
            {
                DLogger.LogError(this,
                    $"[DuplicateProject] Verification stopped at pass {iteration}: none of the {missingPaths.Count} missing file(s) can be resubmitted",
                    memberName: "VerifyAndRetryMissingFilesAsync");
                break;
            }

            // Give the server a moment to commit this pass's resubmits before
            // re-listing the manifest.
            if (VerifyPassPropagationDelayMs > 0)
                await Task.Delay(VerifyPassPropagationDelayMs).ConfigureAwait(false);
        }

        // finalMissingFiles is non-empty only if the loop ended through pass 10 or through a
        // stall, and files were still absent at the final listing.
        return (retryIterations, finalMissingFiles, allResubmittedFiles);
    }

    /// <summary>
    /// Generates a duplication certificate and saves it to the target project.
    /// </summary>
    private async Task SaveDuplicationCertificateAsync(
        string sourceProjectUid,
        string targetProjectUid,
        string sourceProjectName,
        string targetProjectName,
        string duplicationStartedAt,
        int retryIterations,
        List<string> allResubmittedFiles,
        List<string> finalMissingFiles,
        DuplicationDiagnostics diagnostics,
        lanrovel.client.CatalogsMgr.ICatalogApi<lanrovel.shared.CatalogsMgr.Models.GameProject> api,
        ILibraryDataManager? ldm)
    {
        // Any failure is logged as a warning only, which leaves the duplicate without a
        // certificate but does not fail the duplication.
        try
        {
            // Timestamps use the round-trip "o" format, and CompletedAtUtc is taken when the
            // certificate object is built.
            var certificate = new DuplicationCertificate
            {
                SourceCatalogUid = sourceProjectUid,
                TargetCatalogUid = targetProjectUid,
                SourceProjectName = sourceProjectName,
                TargetProjectName = targetProjectName,
                StartedAtUtc = duplicationStartedAt,
                CompletedAtUtc = DateTime.UtcNow.ToString("o"),
                TotalRetryIterations = retryIterations,
                ResubmittedFiles = allResubmittedFiles,
                MissingFiles = finalMissingFiles
            };

            // Populate WriteLog
            if (diagnostics.Counters?.WriteLog != null)
            {
                // A new list holding the log's entries, so retries logged afterwards do not alter
                // the certificate. TotalFilesExpected counts distinct paths, the same way
                // verification does.
                certificate.WriteLog = new List<WriteLogEntry>(diagnostics.Counters.WriteLog);
                var expectedPaths = BuildExpectedAssetPaths(certificate.WriteLog);
                certificate.TotalFilesExpected = expectedPaths.Count;
            }

            // Populate GUID translations
            if (diagnostics.GuidTranslations != null)
            {
                // A key that is already present is overwritten instead of throwing.
                foreach (var kvp in diagnostics.GuidTranslations)
                    certificate.GuidTranslations[kvp.Key] = kvp.Value;
            }

            // Components whose file type is not copied - reported so they
            // are never silently absent from the duplicate.
            certificate.UncopyableEnvelopes.AddRange(diagnostics.UnclassifiedEnvelopePaths);

            // Populate FinalManifestSnapshot from actual server state
            var assetsApi = api.GetAssetsApi();
            // Without an assets API, TotalFilesConfirmed and the snapshot keep their initial
            // values.
            if (assetsApi != null)
            {
                var finalManifest = await assetsApi.GetAssetsCollection(targetProjectUid).ConfigureAwait(false);
                if (finalManifest?.OwnAssets != null)
                {
                    // Counts every own asset on the target, including files outside the expected
                    // set, so it can differ from TotalFilesExpected even when nothing is missing.
                    certificate.TotalFilesConfirmed = finalManifest.OwnAssets.Count;
                    foreach (var asset in finalManifest.OwnAssets)
                    {
                        certificate.FinalManifestSnapshot.Add(new AssetSnapshot
                        {
                            AssetPath = asset.AssetPath,
                            Version = asset.Version,
                            LastModified = asset.LastModified
                        });
                    }
                }
            }

            // Build summary
            certificate.Summary.Add($"Duplication of '{sourceProjectName}' -> '{targetProjectName}'");
            certificate.Summary.Add($"Started: {duplicationStartedAt}");
            certificate.Summary.Add($"Completed: {certificate.CompletedAtUtc}");
            certificate.Summary.Add($"Files expected: {certificate.TotalFilesExpected}");
            certificate.Summary.Add($"Files confirmed on server: {certificate.TotalFilesConfirmed}");
            certificate.Summary.Add($"Verification passes: {retryIterations}");
            // Each resubmitted path is listed indented beneath its count line, so the summary
            // reads top to bottom.
            if (allResubmittedFiles.Count > 0)
            {
                certificate.Summary.Add($"Files resubmitted: {allResubmittedFiles.Count}");
                foreach (var f in allResubmittedFiles)
                    certificate.Summary.Add($"  - {f}");
            }
            else
            {
                certificate.Summary.Add("No files needed resubmission");
            }
            certificate.Summary.Add($"Components with an uncopyable file type: {certificate.UncopyableEnvelopes.Count}");
            // FILES STILL MISSING and the all-confirmed line are mutually exclusive and rest only
            // on finalMissingFiles.
            if (finalMissingFiles.Count > 0)
            {
                certificate.Summary.Add($"FILES STILL MISSING: {finalMissingFiles.Count}");
                foreach (var f in finalMissingFiles)
                    certificate.Summary.Add($"  - {f}");
            }
            else
            {
                certificate.Summary.Add("Result: ALL FILES CONFIRMED");
            }
            certificate.Summary.Add($"GUID translations: {certificate.GuidTranslations.Count}");

            // Serialize and save
            var json = JsonConvert.SerializeObject(certificate, Formatting.Indented);
            // The indented JSON is stored as UTF-8 bytes.
            var certificateBytes = System.Text.Encoding.UTF8.GetBytes(json);

            // With no data manager the certificate is built but never saved. Because the manifest
            // snapshot is taken before this save, the certificate file is not part of the snapshot
            // it records.
            if (ldm != null)
            {
                var saved = await WriteCopiedBytesWithRetryAsync(
                    () => ldm.CreateBytes(targetProjectUid, "_duplication_certificate.json", certificateBytes)).ConfigureAwait(false);
                if (saved)
                {
                    DLogger.Log(this, $"[DuplicateProject] Certificate saved ({certificateBytes.Length} bytes)", memberName: "SaveDuplicationCertificateAsync");
                }
                else
                {
                    DLogger.LogWarning(this, "[DuplicateProject] Failed to save certificate", memberName: "SaveDuplicationCertificateAsync");
                }
            }
        }
        catch (Exception ex)
        {
            DLogger.LogWarning(this, $"[DuplicateProject] Failed to generate certificate: {ex.Message}", memberName: "SaveDuplicationCertificateAsync");
        }
    }

    /// <summary>
    /// Parses a list of playfields to keep, one per line. A line is either a name
    /// (kept under the same name) or "source => target"; blank lines and lines
    /// starting with // are skipped. Returns null and sets error for a malformed line.
    /// </summary>
    public static IReadOnlyList<(string, string)>? ParseKeepPlayfields(string text, out string? error)
    {
        // error stays null on every successful return, including for empty input.
        error = null;
        var entries = new List<(string, string)>();
        // Null, empty or whitespace-only text gives an empty list, not null.
        if (string.IsNullOrWhiteSpace(text))
            return entries;

        // CRLF is normalised to LF before splitting. A stray CR left at the end of a line is
        // removed by the Trim that follows.
        var lines = text.Replace("\r\n", "\n").Split('\n');
        for (int i = 0; i < lines.Length; i++)
        {
            var line = lines[i].Trim();
            if (line.Length == 0 || line.StartsWith("//", StringComparison.Ordinal))
                continue;

            // "Arena => Arena2" becomes ("Arena", "Arena2"); "Lobby" with no arrow becomes
            // ("Lobby", "Lobby").
            int arrow = line.IndexOf("=>", StringComparison.Ordinal);
            if (arrow < 0)
            {
                entries.Add((line, line));
                continue;
            }

            // A second arrow, as in "a => b => c", makes the whole parse fail instead of dropping
            // just that line.
            if (line.IndexOf("=>", arrow + 2, StringComparison.Ordinal) >= 0)
            {
                // The reported line number is 1-based and counts blank and comment lines too, so
                // it matches the user's text.
                error = $"line {i + 1} has more than one '=>': \"{line}\"";
                return null;
            }

            var from = line.Substring(0, arrow).Trim();
            var to = line.Substring(arrow + 2).Trim();
            // A line such as "=> Arena2" or "Arena =>" fails because one side is empty after
            // trimming.
            if (from.Length == 0 || to.Length == 0)
            {
                error = $"line {i + 1} needs a name on both sides of '=>': \"{line}\"";
                return null;
            }

            // Duplicate sources or targets are not checked, and entries keep the order of the
            // input lines.
            entries.Add((from, to));
        }
        return entries;
    }
}
