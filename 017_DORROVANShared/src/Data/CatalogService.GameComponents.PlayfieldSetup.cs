/*
 * Persists a playfield's setup data in a catalog: its setup timeline JSON, plugin and widget info,
 * player count, and board definitions. Most public methods follow one path. They check their
 * arguments, load the playfield with RequestPlayfieldV2Async, and require a definition plus its
 * storage path. They then change that definition in memory and write it back once with
 * SaveDefinitionAsync, turning every failure or exception into a failed Result with a message. The
 * timeline also lives in a sidecar file found through the playfield's envelope id; readers prefer
 * the sidecar and fall back to the definition's embedded copy. Plugin edits merge a session map
 * over freshly loaded info, using JSON snapshots as a baseline, and board edits run a caller's
 * mutate callback and then clear the envelope's thumbnail fingerprint.
 */
using DORROVAN.Shared.Data;
using DORROVAN.Shared.Logging;
using DORROVAN.Shared.Services;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;

namespace DORROVAN.Shared.Data
{
    public partial class CatalogService : IDiagnosticProvider
    {
        /// <summary>
        /// Saves a setup timeline into the playfield's definition. The timeline becomes the definition's
        /// <c>SetupTimelineJson</c> and the freeform table is enabled. When <paramref name="resolveBuiltinPlugin"/>
        /// is given, the definition's <c>PluginInfo</c> is reconciled against the referenced plugin names.
        /// When <paramref name="resolveWidget"/> is given, <c>WidgetInfo</c> is refreshed for every referenced
        /// widget and entries that are no longer referenced are removed.
        /// </summary>
        public async Task<Result<PluginReconcileReport>> SaveSetupTimelineJsonAsync(
            string catalogUid,
            string playfieldEnvelopePath,
            string timelineJson,
            IEnumerable<string> referencedPluginNames,
            Func<string, PluginInfoEntry>? resolveBuiltinPlugin = null,
            IEnumerable<string>? referencedWidgetUids = null,
            Func<string, Task<WidgetInfoEntry?>>? resolveWidget = null)
        {
            // These checks run before any load; null and empty strings both produce a Failure
            // naming the argument, so bad input never reaches the catch block.
            if (string.IsNullOrEmpty(catalogUid))
                return Result<PluginReconcileReport>.Failure("SaveSetupTimelineJsonAsync: catalogUid is empty");
            if (string.IsNullOrEmpty(playfieldEnvelopePath))
                return Result<PluginReconcileReport>.Failure("SaveSetupTimelineJsonAsync: playfieldEnvelopePath is empty");
            if (string.IsNullOrEmpty(timelineJson))
                return Result<PluginReconcileReport>.Failure("SaveSetupTimelineJsonAsync: timelineJson is empty");

            try
            {
                // The definition is fetched at the start of every save, and all the edits below
                // are made on that fetched object before a single write.
                var loaded = await RequestPlayfieldV2Async(catalogUid, playfieldEnvelopePath, RequestPriority.Medium);
                if (!loaded.IsSuccess)
                    return Result<PluginReconcileReport>.Failure(
                        $"SaveSetupTimelineJsonAsync: failed to load playfield '{playfieldEnvelopePath}': {loaded.Error}");

                var data = loaded.Value;
                var def = data.Definition;
                if (def == null)
                    return Result<PluginReconcileReport>.Failure(
                        $"SaveSetupTimelineJsonAsync: playfield '{playfieldEnvelopePath}' loaded a null definition");
                // DefinitionPath is the target SaveDefinitionAsync writes to; without it the edit
                // could not be persisted, so the method stops before changing anything.
                if (string.IsNullOrEmpty(data.DefinitionPath))
                    return Result<PluginReconcileReport>.Failure(
                        $"SaveSetupTimelineJsonAsync: playfield '{playfieldEnvelopePath}' has no definition storage path");

                // The timeline and the freeform flag are set together and both reach storage in
                // the one SaveDefinitionAsync call below; the sidecar file is not written here.
                def.SetupTimelineJson = timelineJson;
                def.EnableFreeformTable = true;

                // With no builtin resolver this empty report is what gets returned, PluginInfo is
                // left as loaded, and the log line prints four empty lists.
                var reconcileReport = new PluginReconcileReport();
                if (resolveBuiltinPlugin != null)
                {
                    // Created on demand so ReconcileBuiltins always receives a dictionary it can
                    // edit in place.
                    def.PluginInfo ??= new Dictionary<string, PluginInfoEntry>();
                    reconcileReport = PluginInfoReconciler.ReconcileBuiltins(
                        def.PluginInfo, referencedPluginNames, resolveBuiltinPlugin);
                }

                // An unresolvable widget that was baked before keeps its previous entry.
                if (resolveWidget != null)
                {
                    def.WidgetInfo ??= new Dictionary<string, WidgetInfoEntry>();
                    // The HashSet drops duplicate uids, so each widget is resolved once. A null
                    // uid list counts as nothing referenced, and the pruning below then empties
                    // WidgetInfo completely.
                    var referencedWidgetKeys = new HashSet<string>(referencedWidgetUids ?? Enumerable.Empty<string>());
                    foreach (var uid in referencedWidgetKeys)
                    {
                        // Resolvers are awaited one uid at a time; if one throws, control jumps to
                        // the catch and the definition is not saved.
                        var resolved = await resolveWidget(uid);
                        // Example: referenced {a, b}, a resolves, b returns null. Entry a is
                        // overwritten. If b was stored before it keeps that entry; if not, only
                        // the error is logged and b stays absent.
                        if (resolved != null)
                            def.WidgetInfo[uid] = resolved;
                        else if (!def.WidgetInfo.ContainsKey(uid))
                            DLogger.LogError(this, $"[CatalogService] SaveSetupTimelineJsonAsync: referenced widget '{uid}' not resolvable and not previously baked — its instances will not render");
                    }

                    // Widgets no longer referenced by the timeline are pruned.
                    foreach (var orphan in def.WidgetInfo.Keys.Where(uid => !referencedWidgetKeys.Contains(uid)).ToList())
                        def.WidgetInfo.Remove(orphan);
                }

                // When SaveDefinitionAsync returns false the reconcile report is discarded and
                // only a Failure naming the definition path comes back.
                if (!await SaveDefinitionAsync(catalogUid, data.DefinitionPath, def, true))
                    return Result<PluginReconcileReport>.Failure(
                        $"SaveSetupTimelineJsonAsync: SaveDefinitionAsync failed for '{data.DefinitionPath}'");

                // The report sets are only logged here; the caller gets the same report object in
                // the Success result.
                DLogger.Log(this, $"[CatalogService] Saved SetupTimeline JSON to playfield def '{data.DefinitionPath}' — " +
                         $"baked [{string.Join(", ", reconcileReport.Baked)}], custom-kept [{string.Join(", ", reconcileReport.CustomKept)}], " +
                         $"MISSING [{string.Join(", ", reconcileReport.Missing)}], pruned [{string.Join(", ", reconcileReport.Pruned)}]");
                return Result<PluginReconcileReport>.Success(reconcileReport);
            }
            catch (Exception ex)
            {
                // This catch covers the load, both resolver callbacks and the save; only the
                // exception message is logged and returned.
                DLogger.LogError(this, "[CatalogService] SaveSetupTimelineJsonAsync error: " + ex.Message);
                return Result<PluginReconcileReport>.Failure("SaveSetupTimelineJsonAsync exception: " + ex.Message);
            }
        }

