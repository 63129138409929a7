/*
 * Creates dice, token, playmat and board assets in a catalog folder, and reads and writes the
 * definition data of existing dice and boards. Each create method follows the same path: fetch the
 * folder manifest, derive a unique name from it, make a new id, write the definition JSON, build
 * and write an envelope that points at that definition, add the envelope to the manifest, then ask
 * active manifest subscriptions to refetch. Each create method returns the new envelope path, or
 * null at the first failing step or on any exception. The save methods find the definition's
 * storage path through an existing envelope, raise its version and overwrite only that file. The
 * load method reads the same file back and repairs two fields.
 */
using System;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;
using DORROVAN.Shared.Data.Cache;
using DORROVAN.Shared.Serialization;
using static DORROVAN.Shared.Logging.DLogger;

namespace DORROVAN.Shared.Data
{
    public partial class CatalogService
    {
        // ========================================
        // Dice / Token / Playmat / Board Creation
        // ========================================

        /// <summary>
        /// Create a new dice envelope + definition pair and register it in the manifest.
        /// </summary>
        public async Task<string> CreateDiceAsync(string catalogUid, string diceName, int sides = 6, int coinAlignment = 0, float edgeRadius = 0f)
        {
            // Every failure below, whether a false result or a thrown exception, ends in a logged
            // error and a null return, so callers can tell success only by a non-null path.
            try
            {
                // Without the data manager nothing can be read or written, so the method stops
                // here before touching storage.
                var ldm = GetLibraryDataManager();
                if (ldm == null)
                {
                    LogError(this, "[CatalogService] CreateDiceAsync: LibraryDataManager not available");
                    return null;
                }

                // The current manifest is fetched before any write so that the requested name can
                // be checked against the assets already listed in this catalog folder.
                var assets = await ldm.RequestFolderManifestAndWaitAsync(catalogUid, Shared.Data.Subscription.RequestPriority.Medium);
                // A null result and a manifest with no asset list both count as a load failure.
                if (assets?.folderAssets == null)
                {
                    LogError(this, $"[CatalogService] CreateDiceAsync: Failed to load manifest for {catalogUid}");
                    return null;
                }

                var ext = EnvelopePaths.GetEnvelopeExtension(EnvelopeType.Dice);
                // The dice envelope extension is passed along with the requested name; the name
                // returned here, not diceName, is what the definition, the envelope and the
                // manifest entry all carry from this point on.
                var uniqueName = ValidateAndGenerateUniqueName(assets, diceName, ext);

                // Format "N" gives 32 hex digits with no hyphens; this one id builds both the
                // envelope path and the definition path, which ties the pair together.
                var envelopeId = Guid.NewGuid().ToString("N");
                var envelopePath = EnvelopePaths.ComposeDiceEnvelopePath(envelopeId);
                var definitionPath = EnvelopePaths.ComposeDiceDefinitionPath(envelopeId);

                // sides goes straight to CreateDefault; this method does no range check on it.
                var definition = DiceDefinition.CreateDefault(sides);
                definition.CardName = uniqueName;
                // Coin alignment applies only to two-sided dice. Only the value 1 selects
                // Coin; 0 and any other number give Medal. For every other side count the
                // argument is ignored and the default from CreateDefault is kept.
                if (sides == 2)
                {
                    definition.CoinAlignment = coinAlignment == 1 ? CoinAlignment.Coin : CoinAlignment.Medal;
                }
                // edgeRadius is copied for every side count, unlike the coin setting above, which
                // only applies to two sides.
                definition.EdgeRadius = edgeRadius;

                var definitionJson = JsonConvert.SerializeObject(definition, Formatting.Indented);
                var definitionBytes = Encoding.UTF8.GetBytes(definitionJson);

                // The definition is written before the envelope because the envelope records the
                // definition's path and its byte length.
                var saved = await ldm.CreateBytes(catalogUid, definitionPath, definitionBytes);
                if (!saved)
                {
                    LogError(this, $"[CatalogService] CreateDiceAsync: Failed to save definition: {definitionPath}");
                    return null;
                }

                // A missing user id is stored in the envelope as an empty string, not null.
                var userId = GetCurrentUserId() ?? string.Empty;
                // definitionBytes.Length is the UTF-8 byte count, which can exceed the JSON's
                // character count: a name holding "é" adds two bytes for one character.
                var env = EnvelopeUtility.CreateDiceEnvelope(envelopeId, uniqueName, definitionPath, definitionBytes.Length, userId, catalogUid);
                // Runs before the envelope is serialized so that any change it makes to env is
                // part of the saved envelope.
                await TryAddDefaultThumbnailAsync(ldm, catalogUid, envelopeId, env, "dice");
                var envelopeJson = EnvelopeUtility.Serialize(env, pretty: true);
                var envelopeBytes = Encoding.UTF8.GetBytes(envelopeJson);

                var envelopeSaved = await ldm.CreateBytes(catalogUid, envelopePath, envelopeBytes);
                if (!envelopeSaved)
                {
                    LogError(this, $"[CatalogService] CreateDiceAsync: Failed to save envelope: {envelopePath}");
                    return null;
                }

                // Adding the entry to the manifest is the last required step; if it fails the
                // method returns null even though both files have already been written by this
                // point.
                if (!await AddAssetToManifestAsync(ldm, catalogUid, envelopePath, uniqueName, EnvelopeType.Dice))
                {
                    LogError(this, $"[CatalogService] CRITICAL: Failed to add dice to manifest - dice will not appear in UI");
                    return null;
                }

                // The refresh is best effort: an exception here is only logged as a warning and
                // the new path is still returned.
                try
                {
                    // Asks active folder-manifest subscriptions for this catalog to refetch, so
                    // views already showing the folder can pick up the new entry.
                    ldm.TriggerFreshRequestsForActiveSubscriptions(Shared.Data.Cache.RequestType.FolderManifest, catalogUid, "");
                }
                catch (Exception ex)
                {
                    LogWarning(this, $"[CatalogService] Failed to refresh dice manifest caches for '{catalogUid}': {ex.Message}");
                }

                Log(this, $"[CatalogService] Successfully created dice: {envelopePath} ('{uniqueName}', sides={sides})");
                // The envelope path, not the definition path, names the new asset to callers, and
                // it is the path the load and save methods below expect.
                return envelopePath;
            }
            catch (Exception ex)
            {
                LogError(this, $"[CatalogService] CreateDiceAsync error: {ex.Message}");
                return null;
            }
        }

