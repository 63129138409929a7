using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using DORROVAN.Shared.Data.Cache;
using DORROVAN.Shared.Logging;
using DORROVAN.Shared.Models;
using DORROVAN.Shared.Services;

namespace DORROVAN.Shared.Data
{
    /// <summary>
    /// Project → Update project: wipe a project's contents back to an empty
    /// template while keeping named playfields. Each one is reset in place as
    /// a fresh blank playfield under the same envelope id, so a widget
    /// composition written against that playfield keeps resolving.
    /// </summary>
    public partial class CatalogService
    {
        /// <summary>
        /// Pure planner: categorise the project's assets by name. Kept
        /// playfields are matched case-insensitively on their current or
        /// their new name and must match exactly one playfield; no project
        /// IO — preview and execute both start here.
        /// </summary>
        public static ProjectResetPlan PlanProjectReset(
            LibraryFolderManifest? manifest,
            IReadOnlyList<(string from, string to)> keepPlayfields)
        {
            if (manifest?.folderAssets == null)
                return ProjectResetPlan.Refuse(ProjectResetReason.ManifestUnavailable,
                    "the project's folder manifest is unavailable");
            keepPlayfields ??= Array.Empty<(string from, string to)>();
            var assets = manifest.folderAssets.Where(a => a != null && !string.IsNullOrEmpty(a.assetPath)).ToList();

            // Trash entries are excluded from matching but still appear in assets, so they fall
            // into the delete lists.
            bool inTrash(LibraryFolderAsset a) => a.folderUid == "__deleted__";

            // Kept playfields: match on the manifest's CURRENT name
            // (case-insensitive), must be unique on each side.
            var playfields = assets.Where(a => !inTrash(a) && EnvelopePaths.GetEnvelopeType(a.assetPath) == EnvelopeType.Playfield).ToList();
            var targetByPath = new Dictionary<string, (string from, string to)>(StringComparer.Ordinal);
            // Keep entries whose playfield doesn't exist are reported as skipped.
            var skipped = new List<string>();
            foreach (var (fromRaw, toRaw) in keepPlayfields)
            {
                var from = (fromRaw ?? "").Trim();
                var to = (toRaw ?? "").Trim();
                // Whitespace-only names trim to empty and refuse the whole plan rather than being
                // skipped.
                if (from.Length == 0 || to.Length == 0)
                    return ProjectResetPlan.Refuse(ProjectResetReason.KeepListInvalid,
                        "a keep-playfields mapping has an empty name", new[] { "empty name" });
                // Either side may carry a rename already done in the confirm
                // UI, so a playfield matches on its old or its new name.
                var candidates = playfields.Where(p => string.Equals((p.displayName ?? "").Trim(), from, StringComparison.OrdinalIgnoreCase)
                    || string.Equals((p.displayName ?? "").Trim(), to, StringComparison.OrdinalIgnoreCase)).ToList();
                // A keep entry with no matching playfield does not refuse; it is reported back
                // through SkippedFrom.
                if (candidates.Count == 0)
                {
                    skipped.Add(from); // playfield doesn't exist → nothing to reset
                    continue;
                }
                if (candidates.Count > 1)
                    return ProjectResetPlan.Refuse(ProjectResetReason.AmbiguousPlayfieldName,
                        $"'{from}' (or its new name '{to}') matches {candidates.Count} playfields — rename or delete the extra ones first",
                        new[] { from, to, candidates.Count.ToString(System.Globalization.CultureInfo.InvariantCulture) });
                string path = candidates[0].assetPath;
                // Two keep entries can land on the same playfield, e.g. ("A","B") and ("B","B")
                // both match playfield "A"-renamed-to-"B"; identical targets are deduplicated,
                // differing ones refused.
                if (targetByPath.TryGetValue(path, out var existing))
                {
                    if (string.Equals(existing.to, to, StringComparison.OrdinalIgnoreCase))
                        continue; // same mapping twice — harmless
                    return ProjectResetPlan.Refuse(ProjectResetReason.MappedTwice,
                        $"playfield '{candidates[0].displayName}' is mapped to both '{existing.to}' and '{to}'",
                        new[] { candidates[0].displayName ?? from, existing.to, to });
                }
                // Stores the manifest's actual display name as "from", not the typed text, so
                // messages and kept tokens use the real current name.
                targetByPath[path] = (candidates[0].displayName ?? from, to);
            }

            // Refuse up front if two kept playfields would end up with the
            // same name — rename/delete one first.
            var collisions = targetByPath.GroupBy(kv => kv.Value.to, StringComparer.OrdinalIgnoreCase)
                .FirstOrDefault(g => g.Count() > 1);
            if (collisions != null)
                return ProjectResetPlan.Refuse(ProjectResetReason.DuplicateKeepNames,
                    $"playfields {string.Join(" and ", collisions.Select(kv => "'" + kv.Value.from + "'"))} would both become '{collisions.Key}' — "
                    + "delete or rename one of them first", new[] { collisions.Key }.Concat(collisions.Select(kv => kv.Value.from)).ToArray());

            // Every playfield of the project must be in the keep-list;
            // refuse up front naming the ones that are not.
            var unmatched = playfields.Where(p => !targetByPath.ContainsKey(p.assetPath))
                .Select(p => string.IsNullOrEmpty(p.displayName) ? p.assetPath : p.displayName!).ToList();
            if (unmatched.Count > 0)
            {
                // Distinct reason from the collisions above: tests + the
                // confirm UI branch on the structured field, not this text.
                var names = unmatched;
                return new ProjectResetPlan
                {
                    UnmatchedPlayfields = names,
                    Reason = ProjectResetReason.UnmatchedPlayfields, ReasonArgs = names,
                    Error = $"playfield(s) {string.Join(", ", names.Select(n => "'" + n + "'"))} are not among this sample's playfields — is this the sample's project? Rename or delete them first if it is"
                };
            }
            string? rules = FindRulesEnvelopePathInManifest(manifest);
            string? ai = FindAiEnvelopePathInManifest(manifest);

            var kept = targetByPath.Select(kv => new ProjectResetKeptPlayfield(kv.Value.from, kv.Value.to, EnvelopePaths.ExtractEnvelopeId(kv.Key), kv.Key)).ToList();
            var deletePlayfields = new List<string>();
            var deleteOthers = new List<string>();
            var seenDelete = new HashSet<string>(StringComparer.Ordinal);
            foreach (var a in assets)
            {
                // The manifest may list a path more than once; each path is put in at most one
                // delete list.
                if (!seenDelete.Add(a.assetPath)) continue;
                if (targetByPath.ContainsKey(a.assetPath)) continue; // kept
                // The Rules and AI envelopes survive the wipe; their payloads are cleared
                // separately after the deletes.
                if (a.assetPath == rules || a.assetPath == ai) continue; // not deleted
                if (EnvelopePaths.GetEnvelopeType(a.assetPath) == EnvelopeType.Playfield) deletePlayfields.Add(a.assetPath);
                else deleteOthers.Add(a.assetPath);
            }

            var deleteSet = new HashSet<string>(deletePlayfields.Concat(deleteOthers), StringComparer.Ordinal);
            var displayNames = new Dictionary<string, string>(StringComparer.Ordinal);
            foreach (var a in assets)
                if (deleteSet.Contains(a.assetPath)) displayNames[a.assetPath] = a.displayName ?? "";

            return new ProjectResetPlan
            {
                Kept = kept, SkippedFrom = skipped,
                DisplayNames = displayNames,
                DeletePlayfields = deletePlayfields, DeleteOthers = deleteOthers,
                RulesEnvelopePath = rules, AiEnvelopePath = ai
            };
        }