        /// <summary>
        /// Upserts plugin entries into the playfield's <c>PluginInfo</c>. Each entry must carry a name and at
        /// least one source file; it is stored as non-builtin with a freshly computed <c>CodeVersion</c> and
        /// bake timestamp, keyed by its plugin key, keeping any pin the existing entry carries.
        /// </summary>
        public async Task<Result<bool>> UpsertPlayfieldPluginsAsync(
            string catalogUid,
            string playfieldEnvelopePath,
            IEnumerable<PluginInfoEntry> entries)
        {
            // The entries sequence itself is not null-checked; enumerating a null sequence throws,
            // and the catch below turns that into a Failure.
            if (string.IsNullOrEmpty(catalogUid))
                return Result<bool>.Failure("UpsertPlayfieldPluginsAsync: catalogUid is empty");
            if (string.IsNullOrEmpty(playfieldEnvelopePath))
                return Result<bool>.Failure("UpsertPlayfieldPluginsAsync: playfieldEnvelopePath is empty");

            try
            {
                var loaded = await RequestPlayfieldV2Async(catalogUid, playfieldEnvelopePath, RequestPriority.Medium);
                if (!loaded.IsSuccess)
                    return Result<bool>.Failure(
                        $"UpsertPlayfieldPluginsAsync: failed to load playfield '{playfieldEnvelopePath}': {loaded.Error}");

                var data = loaded.Value;
                var def = data.Definition;
                if (def == null)
                    return Result<bool>.Failure(
                        $"UpsertPlayfieldPluginsAsync: playfield '{playfieldEnvelopePath}' loaded a null definition");
                if (string.IsNullOrEmpty(data.DefinitionPath))
                    return Result<bool>.Failure(
                        $"UpsertPlayfieldPluginsAsync: playfield '{playfieldEnvelopePath}' has no definition storage path");

                // One timestamp serves the whole batch, so every entry written by this call gets
                // the same BakedAtUtc and the same time input to ComputeCodeVersion.
                var now = DateTime.UtcNow;
                def.PluginInfo ??= new Dictionary<string, PluginInfoEntry>();
                var count = 0;
                foreach (var entry in entries)
                {
                    // Checks happen entry by entry inside the loop, so an invalid entry returns a
                    // Failure before the save even if earlier entries were already placed into the
                    // loaded definition's map.
                    if (entry == null || string.IsNullOrWhiteSpace(entry.Name)
                        || entry.SourceFiles == null || entry.SourceFiles.Count == 0)
                        return Result<bool>.Failure(
                            "UpsertPlayfieldPluginsAsync: every entry needs a Name and at least one source file");

                    // The caller's entry objects are changed directly, and those same instances
                    // are what get stored in PluginInfo.
                    entry.IsBuiltin = false;
                    entry.CodeVersion = PluginInfoReconciler.ComputeCodeVersion(entry.SourceFiles, now);
                    // Quoted T and Z literals around 24-hour fields give whole-second precision
                    // with no fractional part; the value comes from UtcNow, which is why Z is
                    // appended.
                    entry.BakedAtUtc = now.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'");
                    // Entries are stored under PluginKey.ToKey of the name, not the raw name; two
                    // names that map to the same key collide, and the later entry in the batch
                    // wins.
                    var key = lanrovel.shared.BGUI.PluginKey.ToKey(entry.Name);
                    // PreservePin is called before the assignment, while the map still holds the
                    // previous entry under this key, so that entry is still there to read a pin
                    // from.
                    PluginInfoReconciler.PreservePin(def.PluginInfo, key, entry);
                    def.PluginInfo[key] = entry;
                    count++;
                }
                // An empty sequence never enters the loop, leaves count at zero and fails here
                // without saving.
                if (count == 0)
                    return Result<bool>.Failure("UpsertPlayfieldPluginsAsync: no entries given");

                // CardModelVersion is set to 1 on every upsert that gets this far, in the same
                // save as the plugin entries.
                def.CardModelVersion = 1;
                if (!await SaveDefinitionAsync(catalogUid, data.DefinitionPath, def, true))
                    return Result<bool>.Failure(
                        $"UpsertPlayfieldPluginsAsync: SaveDefinitionAsync failed for '{data.DefinitionPath}'");

                DLogger.Log(this, $"[CatalogService] UpsertPlayfieldPluginsAsync: {count} plugin(s) written to '{data.DefinitionPath}'");
                return Result<bool>.Success(true);
            }
            catch (Exception ex)
            {
                DLogger.LogError(this, "[CatalogService] UpsertPlayfieldPluginsAsync error: " + ex.Message);
                return Result<bool>.Failure("UpsertPlayfieldPluginsAsync exception: " + ex.Message);
            }
        }

