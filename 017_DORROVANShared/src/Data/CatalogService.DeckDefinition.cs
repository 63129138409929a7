using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using lanrovel.client.CatalogsMgr;
using lanrovel.shared.CatalogsMgr.Models;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using DORROVAN.Shared.Data.Cache;
using DORROVAN.Shared.Logging;
using DORROVAN.Shared.Services;

namespace DORROVAN.Shared.Data
{
    /// <summary>
    /// CatalogService — deck-definition load/save/merge with server version tracking.
    /// </summary>
    public partial class CatalogService
    {
        /// <summary>
        /// Merge a locally-authored deck definition with the server's latest definition
        /// (adopting the server's thumbnail/atlas state references and generation version),
        /// then save it. This is the correct save path for an instance that may hold
        /// divergent in-memory mutations against a definition someone else may have since
        /// updated — a plain <see cref="SaveDeckDefinitionAsync"/> overwrite would blow that away.
        /// </summary>
        public async Task<bool> MergeAndSaveDeckDefinitionAsync(
            string projectUid, string deckAssetPath, DORROVAN.Shared.Models.DeckDefinition deckDef)
        {
            // Resolve once and feed both steps so they agree on the target asset.
            string storagePath = await ResolveDefinitionStoragePathAsync(projectUid, deckAssetPath);
            // When the storage path cannot be resolved, the merge is skipped and the save goes
            // through SaveDeckDefinitionAsync, which resolves the path again.
            if (storagePath != null)
            {
                // The merge runs before the save so that server thumbnail and atlas references
                // adopted into deckDef are written out in the same save.
                await TryMergeServerThumbnailStateAsync(projectUid, storagePath, deckDef);
            }
            bool saved;
            bool wroteServer;
            if (storagePath != null)
            {
                (saved, wroteServer) = await SaveDeckDefinitionAtPathAsync(projectUid, storagePath, deckDef);
            }
            else
            {
                // The fallback path cannot tell whether the server was written, so it counts a
                // successful save as a server write. The version probe below still needs
                // storagePath, so it does not run.
                saved = wroteServer = await SaveDeckDefinitionAsync(projectUid, deckAssetPath, deckDef);
            }
            // Record the server version this save produced, so a later fetch of the
            // same version is not treated as a new server-side change.
            if (saved && wroteServer && storagePath != null)
            {
                try
                {
                    var assetsProbe = GetAssetsApi();
                    if (assetsProbe != null)
                    {
                        // The version is read after the save, so a write by another client in
                        // between would be recorded as already merged.
                        var probe = await assetsProbe.GetLatestAssetInfo(projectUid, storagePath).ConfigureAwait(false);
                        if (probe != null) _deckDefMergedServerVersions[projectUid + "|" + storagePath] = probe.Version;
                    }
                }
                catch (Exception ex)
                {
                    // Failing to record the version only costs one redundant merge later, so the
                    // save still counts as successful.
                    DLogger.LogWarning(this, "[CatalogService] Post-save deck-def version probe failed for " + deckAssetPath + ": " + ex.Message);
                }
            }
            return saved;
        }

        /// <summary>Resolves a deck definition asset path to its backing data storage path, or null.</summary>
        private async Task<string> ResolveDefinitionStoragePathAsync(string projectUid, string deckAssetPath)
        {
            try
            {
                var envelopeResult = await RequestEnvelopeAsync(projectUid, deckAssetPath);
                // Every failure returns null, including a missing envelope, no definition asset or
                // an empty storage path. Callers treat null as "cannot resolve".
                if (!envelopeResult.IsSuccess || envelopeResult.Value == null) return null;
                if (!EnvelopeUtility.TryGetDefinition(envelopeResult.Value, out var defAsset)) return null;
                return string.IsNullOrEmpty(defAsset?.storagePath) ? null : defAsset.storagePath;
            }
            catch (Exception ex)
            {
                DLogger.LogWarning(this, "[CatalogService] ResolveDefinitionStoragePathAsync failed for " + deckAssetPath + ": " + ex.Message);
                return null;
            }
        }