        /// <summary>
        /// Reset one playfield in place: keep its envelope id (so a widget
        /// composition's refs stay resolvable), replace its definition asset
        /// with a fresh blank one and drop the stale SetupTimeline sidecar.
        /// Returns the written definition name.
        /// </summary>
        public async Task<Result<string>> ResetPlayfieldAsync(string catalogUid, string assetPath, string? newName = null)
        {
            if (string.IsNullOrEmpty(catalogUid) || string.IsNullOrEmpty(assetPath))
                return Result<string>.Failure("ResetPlayfieldAsync: catalogUid or assetPath is empty");
            if (EnvelopePaths.GetEnvelopeType(assetPath) != EnvelopeType.Playfield)
                return Result<string>.Failure($"ResetPlayfieldAsync: '{assetPath}' is not a playfield");
            var ldm = GetLibraryDataManager(); if (ldm == null) return Result<string>.Failure("ResetPlayfieldAsync: LibraryDataManager not available");
            try
            {
                var envRes = await RequestEnvelopeAsync(catalogUid, assetPath, RequestPriority.Medium);
                if (!envRes.IsSuccess || envRes.Value == null) return Result<string>.Failure($"ResetPlayfieldAsync: envelope not loaded for '{assetPath}': {envRes.Error}");
                var env = envRes.Value;
                if (!EnvelopeUtility.TryGetDefinition(env, out var defAsset) || string.IsNullOrEmpty(defAsset!.storagePath))
                    return Result<string>.Failure($"ResetPlayfieldAsync: playfield '{assetPath}' has no definition asset");

                // Manifest name is the canonical "kept name" source, NOT the
                // envelope's internal `name`, which can drift from it.
                var manifestForListing = await ldm.RequestFolderManifestAndWaitAsync(catalogUid, RequestPriority.Medium);
                string? manifestName = manifestForListing?.folderAssets?
                    .FirstOrDefault(a => a != null && string.Equals(a.assetPath, assetPath, StringComparison.Ordinal))?.displayName;
                // Name priority: a non-blank newName (trimmed), then the manifest display name,
                // then the envelope's own name, then "New Playfield" when that is blank too.
                string finalName = newName is { } nn && !string.IsNullOrWhiteSpace(nn) ? nn.Trim()
                    : manifestName is { Length: > 0 } mn && !string.IsNullOrWhiteSpace(mn) ? mn
                    : string.IsNullOrWhiteSpace(env.name) ? "New Playfield" : env.name;
                // No named-state capture: Reset is a raw content wipe to a
                // fresh blank playfield (no widgets, no links), not a
                // keep-anything restore.
                var defBytes = BuildDefaultPlayfieldDefinitionBytes(finalName, 1);
                // The definition bytes are written before the sidecar is removed and the envelope
                // saved; a failure here returns before any other state is touched.
                if (!await ldm.AutoSaveBytesAsync(catalogUid, "gameproject", defAsset.storagePath, defBytes))
                    return Result<string>.Failure($"ResetPlayfieldAsync: failed to write the definition '{defAsset.storagePath}'");
                // The old SetupTimeline sidecar's recipe is stale now — if it
                // survived, the next load would bring the old playfield back.
                // Delete it; fail only if the delete fails and it still exists.
                var sidecarPath = EnvelopePaths.ComposeSetupTimelineSidecarPath(EnvelopePaths.ExtractEnvelopeId(assetPath));
                // "!= false" treats an unknown existence (null) like "exists", so the delete is
                // tried rather than assuming the sidecar is gone.
                if (await ldm.AssetExistsAsync(catalogUid, sidecarPath) != false)
                {
                    // A failed delete is only fatal when a second check can't rule out the sidecar
                    // still being there; a delete reporting failure on an already missing file
                    // passes.
                    if (!await ldm.DeleteAssetAsync(catalogUid, "gameproject", sidecarPath)
                        && await ldm.AssetExistsAsync(catalogUid, sidecarPath) != false)
                        return Result<string>.Failure($"ResetPlayfieldAsync: failed to delete the SetupTimeline sidecar '{sidecarPath}' — the old recipe would still load");
                }
                env.name = finalName;
                env.builtBy = null;
                env.version = 2;
                defAsset.byteSize = defBytes.Length;
                env.sizeOnDisk = defBytes.Length;
                env.modifiedAt = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
                var saveR = await SaveEnvelopeAsync(catalogUid, "gameproject", assetPath, env);
                if (!saveR.IsSuccess) return Result<string>.Failure($"ResetPlayfieldAsync: envelope save failed for '{assetPath}': {saveR.Error}");
                // Manifest name = the name the Play button lists; sync it
                // only when it differs from the final name.
                if (!string.Equals(manifestName, finalName, StringComparison.Ordinal)
                    && !await RenameComponentAsync(catalogUid, assetPath, finalName))
                    return Result<string>.Failure($"ResetPlayfieldAsync: renaming '{assetPath}' to '{finalName}' failed");
                // Without this the open playfield keeps showing its
                // pre-reset in-memory state — a subsequent save would fold it
                // back into the very definition we just reset.
                PlayfieldDefinitionReset?.Invoke(catalogUid, assetPath);
                DLogger.Log(this, $"[CatalogService] ResetPlayfieldAsync: '{assetPath}' reset in place as '{finalName}'");
                return Result<string>.Success(finalName);
            }
            catch (Exception ex) { DLogger.LogError(this, "[CatalogService] ResetPlayfieldAsync error: " + ex.Message); return Result<string>.Failure("ResetPlayfieldAsync exception: " + ex.Message); }
        }