        // -- The setup timeline's sidecar file --

        /// <summary>
        /// Reads a playfield's <c>SetupTimelineJson</c> from its sidecar file, keyed by the playfield's
        /// envelope id, falling back to the definition's embedded copy when no sidecar exists. A sidecar
        /// read fault falls back the same way and is warned — never throws.
        /// </summary>
        public async Task<string> ReadSetupTimelineJsonAsync(string catalogUid, string playfieldEnvelopePath, string? embeddedCopy)
        {
            // A null embedded copy becomes an empty string, so the method never returns null.
            var fallback = embeddedCopy ?? "";
            // Without both identifiers no sidecar lookup is attempted and the embedded copy is
            // served without a warning.
            if (string.IsNullOrEmpty(catalogUid) || string.IsNullOrEmpty(playfieldEnvelopePath))
                return fallback;

            try
            {
                var ldm = GetLibraryDataManager();
                if (ldm == null) return fallback;
                // The sidecar path is built from the envelope id alone; if no id can be extracted,
                // the embedded copy is served.
                var envelopeId = EnvelopePaths.ExtractEnvelopeId(playfieldEnvelopePath);
                if (string.IsNullOrEmpty(envelopeId)) return fallback;
                var bytes = await ldm.RequestBytesAndWaitAsync(
                    catalogUid, EnvelopePaths.ComposeSetupTimelineSidecarPath(envelopeId), RequestPriority.Medium);
                // Null, empty or whitespace-only sidecar content counts as no sidecar, and
                // execution falls through to the embedded copy.
                if (bytes != null && bytes.Length > 0)
                {
                    var sidecarJson = Encoding.UTF8.GetString(bytes);
                    if (!string.IsNullOrWhiteSpace(sidecarJson)) return sidecarJson;
                }
                // The warning is raised only when there is a non-blank embedded copy to serve;
                // with an empty fallback the method returns quietly.
                if (!string.IsNullOrWhiteSpace(fallback))
                    DLogger.LogWarning(this, $"[CatalogService] ReadSetupTimelineJsonAsync: no sidecar for '{playfieldEnvelopePath}' — serving the def's embedded copy, which may be stale");
            }
            catch (Exception ex)
            {
                // A failed read is logged as a warning rather than an error, and execution
                // continues to the shared return of the fallback.
                DLogger.LogWarning(this, $"[CatalogService] ReadSetupTimelineJsonAsync: sidecar read failed for " +
                    $"'{playfieldEnvelopePath}': {ex.Message} — falling back to the def's embedded copy");
            }
            return fallback;
        }

