using System;
using System.Collections.Generic;
using System.Text;
using System.Threading.Tasks;
using DORROVAN.Shared.Logging;
using DORROVAN.Shared.Services;
using Newtonsoft.Json;

namespace DORROVAN.Shared.Data
{
    /// <summary>
    /// CardInstance partial of CatalogService.
    /// Handles per-card storage where each CardInstance is stored as a separate file within the deck envelope.
    /// Path format: cards/{card_guid}.cardInstance.json
    /// </summary>
    public partial class CatalogService : IDiagnosticProvider
    {
        #region CardInstance JSON Serialization

        /// <summary>
        /// Serialize a CardInstance to JSON
        /// </summary>
        private string SerializeCardInstance(CardInstance cardInstance)
        {
            // A null input returns null instead of throwing. Callers treat a null or empty result
            // as a serialization failure.
            if (cardInstance == null) return null;

            try
            {
                // Use CardDefinition-specific settings so polymorphic types are handled correctly
                return JsonConvert.SerializeObject(cardInstance, Formatting.Indented, CardInstance.CardDefinitionJsonSettings);
            }
            catch (Exception ex)
            {
                DLogger.LogError(this, $"[CatalogService] Exception serializing CardInstance: {ex.Message}");
                return null;
            }
        }

        /// <summary>
        /// Deserialize a CardInstance from JSON
        /// </summary>
        private CardInstance DeserializeCardInstance(string json)
        {
            // An empty string is treated as "no card" and returns null without any attempt to
            // parse.
            if (string.IsNullOrEmpty(json)) return null;

            try
            {
                var cardInstance = JsonConvert.DeserializeObject<CardInstance>(json, CardInstance.CardDefinitionJsonSettings);

                // Post-deserialization: rebuild CardDefinition runtime caches and populate Data dictionary
                if (cardInstance != null)
                {
                    // The dictionary is filled from the list before the definition is rehydrated.
                    // Keep this order when adding further post-load steps.
                    cardInstance.PopulateDictionaryFromList();
                    cardInstance.EnsureCardDefinitionRehydrated();
                }

                return cardInstance;
            }
            catch (Exception ex)
            {
                DLogger.LogError(this, $"[CatalogService] Exception deserializing CardInstance: {ex.Message}");
                return null;
            }
        }

        #endregion

        #region Card Instance CRUD Operations

        /// <summary>
        /// Create a new card instance and save as separate file within the deck envelope.
        /// </summary>
        /// <param name="catalogUid">Catalog UID</param>
        /// <param name="deckEnvelopePath">Path to deck envelope</param>
        /// <param name="cardInstance">CardInstance to save</param>
        /// <returns>Path to created card instance file, or null on failure</returns>
        public async Task<string> CreateCardInstanceAsync(
            string catalogUid,
            string deckEnvelopePath,
            CardInstance cardInstance)
        {
            // All three inputs are required. A failed check is logged and returns null, the same
            // as any other failure.
            if (string.IsNullOrEmpty(catalogUid) || string.IsNullOrEmpty(deckEnvelopePath) || cardInstance == null)
            {
                DLogger.LogError(this, "[CatalogService] CreateCardInstanceAsync: Invalid parameters");
                return null;
            }

            try
            {
                // The file name comes only from CardGuid, so two instances with the same guid
                // overwrite the same file.
                var assetPath = $"cards/{cardInstance.CardGuid}.cardInstance.json";
                var json = SerializeCardInstance(cardInstance);

                if (string.IsNullOrEmpty(json))
                {
                    DLogger.LogError(this, "[CatalogService] Failed to serialize CardInstance");
                    return null;
                }

                var jsonBytes = Encoding.UTF8.GetBytes(json);
                var libraryManager = GetLibraryDataManager();
                if (libraryManager == null)
                {
                    DLogger.LogError(this, "[CatalogService] CreateCardInstanceAsync: LDM not available");
                    return null;
                }

                // Save card instance file
                var saveSuccess = await libraryManager.SaveBytesAsync(catalogUid, "gameproject", assetPath, jsonBytes);
                if (!saveSuccess)
                {
                    DLogger.LogError(this, $"[CatalogService] Failed to save card instance bytes: {assetPath}");
                    return null;
                }

                // Add to deck envelope
                var envelopeSuccess = await AddAssetToEnvelopeInternalAsync(
                    catalogUid,
                    deckEnvelopePath,
                    assetPath,
                    EnvelopeRole.CardInstance,
                    "application/json",
                    ".json",
                    jsonBytes.Length);

                if (!envelopeSuccess)
                {
                    DLogger.LogError(this, $"[CatalogService] Failed to add card instance to envelope: {assetPath}");
                    return null;
                }

                DLogger.Log(this, $"[CatalogService] Card instance created: {assetPath}");
                return assetPath;
            }
            catch (Exception ex)
            {
                DLogger.LogError(this, $"[CatalogService] Exception creating card instance: {ex.Message}");
                return null;
            }
        }