        /// <summary>
        /// Create a new token envelope + definition pair and register it in the manifest.
        /// </summary>
        public async Task<string> CreateTokenAsync(string catalogUid, string tokenName)
        {
            // Same sequence and failure handling as CreateDiceAsync; only the path helpers, the
            // definition type and the log text differ.
            try
            {
                var ldm = GetLibraryDataManager();
                if (ldm == null)
                {
                    LogError(this, "[CatalogService] CreateTokenAsync: LibraryDataManager not available");
                    return null;
                }

                var assets = await ldm.RequestFolderManifestAndWaitAsync(catalogUid, Shared.Data.Subscription.RequestPriority.Medium);
                if (assets?.folderAssets == null)
                {
                    LogError(this, $"[CatalogService] CreateTokenAsync: Failed to load manifest for {catalogUid}");
                    return null;
                }

                var ext = EnvelopePaths.GetEnvelopeExtension(EnvelopeType.Token);
                // The name returned here, not tokenName, is used for the definition, the envelope
                // and the manifest entry.
                var uniqueName = ValidateAndGenerateUniqueName(assets, tokenName, ext);

                var envelopeId = Guid.NewGuid().ToString("N");
                var envelopePath = EnvelopePaths.ComposeTokenEnvelopePath(envelopeId);
                var definitionPath = EnvelopePaths.ComposeTokenDefinitionPath(envelopeId);

                // Apart from CardName, the token definition keeps whatever CreateDefault sets;
                // this method takes no other settings.
                var definition = TokenDefinition.CreateDefault();
                definition.CardName = uniqueName;

                var definitionJson = JsonConvert.SerializeObject(definition, Formatting.Indented);
                var definitionBytes = Encoding.UTF8.GetBytes(definitionJson);

                var saved = await ldm.CreateBytes(catalogUid, definitionPath, definitionBytes);
                if (!saved)
                {
                    LogError(this, $"[CatalogService] CreateTokenAsync: Failed to save definition: {definitionPath}");
                    return null;
                }

                var userId = GetCurrentUserId() ?? string.Empty;
                var env = EnvelopeUtility.CreateTokenEnvelope(envelopeId, uniqueName, definitionPath, definitionBytes.Length, userId, catalogUid);
                // Runs before the envelope is serialized so that any change it makes to env is
                // saved with it.
                await TryAddDefaultThumbnailAsync(ldm, catalogUid, envelopeId, env, "token");
                var envelopeJson = EnvelopeUtility.Serialize(env, pretty: true);
                var envelopeBytes = Encoding.UTF8.GetBytes(envelopeJson);

                var envelopeSaved = await ldm.CreateBytes(catalogUid, envelopePath, envelopeBytes);
                if (!envelopeSaved)
                {
                    LogError(this, $"[CatalogService] CreateTokenAsync: Failed to save envelope: {envelopePath}");
                    return null;
                }

                // If this fails, the definition and envelope files already written are not removed
                // by this method.
                if (!await AddAssetToManifestAsync(ldm, catalogUid, envelopePath, uniqueName, EnvelopeType.Token))
                {
                    LogError(this, $"[CatalogService] CRITICAL: Failed to add token to manifest - token will not appear in UI");
                    return null;
                }

                try
                {
                    ldm.TriggerFreshRequestsForActiveSubscriptions(Shared.Data.Cache.RequestType.FolderManifest, catalogUid, "");
                }
                catch (Exception ex)
                {
                    LogWarning(this, $"[CatalogService] Failed to refresh token manifest caches for '{catalogUid}': {ex.Message}");
                }

                Log(this, $"[CatalogService] Successfully created token: {envelopePath} ('{uniqueName}')");
                return envelopePath;
            }
            catch (Exception ex)
            {
                LogError(this, $"[CatalogService] CreateTokenAsync error: {ex.Message}");
                return null;
            }
        }