        /// <summary>
        /// Saves the setup timeline sidecar file alone; the definition is not touched.
        /// </summary>
        public async Task<Result<bool>> SaveSetupTimelineSidecarAsync(string catalogUid, string playfieldEnvelopePath, string timelineJson)
        {
            // An empty timeline is rejected, so this method never writes an empty sidecar, which
            // ReadSetupTimelineJsonAsync would treat as absent anyway.
            if (string.IsNullOrEmpty(catalogUid))
                return Result<bool>.Failure("SaveSetupTimelineSidecarAsync: catalogUid is empty");
            if (string.IsNullOrEmpty(playfieldEnvelopePath))
                return Result<bool>.Failure("SaveSetupTimelineSidecarAsync: playfieldEnvelopePath is empty");
            if (string.IsNullOrEmpty(timelineJson))
                return Result<bool>.Failure("SaveSetupTimelineSidecarAsync: timelineJson is empty");

            try
            {
                var ldm = GetLibraryDataManager();
                if (ldm == null)
                    return Result<bool>.Failure("SaveSetupTimelineSidecarAsync: no LibraryDataManager");
                var envelopeId = EnvelopePaths.ExtractEnvelopeId(playfieldEnvelopePath);
                if (string.IsNullOrEmpty(envelopeId))
                    return Result<bool>.Failure($"SaveSetupTimelineSidecarAsync: cannot derive an envelope id from '{playfieldEnvelopePath}'");
                var sidecarPath = EnvelopePaths.ComposeSetupTimelineSidecarPath(envelopeId);
                // The JSON is stored as UTF-8, matching the UTF-8 decoding in
                // ReadSetupTimelineJsonAsync, under the fixed "gameproject" argument.
                var ok = await ldm.AutoSaveBytesAsync(
                    catalogUid, "gameproject", sidecarPath, Encoding.UTF8.GetBytes(timelineJson));
                if (!ok)
                    return Result<bool>.Failure($"SaveSetupTimelineSidecarAsync: AutoSaveBytesAsync failed for '{sidecarPath}'");
                return Result<bool>.Success(true);
            }
            catch (Exception ex)
            {
                DLogger.LogError(this, "[CatalogService] SaveSetupTimelineSidecarAsync error: " + ex.Message);
                return Result<bool>.Failure("SaveSetupTimelineSidecarAsync exception: " + ex.Message);
            }
        }