        /// <summary>Merges the deploy-server deck-def's thumbnail state into the instance deck-def once per server version.</summary>
        private async Task TryMergeServerThumbnailStateAsync(
            string projectUid, string storagePath, DORROVAN.Shared.Models.DeckDefinition deckDef)
        {
            try
            {
                var api = GetAssetsApi();
                // Every early return here leaves deckDef unchanged and does not record a version,
                // so the merge is tried again on the next save.
                if (api == null) return; // no server state → nothing to reconcile against

                var info = await api.GetLatestAssetInfo(projectUid, storagePath).ConfigureAwait(false);
                if (info == null) return;

                string key = projectUid + "|" + storagePath;
                // Key example: project "p1" with path "defs/d.json" gives "p1|defs/d.json". The
                // same version is reconciled only once, which skips both the download and the
                // merge.
                if (_deckDefMergedServerVersions.TryGetValue(key, out int mergedVersion) && mergedVersion == info.Version)
                {
                    return; // this definition version's thumbnail state is already reconciled
                }

                var defBytes = await api.GetAsBytesAsync(projectUid, info).ConfigureAwait(false);
                if (defBytes == null || defBytes.Length == 0) return;

                // This uses Newtonsoft directly rather than m_JsonSerializer, so the server copy
                // is parsed independently of the injected serializer.
                var serverDef = Newtonsoft.Json.JsonConvert.DeserializeObject<DORROVAN.Shared.Models.DeckDefinition>(
                    System.Text.Encoding.UTF8.GetString(defBytes));
                if (serverDef == null) return;

                var merge = DORROVAN.Shared.Models.DeckThumbnailStateMerge.Apply(deckDef, serverDef);
                if (merge.ChangedAnything)
                {
                    DLogger.Log(this, $"[CatalogService] Deck-def merge (server v{info.Version}): adopted {merge.AtlasesAdopted} atlas(es), imported {merge.StampsImported} stamp(s), genVersionRaised={merge.GenerationVersionRaised} for {storagePath}");
                }
                // The version is recorded even when nothing changed, so an unchanged server
                // version is not downloaded again.
                _deckDefMergedServerVersions[key] = info.Version;
            }
            catch (Exception ex)
            {
                // A failed merge is logged and swallowed, so the save that follows still goes
                // ahead with the local definition.
                DLogger.LogWarning(this, "[CatalogService] Deck-def thumbnail-state merge skipped for " + storagePath + ": " + ex.Message);
            }
        }

        /// <summary>
        /// Save a deck definition to its associated envelope.
        /// Writes ONLY the definition data file.
        /// </summary>
        /// <param name="projectUid">Project catalog UID</param>
        /// <param name="deckAssetPath">Path to the deck envelope file</param>
        /// <param name="deckDef">The deck definition to save</param>
        /// <returns>True if save succeeded</returns>
        public async Task<bool> SaveDeckDefinitionAsync(
            string projectUid,
            string deckAssetPath,
            DORROVAN.Shared.Models.DeckDefinition deckDef)
        {
            // A null definition or an empty identifier returns false without touching the network.
            if (string.IsNullOrEmpty(projectUid) || string.IsNullOrEmpty(deckAssetPath) || deckDef == null)
            {
                return false;
            }

            // Load envelope to get the definition asset path.
            string definitionAssetPath = await ResolveDefinitionStoragePathAsync(projectUid, deckAssetPath);
            if (definitionAssetPath == null) return false;

            var (saved, _) = await SaveDeckDefinitionAtPathAsync(projectUid, definitionAssetPath, deckDef);
            return saved;
        }