        /// <summary>
        /// Create a new playmat envelope + definition pair and register it in the manifest.
        /// </summary>
        public async Task<string> CreatePlaymatAsync(string catalogUid, string playmatName, PlaymatDefinition definition = null)
        {
            // Same sequence and failure handling as CreateDiceAsync, with an optional caller-built
            // definition.
            try
            {
                var ldm = GetLibraryDataManager();
                if (ldm == null)
                {
                    LogError(this, "[CatalogService] CreatePlaymatAsync: LibraryDataManager not available");
                    return null;
                }

                var assets = await ldm.RequestFolderManifestAndWaitAsync(catalogUid, Shared.Data.Subscription.RequestPriority.Medium);
                if (assets?.folderAssets == null)
                {
                    LogError(this, $"[CatalogService] CreatePlaymatAsync: Failed to load manifest for {catalogUid}");
                    return null;
                }

                var ext = EnvelopePaths.GetEnvelopeExtension(EnvelopeType.Playmat);
                var uniqueName = ValidateAndGenerateUniqueName(assets, playmatName, ext);

                var envelopeId = Guid.NewGuid().ToString("N");
                var envelopePath = EnvelopePaths.ComposePlaymatEnvelopePath(envelopeId);
                var definitionPath = EnvelopePaths.ComposePlaymatDefinitionPath(envelopeId);

                // A caller-supplied definition is used as given and its CardName is overwritten on
                // that same object, so the caller sees the unique name afterwards; a default is
                // built only when definition is null.
                var playmat = definition ?? PlaymatDefinition.CreateDefault();
                playmat.CardName = uniqueName;

                // The playmat is serialized after CardName is set, so the stored JSON always
                // carries the unique name rather than any name the caller's object held.
                var definitionJson = JsonConvert.SerializeObject(playmat, Formatting.Indented);
                var definitionBytes = Encoding.UTF8.GetBytes(definitionJson);

                var saved = await ldm.CreateBytes(catalogUid, definitionPath, definitionBytes);
                if (!saved)
                {
                    LogError(this, $"[CatalogService] CreatePlaymatAsync: Failed to save definition: {definitionPath}");
                    return null;
                }

                var userId = GetCurrentUserId() ?? string.Empty;
                var env = EnvelopeUtility.CreatePlaymatEnvelope(envelopeId, uniqueName, definitionPath, definitionBytes.Length, userId, catalogUid);
                await TryAddDefaultThumbnailAsync(ldm, catalogUid, envelopeId, env, "playmat");
                var envelopeJson = EnvelopeUtility.Serialize(env, pretty: true);
                var envelopeBytes = Encoding.UTF8.GetBytes(envelopeJson);

                var envelopeSaved = await ldm.CreateBytes(catalogUid, envelopePath, envelopeBytes);
                if (!envelopeSaved)
                {
                    LogError(this, $"[CatalogService] CreatePlaymatAsync: Failed to save envelope: {envelopePath}");
                    return null;
                }

                if (!await AddAssetToManifestAsync(ldm, catalogUid, envelopePath, uniqueName, EnvelopeType.Playmat))
                {
                    LogError(this, $"[CatalogService] CRITICAL: Failed to add playmat to manifest - playmat will not appear in UI");
                    return null;
                }

                try
                {
                    ldm.TriggerFreshRequestsForActiveSubscriptions(Shared.Data.Cache.RequestType.FolderManifest, catalogUid, "");
                }
                catch (Exception ex)
                {
                    LogWarning(this, $"[CatalogService] Failed to refresh playmat manifest caches for '{catalogUid}': {ex.Message}");
                }

                Log(this, $"[CatalogService] Successfully created playmat: {envelopePath} ('{uniqueName}')");
                return envelopePath;
            }
            catch (Exception ex)
            {
                LogError(this, $"[CatalogService] CreatePlaymatAsync error: {ex.Message}");
                return null;
            }
        }

