/*
 * Walks a set of source envelopes in one catalog and sorts the envelopes they reach into three
 * copy levels. Leaf assets such as images, symbols and rules go to level 1, composed items such as
 * card templates, playfields, dice, tokens, boards, widgets and playmats go to level 2, and deck
 * composers go to level 3. Each envelope is loaded through the library data manager's callback
 * request, which is bridged to a task, then parsed and classified by filetype. Composed items then
 * load their definition asset and recurse into the image/symbol keys and deck paths it names, and
 * deck composers recurse into their card templates. One case-insensitive processed-path set is
 * shared by the whole walk, so each path is analyzed at most once and reference cycles end. The
 * named variant runs the same walk and then reloads each classified envelope to attach its display
 * name and filetype.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using DORROVAN.Shared.Logging;
using lanrovel.shared.CatalogsMgr.Models;
using Newtonsoft.Json.Linq;
using static DORROVAN.Shared.Data.EnvelopeUtility;

namespace DORROVAN.Shared.Data
{
    public partial class CatalogService
    {
        /// <summary>
        /// Returns the three levels as named items, in the same order as the analysis lists. An
        /// envelope whose reload or parse fails is left out of its level, so TotalCount can be
        /// lower than the number of analyzed paths. sourceEnvelopePaths must be non-null, because
        /// its Count is read before anything else.
        /// </summary>
        public async Task<DependencyAnalysisResult> AnalyzeDependenciesWithNamesAsync(List<string> sourceEnvelopePaths, string sourceCatalogUid)
        {
            DLogger.Log(this, $"[CatalogSystem] AnalyzeDependenciesWithNamesAsync: Analyzing {sourceEnvelopePaths.Count} envelopes");

            // A fresh empty map is handed in, so whatever the analysis' GUID pre-generation writes
            // into it stays local to this call and is discarded.
            var guidTranslations = new Dictionary<string, string>(); // No GUID translation for analysis
            var leveledDependencies = await AnalyzeDependenciesAsync(sourceEnvelopePaths, sourceCatalogUid, guidTranslations);

            var result = new DependencyAnalysisResult();

            // Now load names for each dependency
            var dataManager = GetLibraryDataManager();
            // Without a data manager no names can be loaded, so an empty result is returned.
            if (dataManager == null)
            {
                DLogger.LogError(this, "[CatalogSystem] LibraryDataManager not available for loading names");
                return result;
            }

            // Load names for Level 1 dependencies
            foreach (var path in leveledDependencies[1])
            {
                // Items are loaded one at a time, each request awaited before the next, so every
                // level keeps the analysis order.
                var item = await LoadDependencyItemAsync(path, sourceCatalogUid, dataManager);
                if (item != null)
                    result.Level1Items.Add(item);
            }

            // Load names for Level 2 dependencies
            foreach (var path in leveledDependencies[2])
            {
                var item = await LoadDependencyItemAsync(path, sourceCatalogUid, dataManager);
                if (item != null)
                    result.Level2Items.Add(item);
            }

            // Load names for Level 3 dependencies
            foreach (var path in leveledDependencies[3])
            {
                var item = await LoadDependencyItemAsync(path, sourceCatalogUid, dataManager);
                if (item != null)
                    result.Level3Items.Add(item);
            }

            DLogger.Log(this, $"[CatalogSystem] AnalyzeDependenciesWithNamesAsync: Complete - Total {result.TotalCount} items");
            return result;
        }

        /// <summary>
        /// Reloads one envelope and turns it into a display item. dataManager is typed object and
        /// is cast to ILibraryDataManager inside the request, so callers must pass an object
        /// implementing that interface. Every failure, including an exception, yields null rather
        /// than throwing.
        /// </summary>
        private async Task<DependencyAnalysisResult.DependencyItem> LoadDependencyItemAsync(string envelopePath, string catalogUid, object dataManager)
        {
            try
            {
                // Copy sources must come from last-saved bytes on disk: on-disk bytes (not the cache)
                // keep ensure-semantics honest (never mint), but a cached memory design would resolve
                // an unsaved duplicate and copy it into the copy.
                var bytes = await LoadCopySourceBytesWithRetryAsync(async () =>
                {
                    // Bridges the callback-style RequestBytes to a task. The callback completes it
                    // with the bytes, or with null when the request failed or returned nothing, so
                    // the wrapping loader always sees one awaitable outcome.
                    var tcs = new TaskCompletionSource<byte[]>();

                    var result = ((ILibraryDataManager)dataManager).RequestBytes(
                        requestId: Guid.NewGuid().ToString(),
                        catalogUid: catalogUid,
                        path: envelopePath,
                        callback: (rid, catUid, path, fileBytes, success, error) =>
                        {
                            if (success && fileBytes != null && fileBytes.Length > 0)
                            {
                                tcs.SetResult(fileBytes);
                            }
                            else
                            {
                                tcs.SetResult(null);
                            }
                        },
                        priority: RequestPriority.High
                    );

                    return await tcs.Task;
                });

                // A null or empty result covers both a failed request and an empty file.
                if (bytes == null || bytes.Length == 0)
                {
                    DLogger.LogWarning(this, $"[CatalogSystem] Failed to load envelope for name after 3 attempt(s): {envelopePath}");
                    return null;
                }

                // The bytes are decoded as UTF-8 before deserializing.
                var envelope = Deserialize(Encoding.UTF8.GetString(bytes));
                if (envelope == null)
                {
                    DLogger.LogWarning(this, $"[CatalogSystem] Failed to deserialize envelope for name: {envelopePath}");
                    return null;
                }

                // Fallbacks keep the item displayable. With no name, "decks/red.deckcomposer.file"
                // gives "red.deckcomposer", since only the last extension is stripped. With no
                // filetype, the item reads "unknown".
                return new DependencyAnalysisResult.DependencyItem
                {
                    EnvelopePath = envelopePath,
                    Name = envelope.name ?? Path.GetFileNameWithoutExtension(envelopePath),
                    Filetype = envelope.filetype ?? "unknown"
                };
            }
            catch (Exception ex)
            {
                DLogger.LogError(this, $"[CatalogSystem] Error loading dependency item: {ex.Message}");
                return null;
            }
        }

        /// <summary>
        /// Performs the leveled scan over the given paths, then pre-generates GUIDs into
        /// guidTranslations from the finished levels. unclassifiedEnvelopePaths, when given,
        /// collects top-level envelopes whose filetype has no level. Nested envelopes reached
        /// through definitions or decks are analyzed without it, so their unknown filetypes are
        /// only logged.
        /// </summary>
        private async Task<Dictionary<int, List<string>>> AnalyzeDependenciesAsync(List<string> sourceEnvelopePaths, string sourceCatalogUid, IDictionary<string, string> guidTranslations, ICollection<string> unclassifiedEnvelopePaths = null, IProgress<float> preparationProgress = null)
        {
            DLogger.Log(this, $"[CatalogSystem] AnalyzeDependenciesAsync: Analyzing {sourceEnvelopePaths.Count} envelopes");

            // All three levels exist from the start, so later code can index 1, 2 and 3 without
            // checking, even when nothing was found.
            var leveledDependencies = new Dictionary<int, List<string>>
            {
                { 1, new List<string>() },
                { 2, new List<string>() },
                { 3, new List<string>() }
            };

            // Case-insensitive, so "A.file" and "a.file" count as one path. The set is shared by
            // every recursive call of this scan.
            var processedPaths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            var dataManager = GetLibraryDataManager();
            // Returns three empty levels and skips GUID pre-generation entirely.
            if (dataManager == null)
            {
                DLogger.LogError(this, "[CatalogSystem] LibraryDataManager not available for dependency analysis");
                return leveledDependencies;
            }

            for (var i = 0; i < sourceEnvelopePaths.Count; i++)
            {
                var path = sourceEnvelopePaths[i];
                // Per-envelope granularity across the whole scan, capped below the copy
                // slice (PrepScanEnd).
                preparationProgress?.Report(PrepScanEnd * i / sourceEnvelopePaths.Count);
                // The progress value above is PrepScanEnd * i / Count, and with 4 paths i runs
                // only from 0 to 3, so the value never reaches PrepScanEnd. An empty list skips
                // the loop, so there is no division by zero. Paths already reached as dependencies
                // of earlier paths are skipped here.
                if (!processedPaths.Contains(path))
                    await AnalyzeSingleEnvelopeAsync(path, sourceCatalogUid, dataManager, leveledDependencies, processedPaths, unclassifiedEnvelopePaths);
            }

            // The GUID pre-generation that follows runs only after every source path has been
            // scanned, so it sees the complete levels, including dependencies found by recursion.
            DLogger.Log(this, $"[CatalogSystem] AnalyzeDependenciesAsync: Complete - Level 1: {leveledDependencies[1].Count}, Level 2: {leveledDependencies[2].Count}, Level 3: {leveledDependencies[3].Count}");

            // Pre-generate GUIDs for all deck compositions
            await PreGenerateAllGuidsAsync(leveledDependencies, sourceCatalogUid, dataManager, guidTranslations, preparationProgress);

            return leveledDependencies;
        }

        /// <summary>
        /// Loads one envelope, files it under a level by its filetype and recurses into what it
        /// references. The path is marked processed before loading. A cycle, such as a deck whose
        /// template leads back to that deck, therefore ends, and a path that failed to load is not
        /// tried again in this scan.
        /// </summary>
        private async Task AnalyzeSingleEnvelopeAsync(
            string envelopePath,
            string catalogUid,
            object dataManager,
            Dictionary<int, List<string>> leveledDependencies,
            HashSet<string> processedPaths,
            ICollection<string> unclassifiedEnvelopePaths = null)
        {
            if (processedPaths.Contains(envelopePath)) return;
            // Paths not ending in ".file" are still marked processed before they are dropped, so
            // they are never examined twice.
            processedPaths.Add(envelopePath);

            // Skip if not an envelope file
            if (!envelopePath.EndsWith(".file", StringComparison.OrdinalIgnoreCase))
                return;

            // Copy sources must come from last-saved bytes on disk: on-disk bytes (not the cache)
            // keep ensure-semantics honest (never mint), but a cached memory design would resolve
            // an unsaved duplicate and copy it into the copy.
            var bytes = await LoadCopySourceBytesWithRetryAsync(async () =>
            {
                // Same callback-to-task bridge as in LoadDependencyItemAsync, at High priority.
                var tcs = new TaskCompletionSource<byte[]>();

                var result = ((ILibraryDataManager)dataManager).RequestBytes(
                    requestId: Guid.NewGuid().ToString(),
                    catalogUid: catalogUid,
                    path: envelopePath,
                    callback: (rid, catUid, path, fileBytes, success, error) =>
                    {
                        if (success && fileBytes != null && fileBytes.Length > 0)
                        {
                            tcs.SetResult(fileBytes);
                        }
                        else
                        {
                            tcs.SetResult(null);
                        }
                    },
                    priority: RequestPriority.High
                );

                return await tcs.Task;
            });

            // A dependency that cannot be loaded stays out of every level, and the scan continues
            // with the remaining paths.
            if (bytes == null || bytes.Length == 0)
            {
                // Missing/dangling referenced file — copy pipeline skips this dependency.
                // Coded so triage greps find it.
                DLogger.LogWarning(this, $"[CatalogSystem] [missing-asset] Failed to load envelope (missing/dangling reference?): {envelopePath}");
                return;
            }

            var envelopeJson = Encoding.UTF8.GetString(bytes);
            var envelope = Deserialize(envelopeJson);
            if (envelope == null)
            {
                DLogger.LogError(this, $"[CatalogSystem] Failed to deserialize envelope: {envelopePath}");
                return;
            }

            // Lowercased so "CardTemplate" matches "cardtemplate". A missing filetype stays null,
            // which no case matches, so it falls to default and is logged with an empty name.
            var filetype = envelope.filetype?.ToLower();

            // Sort into levels by filetype
            switch (filetype)
            {
                // Level 1 types are leaves here: they are recorded, but nothing inside them is
                // scanned.
                case "image":
                case "rules":
                case "symbol":
                case "deckrelease":
                case "cardsize":
                case "ai":
                case "html":
                    if (!leveledDependencies[1].Contains(envelopePath))
                    {
                        leveledDependencies[1].Add(envelopePath);
                        DLogger.Log(this, $"[CatalogSystem] Added Level 1 ({filetype}): {envelopePath}");
                    }
                    break;

                case "cardtemplate":
                    if (!leveledDependencies[2].Contains(envelopePath))
                    {
                        leveledDependencies[2].Add(envelopePath);
                        DLogger.Log(this, $"[CatalogSystem] Added Level 2 (cardtemplate): {envelopePath}");
                    }
                    // The template's definition asset (role templateDefinition) is scanned for
                    // image/symbol keys and deck paths, which may add entries to any of the three
                    // levels.
                    await ExtractBlockDefinitionDependenciesAsync(envelope, catalogUid, dataManager, leveledDependencies, processedPaths, "templateDefinition");
                    break;

                case "playfield":
                    if (!leveledDependencies[2].Contains(envelopePath))
                    {
                        leveledDependencies[2].Add(envelopePath);
                        DLogger.Log(this, $"[CatalogSystem] Added Level 2 (playfield): {envelopePath}");
                    }
                    // Same pattern as card templates, with the playfieldDefinition role.
                    await ExtractBlockDefinitionDependenciesAsync(envelope, catalogUid, dataManager, leveledDependencies, processedPaths, "playfieldDefinition");
                    break;

                case "dice":
                    if (!leveledDependencies[2].Contains(envelopePath))
                    {
                        leveledDependencies[2].Add(envelopePath);
                        DLogger.Log(this, $"[CatalogSystem] Added Level 2 (dice): {envelopePath}");
                    }
                    // Same pattern again, with the diceDefinition role.
                    await ExtractBlockDefinitionDependenciesAsync(envelope, catalogUid, dataManager, leveledDependencies, processedPaths, "diceDefinition");
                    break;

                // These four types share one branch. The ternary below picks the role, so "board"
                // scans boardDefinition, and "widget", as the remaining case, scans
                // widgetDefinition.
                case "token":
                case "board":
                case "widget":
                case "playmat":
                    if (!leveledDependencies[2].Contains(envelopePath))
                    {
                        leveledDependencies[2].Add(envelopePath);
                        DLogger.Log(this, $"[CatalogSystem] Added Level 2 ({filetype}): {envelopePath}");
                    }
                    // Token/Board/Widget/Playmat store their composed definition like
                    // templates/playfields/dice, so the image/symbol references inside it must be
                    // enumerated or the copy pipeline drops them.
                    await ExtractBlockDefinitionDependenciesAsync(envelope, catalogUid, dataManager, leveledDependencies, processedPaths,
                        filetype == "token" ? "tokenDefinition"
                            : filetype == "playmat" ? "playmatDefinition"
                            : filetype == "board" ? "boardDefinition"
                            : "widgetDefinition");
                    break;

                // Deck composers are level 3. Their card templates come from the raw envelope JSON
                // and are analyzed as ordinary envelopes, landing in level 2 when their filetype
                // is cardtemplate.
                case "deckcomposer":
                    if (!leveledDependencies[3].Contains(envelopePath))
                    {
                        leveledDependencies[3].Add(envelopePath);
                        DLogger.Log(this, $"[CatalogSystem] Added Level 3: {envelopePath}");
                    }
                    await ExtractDeckComposerDependenciesAsync(envelope, envelopeJson, catalogUid, dataManager, leveledDependencies, processedPaths);
                    break;

                default:
                    // UNKNOWN/UNCOPYABLE envelope filetype: it has no copy home here. Surface it
                    // (coded, greppable) instead of silently no-oping.
                    DLogger.LogError(this, $"[CatalogSystem] UNCOPYABLE envelope filetype '{filetype}' — {envelopePath} will NOT be copied");
                    // Only callers that passed a collection learn about these paths. The envelope
                    // is marked processed either way, so it is reported once.
                    unclassifiedEnvelopePaths?.Add(envelopePath);
                    break;
            }
        }

        /// <summary>
        /// Finds the first asset whose role equals definitionRole, ignoring case, then loads its
        /// storagePath from the same catalog and scans the JSON. Deck paths inside Track objects
        /// are analyzed immediately during the scan. Image/symbol keys are gathered first and
        /// handed to AddImageSymbolDependencyAsync only after parsing has succeeded.
        /// </summary>
        private async Task ExtractBlockDefinitionDependenciesAsync(
            GenericEnvelope envelope,
            string catalogUid,
            object dataManager,
            Dictionary<int, List<string>> leveledDependencies,
            HashSet<string> processedPaths,
            string definitionRole)
        {
            // The composed definition is the envelope asset with the definition role.
            // Load it and scan it for asset and deck references.
            var definitionAsset = envelope.assets?.FirstOrDefault(a =>
                string.Equals(a.role, definitionRole, StringComparison.OrdinalIgnoreCase));
            // A missing role asset or an empty storagePath ends the scan with a warning. The
            // envelope itself stays in its level.
            if (definitionAsset == null || string.IsNullOrEmpty(definitionAsset.storagePath))
            {
                DLogger.LogWarning(this, $"[CatalogSystem] No {definitionRole} asset found in envelope");
                return;
            }

            var bytes = await LoadCopySourceBytesWithRetryAsync(async () =>
            {
                var tcs = new TaskCompletionSource<byte[]>();

                var result = ((ILibraryDataManager)dataManager).RequestBytes(
                    requestId: Guid.NewGuid().ToString(),
                    catalogUid: catalogUid,
                    path: definitionAsset.storagePath,
                    callback: (rid, catUid, path, fileBytes, success, error) =>
                    {
                        if (success && fileBytes != null && fileBytes.Length > 0)
                            tcs.SetResult(fileBytes);
                        else
                            tcs.SetResult(null);
                    },
                    priority: RequestPriority.High
                );

                return await tcs.Task;
            });
            if (bytes == null || bytes.Length == 0)
            {
                // If the definition can't be loaded, its image/symbol dependencies cannot be
                // found. Log it loudly.
                DLogger.LogError(this, $"[CatalogSystem] Failed to load {definitionRole} after 3 attempt(s) — its image/symbol dependencies will NOT be copied: {definitionAsset.storagePath}");
                return;
            }

            // Scan the composed definition for asset references ("TextureGuid"/"DefaultPipSymbolId")
            // wherever they appear, then add the unique, non-empty ones.
            var assetKeys = new HashSet<string>(StringComparer.Ordinal);

            // assetKeys above is ordinal, so keys that differ only in case stay separate, unlike
            // the case-insensitive processedPaths.
            try
            {
                var jsonDoc = JToken.Parse(Encoding.UTF8.GetString(bytes));
                CollectAssetKeyStrings(jsonDoc, assetKeys);

                // Deck/track refs embedded in the composed definition are envelope paths, not
                // asset keys — hand each path to the regular envelope analysis.
                foreach (var track in jsonDoc.SelectTokens("$..Track").OfType<JObject>())
                {
                    // A Track naming another catalog is skipped, while an empty or missing catalog
                    // uid, or one equal to catalogUid, keeps it. For example,
                    // {"DeckDefinitionCatalogUid":"other"} is skipped when catalogUid is "main".
                    var trackCatalog = track["DeckDefinitionCatalogUid"]?.ToString();
                    if (!string.IsNullOrEmpty(trackCatalog) && trackCatalog != catalogUid)
                        continue; // deck owned by a different catalog (prefixed path) — not this pass's copy scope
                    // DeckDefinitionEnvelopePath is searched at any depth inside the track, but
                    // CornerDeckDefinitionEnvelopePath only as a direct child. Empty values are
                    // dropped and repeats collapsed before each path is analyzed.
                    var deckPaths = track.SelectTokens("$..DeckDefinitionEnvelopePath")
                        .Concat(track.SelectTokens("$.CornerDeckDefinitionEnvelopePath"))
                        .Select(value => value.ToString())
                        .Where(path => !string.IsNullOrEmpty(path))
                        .Distinct();
                    foreach (var deckPath in deckPaths)
                        await AnalyzeSingleEnvelopeAsync(deckPath, catalogUid, dataManager, leveledDependencies, processedPaths);
                }
            }
            catch (Exception ex)
            {
                // Any exception from parsing or from the nested deck analysis lands here and
                // returns before the collected keys are used, so none of this definition's
                // image/symbol keys are added.
                DLogger.LogWarning(this, $"[CatalogSystem] Failed to parse {definitionRole} for asset deps ({definitionAsset.storagePath}): {ex.Message}");
                return;
            }

            // Keys are resolved one at a time, after the deck recursion above has finished.
            foreach (var assetKey in assetKeys)
                await AddImageSymbolDependencyAsync(assetKey, catalogUid, dataManager, leveledDependencies, processedPaths);
        }

        /// <summary>
        /// Collect every non-empty JSON string held by a TextureGuid/DefaultPipSymbolId property at any depth.
        /// </summary>
        private static void CollectAssetKeyStrings(JToken token, HashSet<string> into)
        {
            // Recursion covers objects and arrays only, so strings, numbers and other values are
            // ignored unless they sit under a matching property. Example:
            // {"a":[{"TextureGuid":"x"},{"TextureGuid":""}]} yields {"x"}.
            if (token is JObject obj)
            {
                foreach (var prop in obj.Properties())
                {
                    // Names match case-sensitively. A matching property whose value is not a
                    // string, such as an object, is descended into instead of taken.
                    if ((prop.Name == "TextureGuid" || prop.Name == "DefaultPipSymbolId")
                        && prop.Value.Type == JTokenType.String)
                    {
                        var value = prop.Value.ToString();
                        if (!string.IsNullOrEmpty(value)) into.Add(value);
                    }
                    else
                    {
                        CollectAssetKeyStrings(prop.Value, into);
                    }
                }
            }
            else if (token is JArray arr)
            {
                foreach (var element in arr) CollectAssetKeyStrings(element, into);
            }
        }

        /// <summary>
        /// Card template paths come from the raw JSON. Each one is analyzed with the shared
        /// processed set, so a template already seen elsewhere in the scan is not loaded again.
        /// </summary>
        private async Task ExtractDeckComposerDependenciesAsync(
            GenericEnvelope envelope,
            string envelopeJson,
            string catalogUid,
            object dataManager,
            Dictionary<int, List<string>> leveledDependencies,
            HashSet<string> processedPaths)
        {
            // Extract card template paths from all compositions in the deck envelope
            var cardTemplatePaths = EnvelopeUtility.GetCardTemplatePaths(envelopeJson);

            foreach (var templatePath in cardTemplatePaths)
            {
                await AnalyzeSingleEnvelopeAsync(templatePath, catalogUid, dataManager, leveledDependencies, processedPaths);
            }
        }
    }
}