        /// <summary>
        /// Load and parse a definition from a catalog item's envelope.
        /// Generic method that handles all definition types.
        /// Default for <paramref name="priority"/> is <see cref="RequestPriority.Medium"/>.
        /// </summary>
        public async Task<Result<DefinitionData<T>>> RequestDefinitionAsync<T>(
            string catalogUid,
            string envelopePath,
            RequestPriority priority = RequestPriority.Medium) where T : class
        {
            // The serializer is checked first, so no envelope download is spent when parsing could
            // never succeed.
            if (m_JsonSerializer == null)
            {
                return Result<DefinitionData<T>>.Failure("CatalogService: IJsonSerializer not configured");
            }

            // Load envelope
            var envelopeResult = await RequestEnvelopeAsync(catalogUid, envelopePath, priority);
            if (!envelopeResult.IsSuccess)
            {
                return Result<DefinitionData<T>>.Failure("Failed to load envelope: " + envelopeResult.Error);
            }

            var envelope = envelopeResult.Value;
            if (envelope == null)
            {
                return Result<DefinitionData<T>>.Failure("Envelope load returned null: " + envelopePath);
            }
            if (!EnvelopeUtility.TryGetDefinition(envelope, out var defAsset))
            {
                return Result<DefinitionData<T>>.Failure("Envelope has no definition asset: " + envelopePath);
            }

            // Load definition file - use LibraryDataManager which has caching
            if (m_DataManager == null)
            {
                return Result<DefinitionData<T>>.Failure("LibraryDataManager not available");
            }

            string json = null;
            try
            {
                // LibraryDataManager.RequestBytesAndWaitAsync handles caching
                // Priority passes through to LibraryDataManager for proper queue prioritization
                var defBytes = await m_DataManager.RequestBytesAndWaitAsync(
                    catalogUid,
                    defAsset.storagePath ?? string.Empty,
                    priority
                );

                if (defBytes == null || defBytes.Length == 0)
                {
                    return Result<DefinitionData<T>>.Failure("Failed to load definition from " + defAsset.storagePath);
                }

                // Parse JSON
                json = Encoding.UTF8.GetString(defBytes);
                T definition = m_JsonSerializer.Deserialize<T>(json);

                if (definition == null)
                {
                    return Result<DefinitionData<T>>.Failure("Failed to parse definition from " + defAsset.storagePath);
                }

                return Result<DefinitionData<T>>.Success(new DefinitionData<T>
                {
                    Envelope = envelope,
                    Definition = definition,
                    EnvelopePath = envelopePath,
                    DefinitionPath = defAsset.storagePath ?? string.Empty
                });
            }
            catch (Exception ex)
            {
                DLogger.LogError(this, "[CatalogService] RequestDefinitionAsync<" + typeof(T).Name + "> exception: " + ex.Message);
                // The raw JSON is logged only when the exception happened after decoding, that is
                // during Deserialize, so a download error does not log a stale or empty body.
                if (json != null)
                {
                    DLogger.LogError(this, "[CatalogService] Failing JSON (" + defAsset.storagePath + "):\n" + json);
                }
                return Result<DefinitionData<T>>.Failure("Exception loading definition: " + ex.Message);
            }
        }

        /// <summary>
        /// Load a card template definition from a catalog item.
        /// </summary>
        /// <param name="catalogUid">The catalog UID containing the template</param>
        /// <param name="templateEnvelopePath">Path to the template envelope</param>
        /// <param name="priority">Download priority</param>
        /// <returns>Loaded card definition with envelope</returns>
        public async Task<Result<DefinitionData<CardDefinition>>> RequestCardTemplateAsync(
            string catalogUid,
            string templateEnvelopePath,
            RequestPriority priority = RequestPriority.Medium)
        {
            var result = await RequestDefinitionAsync<CardDefinition>(catalogUid, templateEnvelopePath, priority);

            if (result.IsSuccess)
            {
                var data = result.Value;
                string envelopeId = EnvelopePaths.ExtractEnvelopeId(templateEnvelopePath);
                if (!string.IsNullOrEmpty(envelopeId))
                {
                    // The id from the path overwrites any TemplateEnvelopeId stored in the
                    // definition. An empty extraction leaves the stored value untouched.
                    data.Definition.TemplateEnvelopeId = envelopeId;
                }
                return Result<DefinitionData<CardDefinition>>.Success(data);
            }

            return result;
        }

        /// <summary>
        /// Load a playfield definition from a catalog item.
        /// Validates envelope version is 2 or higher.
        /// </summary>
        /// <param name="catalogUid">The catalog UID containing the playfield</param>
        /// <param name="playfieldEnvelopePath">Path to the playfield envelope</param>
        /// <param name="priority">Download priority</param>
        /// <returns>Loaded playfield definition with envelope</returns>
        public async Task<Result<DefinitionData<PlayfieldDefinition>>> RequestPlayfieldV2Async(
            string catalogUid,
            string playfieldEnvelopePath,
            RequestPriority priority = RequestPriority.Medium)
        {
            // Load envelope first to check version
            var envelopeResult = await RequestEnvelopeAsync(catalogUid, playfieldEnvelopePath, priority);
            if (!envelopeResult.IsSuccess || envelopeResult.Value == null)
            {
                return Result<DefinitionData<PlayfieldDefinition>>.Failure(
                    "Failed to load playfield envelope: " + envelopeResult.Error);
            }

            // Check envelope version
            if (envelopeResult.Value.version < 2)
            {
                return Result<DefinitionData<PlayfieldDefinition>>.Failure(
                    $"Playfield version {envelopeResult.Value.version} is not supported (requires version 2 or higher)");
            }

            // Load definition
            var result = await RequestDefinitionAsync<PlayfieldDefinition>(catalogUid, playfieldEnvelopePath, priority);

            if (result.IsSuccess)
            {
                var data = result.Value;
                string envelopeId = EnvelopePaths.ExtractEnvelopeId(playfieldEnvelopePath);
                if (!string.IsNullOrEmpty(envelopeId))
                {
                    data.Definition.TemplateEnvelopeId = envelopeId;
                }
                return Result<DefinitionData<PlayfieldDefinition>>.Success(data);
            }

            return result;
        }