        /// <summary>
        /// Create a new board envelope + definition pair and register it in the manifest.
        /// </summary>
        public async Task<string> CreateBoardAsync(string catalogUid, string boardName)
        {
            // Same sequence and failure handling as CreateDiceAsync, with a default board
            // definition.
            try
            {
                var ldm = GetLibraryDataManager();
                if (ldm == null)
                {
                    LogError(this, "[CatalogService] CreateBoardAsync: LibraryDataManager not available");
                    return null;
                }

                var assets = await ldm.RequestFolderManifestAndWaitAsync(catalogUid, Shared.Data.Subscription.RequestPriority.Medium);
                if (assets?.folderAssets == null)
                {
                    LogError(this, $"[CatalogService] CreateBoardAsync: Failed to load manifest for {catalogUid}");
                    return null;
                }

                var ext = EnvelopePaths.GetEnvelopeExtension(EnvelopeType.Board);
                var uniqueName = ValidateAndGenerateUniqueName(assets, boardName, ext);

                var envelopeId = Guid.NewGuid().ToString("N");
                var envelopePath = EnvelopePaths.ComposeBoardEnvelopePath(envelopeId);
                var definitionPath = EnvelopePaths.ComposeBoardDefinitionPath(envelopeId);

                // Only CardName is set on the default board; further edits go through
                // SaveBoardDefinitionAsync using the returned envelope path.
                var definition = BoardDefinition.CreateDefault();
                definition.CardName = uniqueName;

                var definitionJson = JsonConvert.SerializeObject(definition, Formatting.Indented);
                var definitionBytes = Encoding.UTF8.GetBytes(definitionJson);

                var saved = await ldm.CreateBytes(catalogUid, definitionPath, definitionBytes);
                if (!saved)
                {
                    LogError(this, $"[CatalogService] CreateBoardAsync: Failed to save definition: {definitionPath}");
                    return null;
                }

                var userId = GetCurrentUserId() ?? string.Empty;
                var env = EnvelopeUtility.CreateBoardEnvelope(envelopeId, uniqueName, definitionPath, definitionBytes.Length, userId, catalogUid);
                await TryAddDefaultThumbnailAsync(ldm, catalogUid, envelopeId, env, "board");
                var envelopeJson = EnvelopeUtility.Serialize(env, pretty: true);
                var envelopeBytes = Encoding.UTF8.GetBytes(envelopeJson);

                var envelopeSaved = await ldm.CreateBytes(catalogUid, envelopePath, envelopeBytes);
                if (!envelopeSaved)
                {
                    LogError(this, $"[CatalogService] CreateBoardAsync: Failed to save envelope: {envelopePath}");
                    return null;
                }

                if (!await AddAssetToManifestAsync(ldm, catalogUid, envelopePath, uniqueName, EnvelopeType.Board))
                {
                    LogError(this, $"[CatalogService] CRITICAL: Failed to add board to manifest - board will not appear in UI");
                    return null;
                }

                try
                {
                    ldm.TriggerFreshRequestsForActiveSubscriptions(Shared.Data.Cache.RequestType.FolderManifest, catalogUid, "");
                }
                catch (Exception ex)
                {
                    LogWarning(this, $"[CatalogService] Failed to refresh board manifest caches for '{catalogUid}': {ex.Message}");
                }

                Log(this, $"[CatalogService] Successfully created board: {envelopePath} ('{uniqueName}')");
                return envelopePath;
            }
            catch (Exception ex)
            {
                LogError(this, $"[CatalogService] CreateBoardAsync error: {ex.Message}");
                return null;
            }
        }