        /// <summary>
        /// Per-project reset, preview half: plans the reset and runs the
        /// same preflight ResetProjectContentsAsync runs, WITHOUT touching
        /// anything. Returns the plan when everything reads cleanly,
        /// otherwise the structured refusal to hand to the confirm dialog.
        /// </summary>
        public async Task<ProjectResetPlan?> PreviewProjectResetAsync(string? projectUid, IReadOnlyList<(string from, string to)> keepPlayfields)
        {
            if (string.IsNullOrEmpty(projectUid))
                return ProjectResetPlan.Refuse(ProjectResetReason.NoProject, "no project is open");
            var manifest = await GetFolderManifestAsync(projectUid!, "projects");
            if (manifest == null) return ProjectResetPlan.Refuse(ProjectResetReason.ManifestUnavailable, "the project's folder manifest could not be loaded");
            var plan = PlanProjectReset(manifest, keepPlayfields);
            if (plan.Error != null) return plan;
            // Preflight returns null when every check passes, in which case the plan itself is
            // handed back.
            return await PreflightProjectResetAsync(projectUid!, manifest, plan) ?? plan;
        }

        /// <summary>
        /// Per-project reset, execute half (DESTRUCTIVE: deletes every asset
        /// outside the keep-list — the confirm dialog showed exactly which
        /// ones). Sequence: (1) re-verify prerequisites — the confirmed list
        /// still matches the fresh plan, the preflight passes and no AI
        /// history is left in the Rules envelope — stopping before anything
        /// is changed; (2) reset each kept playfield in place
        /// (ResetPlayfieldAsync), keeping its envelope id; (3) delete the
        /// rest, playfields first; (4) clear the Rules envelope's
        /// reset-scope payloads and refresh the manifest subscriptions.
        /// </summary>
        public async Task<ProjectResetResult> ResetProjectContentsAsync(
            string? projectUid, IReadOnlyList<(string from, string to)> keepPlayfields,
            IReadOnlyCollection<string>? confirmedDeletes = null)
        {
            if (string.IsNullOrEmpty(projectUid))
                return ProjectResetResult.Refused(ProjectResetReason.NoProject, "no project is open");
            if (GetLibraryDataManager() == null) return ProjectResetResult.Fail("LibraryDataManager not available");
            var manifest = await GetFolderManifestAsync(projectUid!, "projects");
            if (manifest == null) return ProjectResetResult.Refused(ProjectResetReason.ManifestUnavailable, "the project's folder manifest could not be loaded");
            var plan = PlanProjectReset(manifest, keepPlayfields);
            if (plan.Error != null) return ProjectResetResult.Refused(plan.Reason, plan.Error);
            // Delete-confirmation fingerprint: the confirm dialog showed a
            // concrete delete list; if the project changed since, the freshly
            // planned set may delete MORE — refuse and make the caller
            // re-preview rather than silently widening a confirmed
            // destructive operation.
            if (confirmedDeletes != null)
            {
                // Confirmed kept rows come as "kept:" tokens, deletes as
                // bare paths.
                var confirmed = new HashSet<string>(confirmedDeletes, StringComparer.Ordinal);
                // Any path in the fresh delete set that the dialog never listed makes this
                // non-empty; confirmed paths that are no longer planned are simply not deleted and
                // cause no refusal.
                var safeDeletes = plan.DeleteSet.Where(path => !confirmed.Contains(path)).ToList();
                var keptConfirmed = confirmed.Where(t => t.StartsWith("kept:", StringComparison.Ordinal)).ToHashSet(StringComparer.Ordinal);
                // A kept playfield whose token was not confirmed would be reset without having
                // been shown, so it refuses just like an unseen delete.
                var safeKept = plan.Kept.Where(k => !keptConfirmed.Contains(ProjectResetPlan.KeptToken(k))).ToList();
                // keptConfirmed counts every "kept:" token, while the right side counts only kept
                // rows whose token was matched; any confirmed token that no longer matches the
                // fresh plan makes the counts differ. Example: 3 confirmed tokens, plan keeps 3
                // but one was renamed, so 2 match and 3 != 2.
                bool stale = keptConfirmed.Count != plan.Kept.Count - safeKept.Count; // a CONFIRMED kept playfield is gone or renamed → refuse
                if (safeDeletes.Count > 0 || safeKept.Count > 0 || stale)
                {
                    var stillUnseen = safeDeletes.Select(path => "'" + (plan.DisplayNames.TryGetValue(path, out var n) && n.Length > 0 ? n : path) + "' would be deleted")
                        .Concat(safeKept.Select(k => "'" + k.From + "' would be reset"))
                        .Concat(stale ? new[] { "a confirmed playfield is gone or renamed" } : Array.Empty<string>());
                    return ProjectResetResult.Refused(ProjectResetReason.ChangedSinceConfirmation, "the project changed since you confirmed (" + string.Join(", ", stillUnseen) + " unseen) — reopen Update project and confirm again");
                }
            }
            var pre = await PreflightProjectResetAsync(projectUid!, manifest, plan);
            // Preflight runs after the confirmation check and before EnsureAiEnvelopeAsync, the
            // first step that may write.
            if (pre != null) return ProjectResetResult.Refused(pre.Reason, pre.Error);
            // Make sure the project has its own AI envelope before the reset.
            await EnsureAiEnvelopeAsync(projectUid!, createIfMissing: true);
            // The AI history must not live in the Rules envelope any more:
            // if it still carries AI data, stop before deleting anything.
            var dlmAi = GetLibraryDataManager();
            // The manifest is fetched fresh for this check after EnsureAiEnvelopeAsync ran, so the
            // check sees any envelope that call added.
            if (dlmAi != null && await RulesEnvelopeHasAiArtifactsAsync(dlmAi, projectUid!,
                    await dlmAi.RequestFolderManifestAndWaitAsync(projectUid, RequestPriority.Medium)))
                return ProjectResetResult.Fail("the AI history could not be moved out of the Rules envelope — nothing was deleted");
            // (2) Keep — asset contents reset in place, envelope ids kept.
            var kept = new List<ProjectResetKeptPlayfield>();
            foreach (var k in plan.Kept)
            {
                var kr = await ResetPlayfieldAsync(projectUid!, k.AssetPath, newName: k.To);
                if (!kr.IsSuccess)
                    return ProjectResetResult.Fail($"resetting playfield '{k.From}' failed: {kr.Error} — stopped before deleting anything", kept);
                kept.Add(k);
            }
            // (3) Delete — the rest of the project's content.
            {
                var dlm = GetLibraryDataManager();
                // Invalidated after the resets so the hard delete works from a listing that
                // includes the playfield saves and renames.
                if (dlm != null) await dlm.InvalidateAssetManifestCache(projectUid); // fresh listing, not a cached one
            }
            var deletedByType = new Dictionary<string, int>(StringComparer.Ordinal);
            int deletedTotal = 0;
            // Playfields are deleted as their own batch ahead of all other assets; a failure in
            // the first batch means the second is never attempted.
            foreach (var batch in new[] { plan.DeletePlayfields, plan.DeleteOthers })
            {
                if (batch.Count == 0) continue;
                int deleted; LibraryFolderManifest? manifestSaved;
                try
                {
                    (deleted, manifestSaved) = await HardDeleteAssetsAsync(projectUid, "gameproject", batch, false, false, true);
                }
                catch (SetupReferenceException refx)
                {
                    // Per-batch, so the result still reports what already
                    // happened (kept playfields reset, an earlier batch may
                    // have deleted).
                    return ProjectResetResult.Fail("deleting the old components was refused: " + refx.Message, kept);
                }
                deletedTotal += deleted;
                // A batch that deletes nothing, or whose manifest was not saved, stops the run;
                // deletedTotal already includes this batch's count.
                if (deleted == 0 || manifestSaved == null)
                    return ProjectResetResult.Fail($"deleting {batch.Count} asset(s) failed (deleted {deleted}, manifest {(manifestSaved == null ? "not saved" : "saved")})", kept);
                foreach (var p in batch)
                {
                    var t = EnvelopePaths.GetEnvelopeType(p)?.ToString() ?? "Other";
                    deletedByType[t] = deletedByType.TryGetValue(t, out var c) ? c + 1 : 1;
                }
            }
            // (4) Clear the Rules envelope's reset-scope payloads.
            var cleared = new List<string>();
            var clearErr = await ResetProjectPayloadsAsync(projectUid!, cleared);
            // Reached only after both delete batches finished; the returned failure still carries
            // the reset playfields.
            if (clearErr != null) return ProjectResetResult.Fail(clearErr, kept);
            // Refresh folder-manifest subscriptions so listeners see the
            // cleared state.
            try { var r = GetLibraryDataManager(); r?.TriggerFreshRequestsForActiveSubscriptions(DORROVAN.Shared.Data.Cache.RequestType.FolderManifest, projectUid!, ""); } catch (Exception e) { DLogger.LogWarning(this, "[CatalogService] ResetProjectContentsAsync: refresh manifest subs failed: " + e.Message); }
            DLogger.Log(this, $"[CatalogService] ResetProjectContentsAsync: {projectUid} — kept {kept.Count} playfield(s), deleted {deletedTotal} asset(s), cleared [{string.Join(", ", cleared)}]");
            return new ProjectResetResult
            {
                Ok = true, Kept = kept, SkippedFrom = plan.SkippedFrom,
                DeletedByType = deletedByType, DeletedTotal = deletedTotal, ClearedPayloads = cleared
            };
        }