        /// <summary>
        /// Copies a playfield's setup timeline sidecar bytes to a copied playfield's sidecar path.
        /// An absent sidecar copies nothing; a failing copy is logged, leaving the copy with the
        /// definition's embedded timeline. <paramref name="transform"/>, when given, rewrites the
        /// bytes before they are written.
        /// </summary>
        private async Task CopySetupTimelineSidecarBytesAsync(
            ILibraryDataManager dataManager,
            string sourceCatalogUid,
            string sourceEnvelopeId,
            string targetCatalogUid,
            string targetEnvelopeId,
            Func<byte[], byte[]>? transform = null)
        {
            try
            {
                var bytes = await dataManager.RequestBytesAndWaitAsync(
                    sourceCatalogUid, EnvelopePaths.ComposeSetupTimelineSidecarPath(sourceEnvelopeId), RequestPriority.Medium);
                // A missing or empty source sidecar returns quietly; the target then has no
                // sidecar, and ReadSetupTimelineJsonAsync serves the copy's embedded timeline.
                if (bytes == null || bytes.Length == 0) return;
                // The transform gets the raw source bytes and its result is written as returned;
                // an exception inside it is caught below like any other failure.
                var outBytes = transform != null ? transform(bytes) : bytes;
                var newPath = EnvelopePaths.ComposeSetupTimelineSidecarPath(targetEnvelopeId);
                // The copy is written with CreateBytes at the target path, while
                // SaveSetupTimelineSidecarAsync saves with AutoSaveBytesAsync.
                if (!await dataManager.CreateBytes(targetCatalogUid, newPath, outBytes))
                    DLogger.LogError(this, $"[CatalogService] CopySetupTimelineSidecarBytesAsync: failed to save '{newPath}' — the copied playfield's recipe DEGRADES to the def's embedded copy (as of its last bake-dirty save)");
            }
            catch (Exception ex)
            {
                // No error escapes this method, so a caller copying a playfield continues even
                // when the sidecar copy fails.
                DLogger.LogError(this, $"[CatalogService] CopySetupTimelineSidecarBytesAsync: '{targetEnvelopeId}' recipe DEGRADES to the def's embedded copy — {ex.Message}");
            }
        }