        /// <summary>
        /// Batch create card instances using the single-envelope batched approach to avoid N x (read envelope + write envelope) sequences.
        /// Loads envelope ONCE, adds all assets, saves ONCE.
        /// </summary>
        /// <param name="catalogUid">Catalog UID</param>
        /// <param name="deckEnvelopePath">Path to deck envelope</param>
        /// <param name="cardInstances">List of CardInstances to save</param>
        /// <param name="onInstanceSaved">Optional callback fired after each successful bytes save (before envelope save)</param>
        /// <returns>List of created card instance paths (index matches input), or null on failure</returns>
        public async Task<List<string>> CreateCardInstanceBatchAsync(
            string catalogUid,
            string deckEnvelopePath,
            List<CardInstance> cardInstances,
            Action? onInstanceSaved = null)
        {
            // An empty list is allowed. It still loads and re-saves the envelope, then returns an
            // empty list.
            if (string.IsNullOrEmpty(catalogUid) || string.IsNullOrEmpty(deckEnvelopePath) || cardInstances == null)
            {
                DLogger.LogError(this, "[CatalogService] CreateCardInstanceBatchAsync: Invalid parameters");
                return null;
            }

            try
            {
                var libraryManager = GetLibraryDataManager();
                if (libraryManager == null)
                {
                    DLogger.LogError(this, "[CatalogService] CreateCardInstanceBatchAsync: LDM not available");
                    return null;
                }

                // Step 1: Load envelope ONCE
                var envelopeReq = await RequestEnvelopeAsync(catalogUid, deckEnvelopePath);
                if (!envelopeReq.IsSuccess || envelopeReq.Value == null)
                {
                    DLogger.LogError(this, $"[CatalogService] Failed to load envelope: {deckEnvelopePath}");
                    return null;
                }
                // The envelope is held in memory for the whole batch. Any change made to it by
                // another writer between this load and the save in step 4 is overwritten.
                var envelope = envelopeReq.Value;

                // Step 2: Serialize + save all card instance bytes individually
                var assetPaths = new string[cardInstances.Count];
                // The two arrays are indexed in step with the input, so a failure at one position
                // never shifts the results of the others. A null entry here marks a card that
                // failed to serialize.
                var serializedBytes = new byte[cardInstances.Count][];
                for (int i = 0; i < cardInstances.Count; i++)
                {
                    try
                    {
                        // The path is assigned before serialization runs, so it is set even for
                        // cards that fail to serialize. A null cardInstances entry throws here and
                        // leaves both slots null.
                        assetPaths[i] = $"cards/{cardInstances[i].CardGuid}.cardInstance.json";
                        var json = SerializeCardInstance(cardInstances[i]);
                        if (!string.IsNullOrEmpty(json))
                        {
                            serializedBytes[i] = Encoding.UTF8.GetBytes(json);
                        }
                    }
                    catch (Exception ex)
                    {
                        DLogger.LogError(this, $"[CatalogService] Exception serializing card instance: {ex.Message}");
                    }
                }

                // The saves run one after another. The callback fires only after a successful
                // save, so its call count can be lower than the number of returned paths.
                for (int i = 0; i < cardInstances.Count; i++)
                {
                    var bytes = serializedBytes[i];
                    if (bytes != null)
                    {
                        var savedOk = await libraryManager.SaveBytesAsync(catalogUid, "gameproject", assetPaths[i], bytes);
                        if (savedOk)
                        {
                            onInstanceSaved?.Invoke();
                        }
                    }
                }

                // Step 3: Add ALL assets to envelope in single operation
                // This reflects what should exist in envelope, regardless of individual save failures
                var createdPaths = new List<string>(cardInstances.Count);
                // Cards whose save failed are still added to the envelope and the result. Only a
                // serialization failure yields a null entry. For example, with 3 cards where the
                // second fails to save and the third fails to serialize, the result is [path0,
                // path1, null].
                for (int i = 0; i < cardInstances.Count; i++)
                {
                    var bytes = serializedBytes[i];
                    if (bytes != null)
                    {
                        EnvelopeUtility.EnsureAsset(
                            envelope,
                            EnvelopeRole.CardInstance,
                            "application/json",
                            ".json",
                            bytes.Length,
                            assetPaths[i]);
                        // Add path regardless of individual save outcome - this is the authoritative record
                        createdPaths.Add(assetPaths[i]);
                    }
                    else
                    {
                        // Serialization failed - this is a real failure
                        createdPaths.Add(null);
                    }
                }

                // Step 4: Save envelope ONCE
                var envelopeSaveResult = await SaveEnvelopeAsync(catalogUid, "gameproject", deckEnvelopePath, envelope);
                // When the envelope save fails, the whole batch returns null, even though card
                // files may already have been written.
                if (!envelopeSaveResult.IsSuccess)
                {
                    DLogger.LogError(this, $"[CatalogService] Failed to save envelope after batch create: {deckEnvelopePath}");
                    return null;
                }

                // The success count counts non-null paths, which means successful serializations,
                // not confirmed saves.
                var successCount = createdPaths.FindAll(p => !string.IsNullOrEmpty(p)).Count;
                DLogger.Log(this, $"[CatalogService] Batch create complete: {successCount}/{cardInstances.Count} succeeded");
                return createdPaths;
            }
            catch (Exception ex)
            {
                DLogger.LogError(this, $"[CatalogService] Exception in batch create: {ex.Message}");
                return null;
            }
        }