        /// <summary>
        /// Request and load a unified dice definition from an envelope.
        /// </summary>
        /// <param name="catalogUid">UID of the catalog containing the dice</param>
        /// <param name="diceEnvelopePath">Path to the dice envelope file</param>
        /// <param name="priority">Download priority</param>
        /// <returns>Result containing the loaded dice definition data or error</returns>
        public async Task<Result<DefinitionData<DiceDefinition>>> RequestDiceAsync(
            string catalogUid,
            string diceEnvelopePath,
            RequestPriority priority = RequestPriority.Medium)
        {
            // Load using generic method
            var result = await RequestDefinitionAsync<DiceDefinition>(catalogUid, diceEnvelopePath, priority);

            if (result.IsSuccess)
            {
                var data = result.Value;

                // Set template envelope ID from path
                string envelopeId = EnvelopePaths.ExtractEnvelopeId(diceEnvelopePath);
                if (!string.IsNullOrEmpty(envelopeId))
                {
                    data.Definition.TemplateEnvelopeId = envelopeId;
                }

                // Apply version-specific migrations
                if (data.Definition.Sides < 1)
                {
                    data.Definition.Sides = 6; // Default fallback
                }

                // Ensure ElementScopes is not null
                if (data.Definition.ElementScopes == null)
                {
                    data.Definition.ElementScopes = new Dictionary<string, ElementSideScope>();
                }

                return Result<DefinitionData<DiceDefinition>>.Success(data);
            }

            return result;
        }

        /// <summary>
        /// Request and load a unified token definition from an envelope.
        /// </summary>
        /// <param name="catalogUid">UID of the catalog containing the token</param>
        /// <param name="tokenEnvelopePath">Path to the token envelope file</param>
        /// <param name="priority">Download priority</param>
        /// <returns>Result containing the loaded token definition data or error</returns>
        public async Task<Result<DefinitionData<TokenDefinition>>> RequestTokenAsync(
            string catalogUid,
            string tokenEnvelopePath,
            RequestPriority priority = RequestPriority.Medium)
        {
            // Load using generic method
            var result = await RequestDefinitionAsync<TokenDefinition>(catalogUid, tokenEnvelopePath, priority);

            if (result.IsSuccess)
            {
                var data = result.Value;

                // Set template envelope ID from path
                string envelopeId = EnvelopePaths.ExtractEnvelopeId(tokenEnvelopePath);
                if (!string.IsNullOrEmpty(envelopeId))
                {
                    data.Definition.TemplateEnvelopeId = envelopeId;
                }

                // Apply version-specific migrations
                if (data.Definition.BackLayoutData == null)
                {
                    data.Definition.BackLayoutData = new CardLayoutData();
                }

                return Result<DefinitionData<TokenDefinition>>.Success(data);
            }

            return result;
        }

        /// <summary>
        /// Request and load a unified playmat definition from an envelope.
        /// </summary>
        public async Task<Result<DefinitionData<PlaymatDefinition>>> RequestPlaymatAsync(
            string catalogUid,
            string playmatEnvelopePath,
            RequestPriority priority = RequestPriority.Medium)
        {
            var result = await RequestDefinitionAsync<PlaymatDefinition>(catalogUid, playmatEnvelopePath, priority);

            if (result.IsSuccess)
            {
                var data = result.Value;

                string envelopeId = EnvelopePaths.ExtractEnvelopeId(playmatEnvelopePath);
                if (!string.IsNullOrEmpty(envelopeId))
                {
                    data.Definition.TemplateEnvelopeId = envelopeId;
                }

                return Result<DefinitionData<PlaymatDefinition>>.Success(data);
            }

            return result;
        }