        /// <summary>
        /// Persists a playfield's player count (clamped to 1–8) onto its definition. When
        /// <paramref name="refreshedTimelineJson"/> is given, it replaces the definition's
        /// <c>SetupTimelineJson</c> in the same save.
        /// </summary>
        public async Task<Result<bool>> SavePlayfieldPlayersAsync(
            string catalogUid,
            string playfieldEnvelopePath,
            int numberOfPlayers,
            string? refreshedTimelineJson = null)
        {
            if (string.IsNullOrEmpty(catalogUid))
                return Result<bool>.Failure("SavePlayfieldPlayersAsync: catalogUid is empty");
            if (string.IsNullOrEmpty(playfieldEnvelopePath))
                return Result<bool>.Failure("SavePlayfieldPlayersAsync: playfieldEnvelopePath is empty");

            try
            {
                var loaded = await RequestPlayfieldV2Async(catalogUid, playfieldEnvelopePath, RequestPriority.Medium);
                if (!loaded.IsSuccess)
                    return Result<bool>.Failure(
                        $"SavePlayfieldPlayersAsync: failed to load playfield '{playfieldEnvelopePath}': {loaded.Error}");

                var data = loaded.Value;
                var def = data.Definition;
                // A null definition and a missing storage path share one Failure message.
                if (def == null || string.IsNullOrEmpty(data.DefinitionPath))
                    return Result<bool>.Failure($"SavePlayfieldPlayersAsync: playfield '{playfieldEnvelopePath}' has no definition");

                // Example: 0 becomes 1, 12 becomes 8, and 4 stays 4; the log line below reports
                // the clamped value.
                def.NumberOfPlayers = Math.Clamp(numberOfPlayers, 1, 8);
                // A null or blank refreshed timeline leaves SetupTimelineJson as loaded; even when
                // it is replaced, only the definition changes and the sidecar file is not written.
                if (!string.IsNullOrWhiteSpace(refreshedTimelineJson))
                    def.SetupTimelineJson = refreshedTimelineJson;

                if (!await SaveDefinitionAsync(catalogUid, data.DefinitionPath, def, true))
                    return Result<bool>.Failure(
                        $"SavePlayfieldPlayersAsync: SaveDefinitionAsync failed for '{data.DefinitionPath}'");

                DLogger.Log(this,
                    $"[CatalogService] Saved NumberOfPlayers={def.NumberOfPlayers} to playfield def '{data.DefinitionPath}'");
                return Result<bool>.Success(true);
            }
            catch (Exception ex)
            {
                DLogger.LogError(this, "[CatalogService] SavePlayfieldPlayersAsync error: " + ex.Message);
                return Result<bool>.Failure("SavePlayfieldPlayersAsync exception: " + ex.Message);
            }
        }

        /// <summary>
        /// Persists the plugin entries (<see cref="PluginInfoEntry"/>) assembled by the playfield editor
        /// onto the playfield's definition, merged with the freshly loaded <c>PluginInfo</c> by
        /// <see cref="MergePluginInfo"/>.
        /// </summary>
        /// <returns>Failure with the load/save error, or success once written.</returns>
        public async Task<Result<bool>> SavePlayfieldPluginInfoAsync(
            string catalogUid,
            string playfieldEnvelopePath,
            IReadOnlyDictionary<string, PluginInfoEntry> pluginInfo,
            IReadOnlyDictionary<string, string>? baselineSnapshots = null)
        {
            if (string.IsNullOrEmpty(catalogUid))
                return Result<bool>.Failure("SavePlayfieldPluginInfoAsync: catalogUid is empty");
            if (string.IsNullOrEmpty(playfieldEnvelopePath))
                return Result<bool>.Failure("SavePlayfieldPluginInfoAsync: playfieldEnvelopePath is empty");

            try
            {
                var loaded = await RequestPlayfieldV2Async(catalogUid, playfieldEnvelopePath, RequestPriority.Medium);
                if (!loaded.IsSuccess)
                    return Result<bool>.Failure(
                        $"SavePlayfieldPluginInfoAsync: failed to load playfield '{playfieldEnvelopePath}': {loaded.Error}");

                var data = loaded.Value;
                var def = data.Definition;
                if (def == null || string.IsNullOrEmpty(data.DefinitionPath))
                    return Result<bool>.Failure(
                        $"SavePlayfieldPluginInfoAsync: playfield '{playfieldEnvelopePath}' has no definition");

                // Entries outside the edit session are kept from the freshly loaded definition.
                var merged = MergePluginInfo(def.PluginInfo, pluginInfo, baselineSnapshots);
                // Counts merged keys the session did not supply, meaning entries carried over from
                // the fresh map; the number is used only in the log line.
                var kept = merged.Count(kv => !pluginInfo.ContainsKey(kv.Key));
                // The definition receives the new merged dictionary, not the session map passed
                // in.
                def.PluginInfo = merged;

                if (!await SaveDefinitionAsync(catalogUid, data.DefinitionPath, def, true))
                    return Result<bool>.Failure(
                        $"SavePlayfieldPluginInfoAsync: SaveDefinitionAsync failed for '{data.DefinitionPath}'");

                DLogger.Log(this, $"[CatalogService] Saved PluginInfo ({def.PluginInfo.Count} entr(ies), {kept} preserved from outside the edit session) " +
                         $"to playfield def '{data.DefinitionPath}'");
                return Result<bool>.Success(true);
            }
            catch (Exception ex)
            {
                DLogger.LogError(this, "[CatalogService] SavePlayfieldPluginInfoAsync error: " + ex.Message);
                return Result<bool>.Failure("SavePlayfieldPluginInfoAsync exception: " + ex.Message);
            }
        }