        /// <summary>
        /// Load a card instance from file.
        /// </summary>
        /// <param name="catalogUid">Catalog UID</param>
        /// <param name="cardInstancePath">Path to card instance file</param>
        /// <returns>CardInstance, or null on failure</returns>
        public async Task<CardInstance> LoadCardInstanceAsync(
            string catalogUid,
            string cardInstancePath)
        {
            if (string.IsNullOrEmpty(catalogUid) || string.IsNullOrEmpty(cardInstancePath))
            {
                DLogger.LogError(this, "[CatalogService] LoadCardInstanceAsync: Invalid parameters");
                return null;
            }

            try
            {
                var libraryManager = GetLibraryDataManager();
                var bytes = libraryManager != null
                    ? await libraryManager.RequestBytesAndWaitAsync(catalogUid, cardInstancePath)
                    : null;

                // A zero-length result is treated as a load failure, the same as null.
                // LoadCardInstanceBytesAsync, by contrast, passes empty arrays through unchanged.
                if (bytes == null || bytes.Length == 0)
                {
                    DLogger.LogError(this, $"[CatalogService] Failed to load card instance bytes: {cardInstancePath}");
                    return null;
                }

                var json = Encoding.UTF8.GetString(bytes);
                return DeserializeCardInstance(json);
            }
            catch (Exception ex)
            {
                DLogger.LogError(this, $"[CatalogService] Exception loading card instance: {ex.Message}");
                return null;
            }
        }

        /// <summary>
        /// Load card instance bytes from file.
        /// </summary>
        /// <param name="catalogUid">Catalog UID</param>
        /// <param name="cardInstancePath">Path to card instance file</param>
        /// <returns>Raw JSON bytes, or null on failure</returns>
        public async Task<byte[]> LoadCardInstanceBytesAsync(
            string catalogUid,
            string cardInstancePath)
        {
            if (string.IsNullOrEmpty(catalogUid) || string.IsNullOrEmpty(cardInstancePath))
            {
                return null;
            }

            try
            {
                var libraryManager = GetLibraryDataManager();
                if (libraryManager == null) return null;

                return await libraryManager.RequestBytesAndWaitAsync(catalogUid, cardInstancePath);
            }
            catch (Exception ex)
            {
                DLogger.LogError(this, $"[CatalogService] Exception loading card instance bytes: {ex.Message}");
                return null;
            }
        }