        /// <summary>
        /// Request and load a unified board definition from an envelope.
        /// </summary>
        /// <param name="catalogUid">UID of the catalog containing the board</param>
        /// <param name="boardEnvelopePath">Path to the board envelope file</param>
        /// <param name="priority">Download priority</param>
        /// <returns>Result containing the loaded board definition data or error</returns>
        public async Task<Result<DefinitionData<BoardDefinition>>> RequestBoardAsync(
            string catalogUid,
            string boardEnvelopePath,
            RequestPriority priority = RequestPriority.Medium)
        {
            // Load using generic method
            var result = await RequestDefinitionAsync<BoardDefinition>(catalogUid, boardEnvelopePath, priority);

            if (result.IsSuccess)
            {
                var data = result.Value;

                // Set template envelope ID from path
                string envelopeId = EnvelopePaths.ExtractEnvelopeId(boardEnvelopePath);
                if (!string.IsNullOrEmpty(envelopeId))
                {
                    data.Definition.TemplateEnvelopeId = envelopeId;
                }

                return Result<DefinitionData<BoardDefinition>>.Success(data);
            }

            return result;
        }

        /// <summary>
        /// Request and load a deck definition from an envelope.
        /// </summary>
        /// <typeparam name="T">Deck definition type</typeparam>
        /// <param name="catalogUid">UID of the catalog containing the deck</param>
        /// <param name="deckEnvelopePath">Path to the deck envelope file</param>
        /// <param name="priority">Download priority</param>
        /// <returns>Result containing the loaded deck definition data or error</returns>
        public async Task<Result<DefinitionData<T>>> RequestDeckAsync<T>(
            string catalogUid,
            string deckEnvelopePath,
            RequestPriority priority = RequestPriority.Medium) where T : class
        {
            return await RequestDefinitionAsync<T>(catalogUid, deckEnvelopePath, priority);
        }