        /// <summary>
        /// A stable snapshot of a plugin entry, used to compare session entries against their baseline.
        /// </summary>
        public static string SnapshotPluginEntry(PluginInfoEntry entry)
        {
            // Uses JsonConvert's default settings; two entries with the same values serialize to
            // the same string, which is what the baseline comparison in MergePluginInfo relies on.
            return JsonConvert.SerializeObject(entry);
        }

        /// <summary>
        /// Merges an edit session's plugin entries over a freshly loaded definition map. A session entry
        /// replaces the fresh one when there is no baseline, when its key has no baseline, when its snapshot
        /// differs from the baseline, or when the fresh map lacks it; otherwise the fresh entry is kept.
        /// Keys present in the baseline but absent from the session are removed.
        /// </summary>
        public static Dictionary<string, PluginInfoEntry> MergePluginInfo(
            Dictionary<string, PluginInfoEntry>? fresh,
            IReadOnlyDictionary<string, PluginInfoEntry> session,
            IReadOnlyDictionary<string, string>? baselineSnapshots)
        {
            // Copying the fresh map leaves the caller's dictionary unchanged, though the entry
            // objects are shared between the two maps.
            var merged = fresh != null ? new Dictionary<string, PluginInfoEntry>(fresh) : new Dictionary<string, PluginInfoEntry>();
            foreach (var kv in session)
            {
                // Example: baseline holds snapshot S for x. If the session's x still serializes to
                // S and the fresh map has x, the fresh entry stays, keeping changes made outside
                // the session. A changed x, or a key with no baseline, takes the session entry.
                if (baselineSnapshots == null || !baselineSnapshots.TryGetValue(kv.Key, out var baseline)
                    || SnapshotPluginEntry(kv.Value) != baseline || !merged.ContainsKey(kv.Key))
                {
                    merged[kv.Key] = kv.Value;
                }
            }
            // Example: baseline {x, y} and session {x} remove y as deleted in the session. Fresh
            // keys found in neither baseline nor session survive, and with no baseline nothing is
            // removed.
            if (baselineSnapshots != null)
            {
                foreach (var key in baselineSnapshots.Keys)
                {
                    if (!session.ContainsKey(key)) merged.Remove(key);
                }
            }
            return merged;
        }

