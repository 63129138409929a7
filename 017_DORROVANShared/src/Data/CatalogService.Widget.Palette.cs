/*
 * Builds the widget palette and saves new widget envelopes. DiscoverWidgetsAsync collects widgets
 * from each project catalog and then from a global AppData catalog, where a global copy relabels a
 * local entry with the same envelope path instead of being added twice. It then adds a built-in
 * Poker Deck, deck envelopes from the first catalog, and sorts the list by group and priority.
 * Per-catalog discovery reads the assets collection and falls back to the folder manifest when
 * that yields no paths. Failures are logged and swallowed, so callers get partial lists rather
 * than exceptions. SaveWidgetEnvelopeAsync writes the definition, then the envelope, then the
 * manifest entry, and returns null at the first failed step.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using DORROVAN.Shared.Logging;
using DORROVAN.Shared.Services;
using lanrovel.client.CatalogsMgr;
using lanrovel.shared.CatalogsMgr;
using lanrovel.shared.CatalogsMgr.Models;
using lanrovel.shared.ClientServer.Common;
using Newtonsoft.Json;

namespace DORROVAN.Shared.Data
{
    public partial class CatalogService : IDiagnosticProvider
    {
        /// <summary>
        /// Never returns null: on any failure it returns whatever was gathered so far. Null and
        /// empty UIDs are dropped first, so input ["a", "", null] becomes ["a"], and "a" is also
        /// the catalog scanned for decks later. Project widgets are gathered catalog by catalog in
        /// input order, awaited one after another.
        /// </summary>
        public async Task<List<SharedWidgetEntry>> DiscoverWidgetsAsync(IEnumerable<string> catalogUids)
        {
            var widgets = new List<SharedWidgetEntry>();

            try
            {
                // Convert to list so we can iterate multiple times
                var catalogList = new List<string>();
                // A null sequence is treated the same as an empty one.
                if (catalogUids != null)
                {
                    foreach (var uid in catalogUids)
                    {
                        if (!string.IsNullOrEmpty(uid)) catalogList.Add(uid);
                    }
                }

                // This early return also skips the global catalog, the built-in Poker Deck and
                // deck discovery, so the caller gets a completely empty list.
                if (catalogList.Count == 0)
                {
                    DLogger.Log(this, "[CatalogService] DiscoverWidgetsAsync: no catalog UIDs provided");
                    return widgets;
                }

                foreach (var catalogUid in catalogList)
                {
                    // A failure in one catalog is logged and the loop moves on, so the other
                    // catalogs still contribute their widgets.
                    try
                    {
                        var catalogWidgets = await DiscoverWidgetsInCatalogAsync(catalogUid);
                        widgets.AddRange(catalogWidgets);
                    }
                    catch (Exception ex)
                    {
                        DLogger.LogWarning(this, $"[CatalogService] Error scanning catalog {catalogUid}: {ex.Message}");
                    }
                }

                // Also discover widgets in the global AppData catalog
                try
                {
                    // Global widgets are looked up by the "playfield-widgets" data type. A null or
                    // empty result leaves the list unchanged.
                    var globalWidgets = await DiscoverGlobalWidgetsAsync("playfield-widgets");
                    if (globalWidgets != null && globalWidgets.Count > 0)
                    {
                        // Deduplicate: keep the project catalog copy if the same envelope path exists
                        var existingPaths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                        // Paths are matched case-insensitively, so "Widgets/A.env" and
                        // "widgets/a.env" count as the same widget. Entries with an empty path
                        // never take part in deduplication.
                        foreach (var w in widgets)
                        {
                            if (!string.IsNullOrEmpty(w.EnvelopePath))
                                existingPaths.Add(w.EnvelopePath);
                        }

                        int added = 0;
                        foreach (var globalWidget in globalWidgets)
                        {
                            // A global widget whose path already exists locally is not added.
                            // Instead the first local entry with that path is relabeled as global
                            // and takes the global catalog UID, so later loads read it from the
                            // global catalog.
                            if (!string.IsNullOrEmpty(globalWidget.EnvelopePath) &&
                                existingPaths.Contains(globalWidget.EnvelopePath))
                            {
                                // Same definition exists locally — mark it as coming from the global catalog
                                var local = widgets.Find(w =>
                                    string.Equals(w.EnvelopePath, globalWidget.EnvelopePath, StringComparison.OrdinalIgnoreCase));
                                if (local != null)
                                {
                                    local.Source = WidgetSource.GlobalCatalog;
                                    local.CatalogUid = globalWidget.CatalogUid;
                                }
                                continue;
                            }

                            widgets.Add(globalWidget);
                            added++;
                        }
                        // Skipped is the global count minus the added count: with 5 global widgets
                        // of which 2 match local paths, it logs 3 added and 2 skipped.
                        DLogger.Log(this, $"[CatalogService] Added {added} global-catalog widgets (skipped {globalWidgets.Count - added} duplicates)");
                    }
                }
                catch (Exception ex)
                {
                    DLogger.LogWarning(this, $"[CatalogService] Error loading global catalog widgets: {ex.Message}");
                }

                // Add built-in components (not stored in any catalog — these are system widgets)
                widgets.Add(new SharedWidgetEntry
                {
                    Definition = new WidgetDefinitionData
                    {
                        WidgetName = "Poker Deck",
                        GroupName = "Components",
                        Priority = 0,
                        WidgetType = "Deck",
                        BlockType = BlockType.Deck,
                        SourceWidth = 63.5f,
                        SourceHeight = 88.9f,
                        Version = 1
                    },
                    CatalogUid = string.Empty,
                    EnvelopePath = string.Empty,
                    DisplayName = "Poker Deck"
                });

                // Discover deck envelope files in the current project catalog
                string currentProjectUid = catalogList[0];
                // Decks come only from the first non-empty UID. The earlier count check guarantees
                // catalogList has at least one entry here.
                try
                {
                    var deckEntries = await DiscoverDecksInCatalogAsync(currentProjectUid);
                    widgets.AddRange(deckEntries);
                }
                catch (Exception ex)
                {
                    DLogger.LogWarning(this, $"[CatalogService] Error scanning decks in catalog {currentProjectUid}: {ex.Message}");
                }

                // Sort by group name, then priority
                widgets.Sort((a, b) =>
                {
                    // Groups compare case-insensitively, and a null GroupName sorts before any
                    // other. List.Sort is not stable, so entries with equal group and priority may
                    // come out in any order. Within "Components", the built-in deck (priority 0)
                    // sorts ahead of discovered decks (priority 10).
                    int groupCompare = string.Compare(a.Definition.GroupName, b.Definition.GroupName, StringComparison.OrdinalIgnoreCase);
                    if (groupCompare != 0) return groupCompare;
                    return((a.Definition.Priority)).CompareTo((b.Definition.Priority));
                });

                DLogger.Log(this, $"[CatalogService] Widget discovery complete: {widgets.Count} widgets/decks across {catalogList.Count} catalogs");
            }
            catch (Exception ex)
            {
                // Reaching this catch skips the sort, so the partial list may be returned
                // unsorted.
                DLogger.LogError(this, $"[CatalogService] DiscoverWidgetsAsync failed: {ex.Message}");
            }

            return widgets;
        }

        /// <summary>
        /// Returns widget entries for one catalog, each tagged with that catalog's UID. The
        /// folder-manifest fallback runs whenever the first pass finds no paths: when the assets
        /// API is missing, when it throws, or when the catalog simply has no widget envelopes.
        /// </summary>
        private async Task<List<SharedWidgetEntry>> DiscoverWidgetsInCatalogAsync(string catalogUid)
        {
            var result = new List<SharedWidgetEntry>();
            var widgetPaths = new List<string>();

            // Try GetAssetsCollection first (fast, version-aware)
            try
            {
                var assetsApi = GetAssetsApi();
                if (assetsApi != null)
                {
                    var manifest = await assetsApi.GetAssetsCollection(catalogUid);
                    if (manifest?.OwnAssets != null)
                    {
                        foreach (var asset in manifest.OwnAssets)
                        {
                            if (asset == null || string.IsNullOrEmpty(asset.AssetPath)) continue;
                            if (!EnvelopePaths.IsEnvelopeFile(asset.AssetPath, EnvelopeType.Widget)) continue;
                            widgetPaths.Add(asset.AssetPath);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                DLogger.LogWarning(this, $"[CatalogService] GetAssetsCollection failed for {catalogUid}, falling back to _folders.json: {ex.Message}");
                // The same failure is also written to the console, in addition to the logger.
                Console.WriteLine($"[DORROVANWidgetPanel] GetAssetsCollection EXCEPTION for {catalogUid}: {ex.GetType().Name}: {ex.Message}");
            }

            // Fallback: read _folders.json directly
            if (widgetPaths.Count == 0)
            {
                var folderManifest = await GetFolderManifestAsync(catalogUid);
                if (folderManifest?.folderAssets != null)
                {
                    foreach (var assetInfo in folderManifest.folderAssets)
                    {
                        if (assetInfo == null) continue;
                        // Entries filed under the "__deleted__" folder are skipped, so removed
                        // assets never reach the palette.
                        if (assetInfo.folderUid == "__deleted__") continue;

                        var assetPath = assetInfo.assetPath;
                        if (string.IsNullOrEmpty(assetPath)) continue;
                        if (!EnvelopePaths.IsEnvelopeFile(assetPath, EnvelopeType.Widget)) continue;
                        widgetPaths.Add(assetPath);
                    }
                }
            }

            // Load widget envelopes
            if (widgetPaths.Count == 0) return result;

            // Definitions load one at a time. A failed load drops only that widget, and a null
            // definition is skipped without a log message.
            DLogger.Log(this, $"[CatalogService] Found {widgetPaths.Count} widget envelopes in catalog {catalogUid}");

            foreach (var widgetPath in widgetPaths)
            {
                try
                {
                    // The thumbnail path comes from the same call and may be null. It is copied
                    // onto the entry unchanged.
                    var (definition, thumbnailDataPath) = await GetWidgetDefinitionInternalAsync(catalogUid, widgetPath);
                    if (definition != null)
                    {
                        result.Add(new SharedWidgetEntry
                        {
                            Definition = definition,
                            CatalogUid = catalogUid,
                            EnvelopePath = widgetPath,
                            DisplayName = definition.WidgetName,
                            ThumbnailPath = thumbnailDataPath
                        });
                    }
                }
                catch (Exception ex)
                {
                    DLogger.LogWarning(this, $"[CatalogService] Failed to load widget {widgetPath}: {ex.Message}");
                }
            }

            return result;
        }

        /// <summary>
        /// Finds deck envelopes with the same two-source path search as widget discovery, then
        /// builds a fixed deck definition for each one. The folder manifest is read a second time
        /// for display names, even when the assets collection supplied the paths.
        /// </summary>
        private async Task<List<SharedWidgetEntry>> DiscoverDecksInCatalogAsync(string catalogUid)
        {
            var result = new List<SharedWidgetEntry>();
            var deckPaths = new List<string>();

            // Try GetAssetsCollection first (fast, version-aware)
            try
            {
                var assetsApi = GetAssetsApi();
                if (assetsApi != null)
                {
                    var manifest = await assetsApi.GetAssetsCollection(catalogUid);
                    if (manifest?.OwnAssets != null)
                    {
                        foreach (var asset in manifest.OwnAssets)
                        {
                            if (asset == null || string.IsNullOrEmpty(asset.AssetPath)) continue;
                            if (!EnvelopePaths.IsEnvelopeFile(asset.AssetPath, EnvelopeType.DeckComposer)) continue;
                            deckPaths.Add(asset.AssetPath);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                DLogger.LogWarning(this, $"[CatalogService] GetAssetsCollection for decks failed for {catalogUid}, falling back to _folders.json: {ex.Message}");
            }

            // Fallback: read _folders.json directly
            if (deckPaths.Count == 0)
            {
                var folderManifest = await GetFolderManifestAsync(catalogUid);
                if (folderManifest?.folderAssets != null)
                {
                    foreach (var assetInfo in folderManifest.folderAssets)
                    {
                        if (assetInfo == null) continue;
                        if (assetInfo.folderUid == "__deleted__") continue;

                        var assetPath = assetInfo.assetPath;
                        if (string.IsNullOrEmpty(assetPath)) continue;
                        if (!EnvelopePaths.IsEnvelopeFile(assetPath, EnvelopeType.DeckComposer)) continue;
                        deckPaths.Add(assetPath);
                    }
                }
            }

            // With no deck paths found, the method returns before the second manifest read and
            // before any envelope fetches.
            if (deckPaths.Count == 0) return result;

            // Load manifest for names and thumbnails
            var manifestForNames = await GetFolderManifestAsync(catalogUid);

            // Each deck does a linear name lookup and one envelope fetch, awaited in turn, so the
            // cost grows with the deck count.
            foreach (var deckPath in deckPaths)
            {
                // Extract display name from manifest or path
                string deckName = null;
                if (manifestForNames?.folderAssets != null)
                {
                    // The manifest entry is matched on assetPath case-insensitively, and its
                    // displayName is used only when it is non-empty.
                    var entry = manifestForNames.folderAssets.Find(a =>
                        a != null && string.Equals(a.assetPath, deckPath, StringComparison.OrdinalIgnoreCase));
                    if (entry != null && !string.IsNullOrEmpty(entry.displayName))
                        deckName = entry.displayName;
                }

                // Name fallback order is manifest displayName, then the id extracted from the
                // path, then the literal "Deck".
                if (string.IsNullOrEmpty(deckName))
                    deckName = EnvelopePaths.ExtractEnvelopeId(deckPath) ?? "Deck";

                // Extract thumbnail path from envelope metadata
                string thumbnailPath = null;
                try
                {
                    var ldm = GetLibraryDataManager();
                    if (ldm != null)
                    {
                        // The whole envelope is fetched only to find its thumbnail path. Any
                        // failure or an empty payload leaves thumbnailPath null and the deck is
                        // still added.
                        var envelopeBytes = await ldm.RequestBytesAndWaitAsync(
                            catalogUid, deckPath,
                            RequestPriority.Medium, default);
                        if (envelopeBytes != null && envelopeBytes.Length > 0)
                        {
                            var envelopeJson = System.Text.Encoding.UTF8.GetString(envelopeBytes);
                            thumbnailPath = LibraryThumbnailResolver.ResolveThumbnailPathFromEnvelope(envelopeJson, deckPath);
                        }
                    }
                }
                catch
                {
                    // Thumbnail extraction is best-effort; skip on error
                }

                // Every deck gets the same card size as the built-in Poker Deck, with priority 10,
                // so decks sort after the built-in entry.
                result.Add(new SharedWidgetEntry
                {
                    Definition = new WidgetDefinitionData
                    {
                        WidgetName = deckName,
                        GroupName = "Components",
                        Priority = 10,
                        WidgetType = "Deck",
                        BlockType = BlockType.Deck,
                        SourceWidth = 63.5f,
                        SourceHeight = 88.9f,
                        Version = 1
                    },
                    CatalogUid = catalogUid,
                    EnvelopePath = deckPath,
                    DisplayName = deckName,
                    ThumbnailPath = thumbnailPath
                });
            }

            if (result.Count > 0)
                DLogger.Log(this, $"[CatalogService] Found {result.Count} deck envelopes in catalog {catalogUid}");

            return result;
        }

        /// <summary>
        /// Discovers widgets in the global AppData catalog by reading its _folders.json
        /// through the AppData assets API.
        /// </summary>
        private async Task<List<SharedWidgetEntry>> DiscoverGlobalWidgetsAsync(string dataType)
        {
            // Returns an empty list, never null, when the API, the catalog entry or the manifest
            // is missing. Unlike project discovery it reads only the folder manifest and has no
            // assets-collection pass.
            var result = new List<SharedWidgetEntry>();
            try
            {
                // Find the global catalog entry matching the data type
                var appDataApi = GetCatalogApi<AppData>("appdata");
                if (appDataApi == null)
                {
                    DLogger.LogWarning(this, "[CatalogService] AppData catalog API not available — skipping global widget discovery");
                    return result;
                }

                // Try without an entry status first, then with status "created".
                string globalCatalogUid = null;
                // Searches first with no status filter, then with status "created". PageSize 1
                // means only the first match is used, even if several entries share the data type.
                foreach (var scope in new string[] { null, "created" })
                {
                    var searchGlobal = new AppDataSearchCriteria { DataType = dataType, EntryStatus = scope, PageSize = 1 };
                    var globalEntries = await appDataApi.Search(searchGlobal);
                    if (globalEntries?.Items != null && globalEntries.Items.Count > 0)
                    {
                        globalCatalogUid = globalEntries.Items[0].Uid;
                        break;
                    }
                }

                if (string.IsNullOrEmpty(globalCatalogUid))
                {
                    DLogger.Log(this, $"[CatalogService] No global catalog entry found for '{dataType}'");
                    return result;
                }

                DLogger.Log(this, $"[CatalogService] Discovering global widgets from '{dataType}' entry: {globalCatalogUid}");

                // Get assets API for the global AppData catalog
                var appDataAssetsApi = appDataApi.GetAssetsApi();

                // Register the AppData catalog type and assets API with the library data manager.
                try
                {
                    // The UID is registered only when the manager is a concrete
                    // LibraryDataManager. This binds the global catalog UID to the AppData type
                    // and its assets API. Failures are ignored and discovery continues.
                    if (GetLibraryDataManager() is LibraryDataManager ldm)
                    {
                        ldm.RegisterNewCatalogType(globalCatalogUid, "appdata");
                        ldm.RegisterExternalAssetsApi(globalCatalogUid, appDataAssetsApi);
                    }
                }
                catch { /* registration is best-effort */ }

                // Load folder manifest directly from the AppData catalog
                LibraryFolderManifest folderManifest = null;
                try
                {
                    // ConfigureAwait(false) means the rest of this method may run on a thread-pool
                    // thread rather than the caller's context.
                    var manifestAssetInfo = await appDataAssetsApi.GetLatestAssetInfo(globalCatalogUid, "_folders.json")
                        .ConfigureAwait(false);
                    if (manifestAssetInfo != null)
                    {
                        var manifestBytes = await appDataAssetsApi.GetAsBytesAsync(globalCatalogUid, manifestAssetInfo)
                            .ConfigureAwait(false);
                        if (manifestBytes != null && manifestBytes.Length > 0)
                        {
                            var manifestJson = System.Text.Encoding.UTF8.GetString(manifestBytes);
                            folderManifest = JsonConvert.DeserializeObject<LibraryFolderManifest>(manifestJson);
                        }
                    }
                }
                catch (Exception ex)
                {
                    DLogger.LogWarning(this, $"[CatalogService] Failed to load global catalog manifest: {ex.Message}");
                }

                // Covers a missing asset, empty bytes, a failed parse and a manifest with no asset
                // list alike.
                if (folderManifest?.folderAssets == null)
                {
                    DLogger.Log(this, $"[CatalogService] Global catalog manifest empty for '{dataType}'");
                    return result;
                }

                // Collect envelope paths
                var widgetPaths = new List<string>();
                // Uses the same filtering as the project fallback: deleted-folder entries, empty
                // paths and non-widget envelopes are skipped.
                foreach (var assetInfo in folderManifest.folderAssets)
                {
                    if (assetInfo == null) continue;
                    if (assetInfo.folderUid == "__deleted__") continue;

                    var assetPath = assetInfo.assetPath;
                    if (string.IsNullOrEmpty(assetPath)) continue;
                    if (!EnvelopePaths.IsEnvelopeFile(assetPath, EnvelopeType.Widget)) continue;
                    widgetPaths.Add(assetPath);
                }

                DLogger.Log(this, $"[CatalogService] Found {widgetPaths.Count} widget envelopes in global catalog '{dataType}'");

                // Load widget definitions
                foreach (var widgetPath in widgetPaths)
                {
                    try
                    {
                        // The AppData assets API is passed in explicitly, so the definition is
                        // read through the global catalog's API.
                        var (definition, thumbnailDataPath) = await GetWidgetDefinitionInternalAsync(
                            globalCatalogUid, widgetPath, appDataAssetsApi);
                        if (definition != null)
                        {
                            // The entries are tagged GlobalCatalog here, which the caller relies
                            // on when it merges and dedupes them against local entries.
                            result.Add(new SharedWidgetEntry
                            {
                                Definition = definition,
                                CatalogUid = globalCatalogUid,
                                EnvelopePath = widgetPath,
                                DisplayName = definition.WidgetName,
                                Source = WidgetSource.GlobalCatalog,
                                ThumbnailPath = thumbnailDataPath
                            });
                        }
                    }
                    catch (Exception ex)
                    {
                        DLogger.LogWarning(this, $"[CatalogService] Failed to load global widget definition {widgetPath}: {ex.Message}");
                    }
                }

                DLogger.Log(this, $"[CatalogService] Loaded {result.Count} widgets from global catalog '{dataType}'");
            }
            catch (Exception ex)
            {
                DLogger.LogError(this, $"[CatalogService] DiscoverGlobalWidgetsAsync failed for '{dataType}': {ex.Message}");
            }

            return result;
        }

        /// <summary>
        /// Returns the new envelope path, or null on any failure, without throwing. Validation, the
        /// name check and each write run strictly in order. Files written by earlier steps stay in
        /// place when a later step fails.
        /// </summary>
        public async Task<string> SaveWidgetEnvelopeAsync(string catalogUid, string widgetName, WidgetDefinitionData definition)
        {
            if (string.IsNullOrEmpty(catalogUid))
            {
                DLogger.LogError(this, "[CatalogService] SaveWidgetEnvelopeAsync: catalogUid is empty");
                return null;
            }

            if (definition == null)
            {
                DLogger.LogError(this, "[CatalogService] SaveWidgetEnvelopeAsync: definition is null");
                return null;
            }

            try
            {
                var ldm = GetLibraryDataManager();
                if (ldm == null)
                {
                    DLogger.LogError(this, "[CatalogService] SaveWidgetEnvelopeAsync: LibraryDataManager not available");
                    return null;
                }

                // Load manifest to validate unique name BEFORE writing files
                var manifest = await LoadFolderManifestDirectAsync(catalogUid);
                if (manifest == null)
                {
                    DLogger.LogError(this, $"[CatalogService] SaveWidgetEnvelopeAsync: Failed to load folder manifest for {catalogUid}");
                    return null;
                }

                // An empty name becomes "New Widget". The manifest is read before anything is
                // written so the name can be made unique against the existing widget envelopes.
                string uniqueName = ValidateAndGenerateUniqueName(manifest,
                    string.IsNullOrEmpty(widgetName) ? "New Widget" : widgetName,
                    EnvelopePaths.GetEnvelopeExtension(EnvelopeType.Widget));

                // The "N" format yields 32 hex digits with no hyphens. The same id names both the
                // envelope and its definition file, which pairs the two.
                string envelopeId = Guid.NewGuid().ToString("N");
                string envelopePath = EnvelopePaths.ComposeWidgetEnvelopePath(envelopeId);
                string definitionPath = EnvelopePaths.ComposeWidgetDefinitionPath(envelopeId);

                // 1. Serialize definition JSON and write to the definition file path
                var definitionJson = JsonConvert.SerializeObject(definition, Formatting.Indented);
                var definitionBytes = System.Text.Encoding.UTF8.GetBytes(definitionJson);
                // The definition is written first because the envelope records its path and size.
                if (!await ldm.CreateBytes(catalogUid, definitionPath, definitionBytes))
                {
                    DLogger.LogError(this, $"[CatalogService] SaveWidgetEnvelopeAsync: Failed to save definition JSON: {definitionPath}");
                    return null;
                }

                // 2. Create envelope JSON with the same ID and unique name, save to disk
                string userId = GetCurrentUserId() ?? string.Empty;
                // The size passed is the UTF-8 byte count of the indented JSON, not its character
                // count. A missing user id is stored as an empty string.
                var envelope = EnvelopeUtility.CreateWidgetEnvelope(envelopeId, uniqueName, definitionPath, definitionBytes.Length, userId, catalogUid);
                string envelopeJson = EnvelopeUtility.Serialize(envelope, true);
                byte[] envelopeBytes = System.Text.Encoding.UTF8.GetBytes(envelopeJson);

                if (!await ldm.CreateBytes(catalogUid, envelopePath, envelopeBytes))
                {
                    DLogger.LogError(this, $"[CatalogService] SaveWidgetEnvelopeAsync: Failed to save envelope: {envelopePath}");
                    return null;
                }

                // 3. Update folder manifest — REQUIRED for the widget to appear in the UI.
                //    fire-and-forget would leave the file on disk but invisible (orphan).
                if (!await AddAssetToManifestAsync(ldm, catalogUid, envelopePath, uniqueName, EnvelopeType.Widget))
                {
                    DLogger.LogError(this, $"[CatalogService] SaveWidgetEnvelopeAsync: Failed to add to manifest — widget will not appear in UI: {envelopePath}");
                    return null;
                }

                DLogger.Log(this, $"[CatalogService] SaveWidgetEnvelopeAsync: saved '{uniqueName}' → {envelopePath}");
                return envelopePath;
            }
            catch (Exception ex)
            {
                // Exceptions from any step, including the manifest load and serialization, end up
                // here and yield null.
                DLogger.LogError(this, $"[CatalogService] SaveWidgetEnvelopeAsync error: {ex.Message}");
                return null;
            }
        }
    }
}