        /// <summary>
        /// Read-only checks before a reset: the asset list loads, the Rules
        /// envelope's resources read cleanly, every kept playfield's
        /// definition loads, every deck in the delete set reads and the
        /// keyword manifest loads. Null = safe to begin. Never writes.
        /// </summary>
        private async Task<ProjectResetPlan?> PreflightProjectResetAsync(string projectUid, LibraryFolderManifest manifest, ProjectResetPlan plan)
        {
            var ldm = GetLibraryDataManager();
            if (ldm == null) return ProjectResetPlan.Refuse(ProjectResetReason.AssetListUnavailable, "LibraryDataManager not available");
            // Invalidate so this preflight sees the same fresh listing
            // ResetProjectContentsAsync's deletion step works from.
            await ldm.InvalidateAssetManifestCache(projectUid);
            if (await ldm.GetAssetsManifestAsync(projectUid, "gameproject") == null)
                return ProjectResetPlan.Refuse(ProjectResetReason.AssetListUnavailable,
                    "the project's asset list could not be loaded");
            // Rules resources: must parse if present; a missing resources
            // asset is fine, an unknown existence is not.
            if (plan.RulesEnvelopePath != null)
            {
                var rulesEnvId = EnvelopePaths.ExtractEnvelopeId(plan.RulesEnvelopePath!);
                var resourcesPath = EnvelopePaths.ComposeRulesProjectResourcesAssetPath(rulesEnvId);
                var km = await TryReadBytesAsync(ldm, projectUid, resourcesPath);
                // With non-empty bytes, they must parse as a JSON map. Empty or unread bytes pass
                // only when the asset is confirmed absent; null (unknown) refuses.
                bool resourcesOk = km is { Length: > 0 } ? ParseJsonMap(km!) != null : await ldm.AssetExistsAsync(projectUid, resourcesPath) == false;
                if (!resourcesOk) return ProjectResetPlan.Refuse(ProjectResetReason.ResourcesUnreadable, "the project's resources cannot be read");
            }
            // Kept playfields: every kept playfield's definition must
            // actually load before anything is deleted.
            foreach (var k in plan.Kept)
            {
                var envRes = await RequestEnvelopeAsync(projectUid, k.AssetPath, RequestPriority.Medium);
                if (!envRes.IsSuccess || envRes.Value == null
                    || !EnvelopeUtility.TryGetDefinition(envRes.Value, out var defAsset)
                    || string.IsNullOrEmpty(defAsset!.storagePath))
                    return ProjectResetPlan.Refuse(ProjectResetReason.PlayfieldUnreadable, $"playfield '{k.From}' cannot be read", new[] { k.From });
            }
            // A deck in the delete set must still be readable, as the hard
            // delete refuses unreadable ones; a deck whose asset is missing
            // is exempt.
            foreach (var path in plan.DeleteOthers)
            {
                if (EnvelopePaths.GetEnvelopeType(path) != EnvelopeType.DeckComposer) continue;
                // Only a confirmed-missing deck is exempt; an unknown existence still has to read.
                if (await ldm.AssetExistsAsync(projectUid, path) == false) continue; // missing asset → nothing to read
                var deckRes = await RequestDeckAsync<DORROVAN.Shared.Models.DeckDefinition>(projectUid, path, RequestPriority.Medium);
                if (!deckRes.IsSuccess || deckRes.Value.Definition == null)
                {
                    var name = GetDisplayNameFromManifest(manifest, path);
                    return ProjectResetPlan.Refuse(
                        ProjectResetReason.DeckUnreadable,
                        $"deck '{name}' cannot be read", new[] { name });
                }
            }
            // Refuse when the keyword manifest cannot be loaded rather than
            // treating it as empty.
            var kwRes = await RequestKeywordManifestAsync(projectUid, RequestPriority.Medium);
            // A keyword manifest that can't be loaded refuses the reset instead of counting as
            // empty.
            if (!kwRes.IsSuccess || kwRes.Value == null) return ProjectResetPlan.Refuse(ProjectResetReason.KeywordsUnreadable, $"the keyword manifest could not be loaded: {kwRes.Error}");
            return null;
        }
    }
}