        /// <summary>
        /// Loads a board (playmat) component's definition, applies <paramref name="mutate"/> and writes it
        /// back, then marks the component's thumbnail stale. Returns the envelope path on success, or an
        /// error string starting with "Error".
        /// </summary>
        public async Task<string> UpdatePlaymatDefinitionAsync(
            string catalogUid,
            string componentName,
            Func<PlaymatDefinition, string> mutate)
        {
            // Results are plain strings rather than a Result; callers tell failure from success by
            // the "Error" prefix.
            if (string.IsNullOrEmpty(catalogUid))
                return "Error: no project is open.";
            try
            {
                var ldm = GetLibraryDataManager();
                if (ldm == null)
                    return "Error: LibraryDataManager not available.";
                // The component is located by display name through
                // ResolveComponentEnvelopePathAsync, so a name that matches nothing ends here.
                var envelopePath = await ResolveComponentEnvelopePathAsync(catalogUid, componentName);
                if (envelopePath == null)
                    return $"Error: component '{componentName}' not found in project.";
                // The type is read from the envelope path by EnvelopePaths, and the definition
                // path is built from the extracted id, so no envelope fetch is needed before the
                // edit.
                if (EnvelopePaths.GetEnvelopeType(envelopePath).GetValueOrDefault() != EnvelopeType.Playmat)
                    return $"Error: '{componentName}' is not a regular board.";
                var definitionPath = EnvelopePaths.ComposePlaymatDefinitionPath(
                    EnvelopePaths.ExtractEnvelopeId(envelopePath));
                var bytes = await ldm.RequestBytesAndWaitAsync(catalogUid, definitionPath, RequestPriority.Medium);
                if (bytes == null || bytes.Length == 0)
                    return $"Error: definition of '{componentName}' not loaded.";
                // The same JsonNetSettings.Default is used to read here and to write below, so the
                // definition is read and written with the same settings.
                var definition = JsonConvert.DeserializeObject<PlaymatDefinition>(
                    Encoding.UTF8.GetString(bytes), DORROVAN.Shared.Serialization.JsonNetSettings.Default);
                if (definition == null)
                    return $"Error: definition of '{componentName}' did not parse.";
                // The callback edits the definition in place and signals success with null; any
                // other string stops the update before anything is written.
                var mutateError = mutate(definition);
                if (mutateError != null)
                    return mutateError.StartsWith("Error", System.StringComparison.Ordinal) ? mutateError : "Error: " + mutateError;
                var updatedBytes = Encoding.UTF8.GetBytes(
                    JsonConvert.SerializeObject(definition, DORROVAN.Shared.Serialization.JsonNetSettings.Default));
                if (!await ldm.UpdateBytes(catalogUid, definitionPath, updatedBytes, false, null))
                    return $"Error: saving the definition of '{componentName}' failed.";
                // The board changed, so its thumbnail is marked stale.
                var envelope = await RequestEnvelopeAsync(catalogUid, envelopePath, RequestPriority.Medium);
                // The thumbnail step cannot fail the call: the definition is already saved, a
                // failed envelope load is skipped silently, and a failed envelope save only logs a
                // warning.
                if (envelope.IsSuccess && envelope.Value != null)
                {
                    envelope.Value.thumbnailFingerprint = null;
                    var envelopeSaved = await SaveEnvelopeAsync(catalogUid, "gameproject", envelopePath, envelope.Value);
                    if (!envelopeSaved.IsSuccess)
                        DLogger.LogWarning(this, $"[CatalogService] UpdatePlaymatDefinitionAsync: thumbnail could not be marked stale for '{componentName}': {envelopeSaved.Error}");
                }
                // On success the envelope path is returned, which callers tell apart from errors
                // because it lacks the "Error" prefix.
                return envelopePath;
            }
            catch (Exception ex)
            {
                DLogger.LogError(this, "[CatalogService] UpdatePlaymatDefinitionAsync error: " + ex.Message);
                return "Error: " + ex.Message;
            }
        }

        /// <summary>
        /// Looks through the "projects" folder manifest for an asset whose display name, or its
        /// file name without extension when the manifest has no display name, matches componentName
        /// ignoring case, and returns that asset path or null.
        /// </summary>
        public async Task<string> ResolveComponentEnvelopePathAsync(string catalogUid, string componentName)
        {
            if (string.IsNullOrEmpty(catalogUid) || string.IsNullOrWhiteSpace(componentName))
                return null;
            var manifest = await GetFolderManifestAsync(catalogUid, "projects");
            if (manifest?.folderAssets == null) return null;
            foreach (var asset in manifest.folderAssets)
            {
                // Null entries, entries without a path and entries whose folderUid is
                // "__deleted__" are skipped.
                if (asset == null || string.IsNullOrEmpty(asset.assetPath) || asset.folderUid == "__deleted__")
                    continue;
                if (!IsAllowedManifestEnvelope(asset.assetPath))
                    continue;
                var name = GetDisplayNameFromManifest(manifest, asset.assetPath)
                    ?? System.IO.Path.GetFileNameWithoutExtension(asset.assetPath);
                // The first match in folderAssets order wins, so duplicate names resolve to
                // whichever asset the manifest lists first.
                if (System.String.Equals(name, componentName, System.StringComparison.OrdinalIgnoreCase))
                    return asset.assetPath;
            }
            return null;
        }
    }
}