        /// <summary>
        /// Serialize a definition to JSON bytes.
        /// Uses IJsonSerializer which may be injected by the application.
        /// </summary>
        /// <typeparam name="T">Definition type to serialize</typeparam>
        /// <param name="definition">Definition to serialize</param>
        /// <param name="prettyPrint">Whether to format with indentation</param>
        /// <returns>JSON bytes, or null on error/no serializer</returns>
        public byte[] SerializeDefinition<T>(T definition, bool prettyPrint = true)
        {
            // Null means "not saved" to SaveDefinitionAsync, which also returns false for a
            // missing serializer or a null definition.
            if (m_JsonSerializer == null || definition == null)
            {
                return null;
            }

            try
            {
                string json = m_JsonSerializer.Serialize(definition, prettyPrint);
                return Encoding.UTF8.GetBytes(json);
            }
            catch (Exception ex)
            {
                DLogger.LogError(this, "[CatalogService] SerializeDefinition<" + typeof(T).Name + "> failed: " + ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Save a definition to an existing envelope.
        /// </summary>
        /// <typeparam name="T">Definition type to save</typeparam>
        /// <param name="catalogUid">UID of the catalog</param>
        /// <param name="definitionPath">Path where the definition file is stored</param>
        /// <param name="definition">Definition to save</param>
        /// <param name="prettyPrint">Whether to format JSON with indentation</param>
        /// <returns>True if save succeeded</returns>
        public async Task<bool> SaveDefinitionAsync<T>(
            string catalogUid,
            string definitionPath,
            T definition,
            bool prettyPrint = true)
        {
            if (m_DataManager == null)
            {
                return false;
            }

            byte[] definitionBytes = SerializeDefinition(definition, prettyPrint);
            if (definitionBytes == null || definitionBytes.Length == 0)
            {
                return false;
            }

            bool diag = DORROVAN.Shared.Diagnostics.PerfDiag.Enabled;
            if (diag)
            {
                DORROVAN.Shared.Diagnostics.PerfDiag.Count("save.definitionSerializations", 1);
                DORROVAN.Shared.Diagnostics.PerfDiag.Count("save.definitionSerializedBytes", definitionBytes.Length);
                DORROVAN.Shared.Diagnostics.PerfDiag.Event("save.write.begin", $"path={definitionPath} bytes={definitionBytes.Length}");
            }
            // The catalog type is always "gameproject", so this method writes into project
            // catalogs only.
            bool saved = await m_DataManager.AutoSaveBytesAsync(
                catalogUid,
                "gameproject",
                definitionPath,
                definitionBytes
            );
            if (diag)
            {
                DORROVAN.Shared.Diagnostics.PerfDiag.Count(saved ? "save.writeAcknowledged" : "save.writeFailed", 1);
                DORROVAN.Shared.Diagnostics.PerfDiag.Event("save.write.end", $"path={definitionPath} ok={saved}");
            }
            return saved;
        }

        /// <summary>
        /// Save a playfield definition produced by the legacy playfield editor, merging first
        /// with the previously loaded definition and the currently stored one so properties the
        /// editor never models survive the save. If the stored definition cannot be read, the
        /// editor's definition is saved unmerged.
        /// </summary>
        public async Task<bool> SavePlayfieldDefinitionFromLegacyEditorAsync<T>(
            string catalogUid,
            string definitionPath,
            T definition,
            string loadedJson,
            bool prettyPrint = true)
        {
            if (m_DataManager == null || m_JsonSerializer == null)
            {
                return false;
            }

            if (string.IsNullOrEmpty(catalogUid) || string.IsNullOrEmpty(definitionPath) || definition == null)
            {
                return false;
            }

            string editorJson;
            try
            {
                editorJson = m_JsonSerializer.Serialize(definition, prettyPrint);
            }
            catch (Exception ex)
            {
                DLogger.LogError(this, "[CatalogService] SavePlayfieldDefinitionFromLegacyEditorAsync serialize failed: " + ex.Message);
                return false;
            }
            // An empty serialization is refused, so the stored definition is never replaced by an
            // empty file.
            if (string.IsNullOrEmpty(editorJson))
            {
                return false;
            }

            string storedJson = null;
            try
            {
                var storedBytes = await m_DataManager.RequestBytesAndWaitAsync(
                    catalogUid, definitionPath, RequestPriority.Medium);
                if (storedBytes != null && storedBytes.Length > 0)
                    storedJson = System.Text.Encoding.UTF8.GetString(storedBytes);
            }
            catch (Exception ex)
            {
                // A read failure leaves storedJson null, and the merge then works with only the
                // editor and loaded JSON.
                DLogger.LogWarning(this, "[CatalogService] Legacy playfield save: stored-def read failed (" + ex.Message + "); saving unmerged");
            }

            string merged = PlayfieldDefinitionSaveMerge.Merge(editorJson, storedJson, loadedJson);
            // Reference equality detects whether the merge returned the editor's string unchanged,
            // so a merge that rebuilds an identical string is still logged as merged.
            if (!ReferenceEquals(merged, editorJson))
            {
                DLogger.Log(this, "[CatalogService] Legacy playfield save: merged untouched stored properties into '" + definitionPath + "'");
            }

            byte[] definitionBytes = System.Text.Encoding.UTF8.GetBytes(merged);
            return await m_DataManager.AutoSaveBytesAsync(
                catalogUid, "gameproject", definitionPath, definitionBytes);
        }

        /// <summary>
        /// Replace GUIDs in JSON bytes for catalog item forks.
        /// Iterates through all old GUID -> new GUID mappings and replaces them in the JSON.
        /// Also replaces source catalog UID with target catalog UID for storage paths.
        /// </summary>
        /// <param name="jsonBytes">Original JSON as byte array</param>
        /// <param name="guidTranslations">Dictionary of old GUID → new GUID mappings</param>
        /// <param name="sourceCatalogUid">Source catalog UID to replace in paths</param>
        /// <param name="targetCatalogUid">Target catalog UID to replace with in paths</param>
        /// <returns>JSON bytes with all GUIDs replaced</returns>
        public static byte[] ReplaceGuidsInJson(
            byte[] jsonBytes,
            IDictionary<string, string> guidTranslations,
            string sourceCatalogUid,
            string targetCatalogUid)
        {
            // Replacement is plain substring replacement over the whole document, so a key that
            // also appears inside other text or another GUID is replaced there too. The mappings
            // are applied in dictionary order, so a new value that matches a later key is replaced
            // again.
            string json = Encoding.UTF8.GetString(jsonBytes);

            // Replace each old GUID with its new translation
            foreach (var mapping in guidTranslations)
            {
                json = json.Replace(mapping.Key, mapping.Value);
            }

            // Also replace source catalog UID with target in storage paths
            // This handles envelopePaths like "bglvg-xxx/gameproject/..." -> "bglpj-yyy/gameproject/..."
            if (!string.Equals(sourceCatalogUid, targetCatalogUid, StringComparison.OrdinalIgnoreCase))
            {
                json = json.Replace(sourceCatalogUid, targetCatalogUid);
            }

            return Encoding.UTF8.GetBytes(json);
        }
    }
}