        /// <summary>
        /// Save a board definition to an already-existing envelope (update path).
        /// </summary>
        public async Task<bool> SaveBoardDefinitionAsync(string catalogUid, string envelopePath, BoardDefinition def)
        {
            // A null definition is rejected before any storage access and without a log entry.
            if (def == null) return false;

            try
            {
                var ldm = GetLibraryDataManager();
                if (ldm == null) return false;

                // The envelope must already exist; this method rewrites only the definition file
                // and changes neither the envelope nor the manifest.
                var envResult = await RequestEnvelopeAsync(catalogUid, envelopePath, DORROVAN.Shared.Data.Subscription.RequestPriority.Medium);
                if (!envResult.IsSuccess || envResult.Value == null) return false;

                // The envelope supplies the definition's storage path; an envelope with no
                // definition asset, or one whose path is null or empty, makes the save return
                // false.
                if (!EnvelopeUtility.TryGetDefinition(envResult.Value, out var defAsset) || string.IsNullOrEmpty(defAsset?.storagePath))
                    return false;

                // The version is raised on the caller's object before the write, so it stays
                // raised even when the save returns false; a definition at version 3 is written as
                // 4 and keeps 4 afterwards.
                def.DefinitionVersion++;
                var json = JsonConvert.SerializeObject(def, Formatting.Indented);
                var bytes = Encoding.UTF8.GetBytes(json);

                // Unlike the create methods, this writes through AutoSaveBytesAsync with the
                // literal "gameproject", and its boolean becomes this method's result.
                return await ldm.AutoSaveBytesAsync(catalogUid, "gameproject", defAsset.storagePath, bytes);
            }
            catch (Exception ex)
            {
                // Any exception, including one from serialization, is logged and turned into false
                // rather than passed to the caller.
                LogError(this, $"[CatalogService] SaveBoardDefinitionAsync error: {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// Load a DiceDefinition from an envelope path.
        /// Requests the envelope, resolves the definition asset, then loads the JSON.
        /// </summary>
        public async Task<DiceDefinition> LoadDiceDefinitionAsync(string catalogUid, string envelopePath)
        {
            // Failures before the read are logged as warnings; a missing or empty file returns
            // null with no log entry, and exceptions, including JSON parse errors, are logged as
            // errors.
            try
            {
                var envResult = await RequestEnvelopeAsync(catalogUid, envelopePath, Shared.Data.Subscription.RequestPriority.Medium);
                if (!envResult.IsSuccess || envResult.Value == null)
                {
                    LogWarning(this, $"[CatalogService] LoadDiceDefinitionAsync: envelope not loaded {envelopePath}");
                    return null;
                }

                if (!EnvelopeUtility.TryGetDefinition(envResult.Value, out var defAsset) || string.IsNullOrEmpty(defAsset?.storagePath))
                {
                    LogWarning(this, $"[CatalogService] LoadDiceDefinitionAsync: no definition asset on {envelopePath}");
                    return null;
                }

                // The data manager is looked up only after the envelope has resolved, and its
                // absence returns null without a log entry.
                var ldm = GetLibraryDataManager();
                if (ldm == null) return null;

                var bytes = await ldm.RequestBytesAndWaitAsync(catalogUid, defAsset.storagePath, Shared.Data.Subscription.RequestPriority.Medium);
                if (bytes == null || bytes.Length == 0) return null;

                var json = Encoding.UTF8.GetString(bytes);
                // Reading uses JsonNetSettings.Default, while the save methods serialize with
                // Json.NET's default settings plus indentation.
                var def = JsonConvert.DeserializeObject<DiceDefinition>(json, JsonNetSettings.Default);
                if (def != null)
                {
                    // TemplateEnvelopeId always comes from the envelope that was loaded, replacing
                    // any value stored in the JSON.
                    def.TemplateEnvelopeId = envResult.Value.id;
                    // A stored side count below 1 is replaced by 6: 0 or -2 becomes 6, while 1 and
                    // 20 are kept as they are.
                    if (def.Sides < 1) def.Sides = 6;
                }
                return def;
            }
            catch (Exception ex)
            {
                LogError(this, $"[CatalogService] LoadDiceDefinitionAsync error: {ex.Message}");
                return null;
            }
        }

        /// <summary>
        /// Save a DiceDefinition to an existing envelope (update path).
        /// </summary>
        public async Task<bool> SaveDiceDefinitionAsync(string catalogUid, string envelopePath, DiceDefinition def)
        {
            // Mirrors SaveBoardDefinitionAsync step for step for a dice definition, returning
            // false on a null definition, a missing envelope or a missing definition path.
            if (def == null) return false;

            try
            {
                var ldm = GetLibraryDataManager();
                if (ldm == null) return false;

                var envResult = await RequestEnvelopeAsync(catalogUid, envelopePath, DORROVAN.Shared.Data.Subscription.RequestPriority.Medium);
                if (!envResult.IsSuccess || envResult.Value == null) return false;

                if (!EnvelopeUtility.TryGetDefinition(envResult.Value, out var defAsset) || string.IsNullOrEmpty(defAsset?.storagePath))
                    return false;

                // As with boards, the version increment stays on the caller's object whether or
                // not the write below succeeds.
                def.DefinitionVersion++;
                var json = JsonConvert.SerializeObject(def, Formatting.Indented);
                var bytes = Encoding.UTF8.GetBytes(json);

                // Overwrites the file at the envelope's definition path; the envelope's recorded
                // byte length is not updated here.
                return await ldm.AutoSaveBytesAsync(catalogUid, "gameproject", defAsset.storagePath, bytes);
            }
            catch (Exception ex)
            {
                LogError(this, $"[CatalogService] SaveDiceDefinitionAsync error: {ex.Message}");
                return false;
            }
        }
    }
}