        /// <summary>
        /// Update an existing card instance file.
        /// </summary>
        /// <param name="catalogUid">Catalog UID</param>
        /// <param name="cardInstancePath">Path to card instance file</param>
        /// <param name="cardInstance">Updated CardInstance</param>
        /// <returns>True on success, false on failure</returns>
        public async Task<bool> UpdateCardInstanceAsync(
            string catalogUid,
            string cardInstancePath,
            CardInstance cardInstance)
        {
            if (string.IsNullOrEmpty(catalogUid) || string.IsNullOrEmpty(cardInstancePath) || cardInstance == null)
            {
                DLogger.LogError(this, "[CatalogService] UpdateCardInstanceAsync: Invalid parameters");
                return false;
            }

            try
            {
                // The timestamp is set on the caller's object before serialization. It stays
                // changed even if the save later fails.
                cardInstance.ModifiedAt = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
                var json = SerializeCardInstance(cardInstance);

                if (string.IsNullOrEmpty(json))
                {
                    DLogger.LogError(this, "[CatalogService] Failed to serialize CardInstance for update");
                    return false;
                }

                var jsonBytes = Encoding.UTF8.GetBytes(json);
                var libraryManager = GetLibraryDataManager();
                if (libraryManager == null)
                {
                    DLogger.LogError(this, "[CatalogService] UpdateCardInstanceAsync: LDM not available");
                    return false;
                }
                // Only the file is rewritten. The envelope entry keeps the size that was recorded
                // when the card was created.
                var success = await libraryManager.SaveBytesAsync(catalogUid, "gameproject", cardInstancePath, jsonBytes);

                if (!success)
                {
                    DLogger.LogError(this, $"[CatalogService] Failed to save updated card instance: {cardInstancePath}");
                    return false;
                }

                return true;
            }
            catch (Exception ex)
            {
                DLogger.LogError(this, $"[CatalogService] Exception updating card instance: {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// Remove a card instance from both the file system and the deck envelope.
        /// </summary>
        /// <param name="catalogUid">Catalog UID</param>
        /// <param name="deckEnvelopePath">Path to deck envelope</param>
        /// <param name="cardInstancePath">Path to card instance file</param>
        /// <returns>True on success, false on failure</returns>
        public async Task<bool> DeleteCardInstanceAsync(
            string catalogUid,
            string deckEnvelopePath,
            string cardInstancePath)
        {
            if (string.IsNullOrEmpty(catalogUid) || string.IsNullOrEmpty(deckEnvelopePath) || string.IsNullOrEmpty(cardInstancePath))
            {
                DLogger.LogError(this, "[CatalogService] DeleteCardInstanceAsync: Invalid parameters");
                return false;
            }

            try
            {
                var libraryManager = GetLibraryDataManager();
                if (libraryManager == null)
                {
                    DLogger.LogError(this, "[CatalogService] DeleteCardInstanceAsync: LDM not available");
                    return false;
                }

                // First remove from envelope
                await RemoveAssetFromEnvelopeInternalAsync(catalogUid, deckEnvelopePath, cardInstancePath);

                // Then delete the file
                var deleted = await libraryManager.DeleteAssetAsync(catalogUid, "GameProject", cardInstancePath);
                if (!deleted)
                {
                    DLogger.LogError(this, $"[CatalogService] Failed to delete card instance file: {cardInstancePath}");
                    return false;
                }

                DLogger.Log(this, $"[CatalogService] Card instance deleted: {cardInstancePath}");
                return true;
            }
            catch (Exception ex)
            {
                DLogger.LogError(this, $"[CatalogService] Exception deleting card instance: {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// Batch delete multiple card instances using the single-envelope approach
        /// Removes all asset paths in one envelope save instead of N separate envelope operations
        /// </summary>
        /// <param name="catalogUid">Catalog UID</param>
        /// <param name="deckEnvelopePath">Path to deck envelope</param>
        /// <param name="cardInstancePaths">List of card instance paths to delete</param>
        /// <returns>Number of successfully deleted card instances</returns>
        public async Task<int> DeleteCardInstanceBatchAsync(
            string catalogUid,
            string deckEnvelopePath,
            List<string> cardInstancePaths)
        {
            // An empty list is rejected as invalid and returns 0 without loading the envelope.
            if (string.IsNullOrEmpty(catalogUid) || string.IsNullOrEmpty(deckEnvelopePath) || cardInstancePaths == null || cardInstancePaths.Count == 0)
            {
                DLogger.LogError(this, "[CatalogService] DeleteCardInstanceBatchAsync: Invalid parameters");
                return 0;
            }

            try
            {
                var libraryManager = GetLibraryDataManager();
                if (libraryManager == null)
                {
                    DLogger.LogError(this, "[CatalogService] DeleteCardInstanceBatchAsync: LDM not available");
                    return 0;
                }

                // Load envelope ONCE
                var envelopeReq = await RequestEnvelopeAsync(catalogUid, deckEnvelopePath);
                if (!envelopeReq.IsSuccess || envelopeReq.Value == null)
                {
                    DLogger.LogError(this, $"[CatalogService] Failed to load envelope: {deckEnvelopePath}");
                    return 0;
                }
                var envelope = envelopeReq.Value;

                // Remove ALL card instance asset paths from envelope in single operation
                int successCount = 0;
                if (envelope.assets != null)
                {
                    var assetsList = new List<EnvelopeUtility.EnvelopeAsset>(envelope.assets);
                    foreach (var ciPath in cardInstancePaths)
                    {
                        if (!string.IsNullOrEmpty(ciPath))
                        {
                            // Path matching here is exact and case-sensitive. A path that differs
                            // only in case stays in the envelope even though its file is deleted.
                            assetsList.RemoveAll(a => a != null && a.storagePath == ciPath);
                        }
                    }
                    envelope.assets = assetsList.ToArray();
                    EnvelopeUtility.UpdateModified(envelope);
                }

                // Delete all individual card instance files
                foreach (var ciPath in cardInstancePaths)
                {
                    if (!string.IsNullOrEmpty(ciPath))
                    {
                        try
                        {
                            var deleted = await libraryManager.DeleteAssetAsync(catalogUid, "GameProject", ciPath);
                            if (deleted) successCount++;
                        }
                        catch (Exception ex)
                        {
                            DLogger.LogError(this, $"[CatalogService] Exception deleting {ciPath}: {ex.Message}");
                        }
                    }
                }

                // Save envelope ONCE
                var envelopeSaveResult = await SaveEnvelopeAsync(catalogUid, "gameproject", deckEnvelopePath, envelope);
                // A failed envelope save is only logged. The count of deleted files is still
                // returned.
                if (!envelopeSaveResult.IsSuccess)
                {
                    DLogger.LogError(this, $"[CatalogService] Failed to save envelope after batch delete: {deckEnvelopePath}");
                }

                DLogger.Log(this, $"[CatalogService] Batch delete complete: {successCount}/{cardInstancePaths.Count}");
                return successCount;
            }
            catch (Exception ex)
            {
                DLogger.LogError(this, $"[CatalogService] Exception in batch delete: {ex.Message}");
                return 0;
            }
        }

        /// <summary>
        /// Load card image bytes from catalog asset storage.
        /// </summary>
        /// <param name="catalogUid">Catalog UID</param>
        /// <param name="cardImagePath">Path to card image file within the catalog</param>
        /// <returns>Raw image bytes, or null on failure</returns>
        public async Task<byte[]> LoadCardImageBytesAsync(
            string catalogUid,
            string cardImagePath)
        {
            if (string.IsNullOrEmpty(catalogUid) || string.IsNullOrEmpty(cardImagePath))
            {
                return null;
            }

            try
            {
                var libraryManager = GetLibraryDataManager();
                if (libraryManager == null) return null;

                return await libraryManager.RequestBytesAndWaitAsync(catalogUid, cardImagePath);
            }
            catch (Exception ex)
            {
                DLogger.LogError(this, $"[CatalogService] LoadCardImageBytesAsync exception: {ex.Message}");
                return null;
            }
        }

        #endregion
    }
}
