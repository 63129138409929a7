/*
 * Creates new catalog entries, either by copying an existing dice, token, playmat or board
 * envelope or by building an empty card template. Every path gets the library data manager and
 * reads the catalog manifest so it can pick a name not already taken. It then creates a fresh id
 * from which both the envelope path and the definition path are built. Files are written in a
 * fixed order: definition, then any optional assets, then the envelope, then the manifest entry.
 * Any failed step logs an error and returns null, and a thrown exception is caught and also
 * returned as null; success returns the new envelope's path.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using DORROVAN.Shared.Data.Cache;
using DORROVAN.Shared.Logging;
using DORROVAN.Shared.Services;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace DORROVAN.Shared.Data
{
    public partial class CatalogService
    {
        /// <summary>
        /// Duplicates an existing standalone dice envelope (envelope + linked definition) with a unique
        /// name, writing new files to the specified catalog.
        /// </summary>
        public async Task<string> DuplicateDiceAsync(string catalogUid, string sourceDicePath, string newName)
        {
            // The outer try turns any exception into a null result, including a parse error from
            // malformed definition JSON further down.
            try
            {
                var ldm = GetLibraryDataManager();
                // Without the data manager nothing can be read or written, so the method stops
                // here before doing any I/O.
                if (ldm == null) { DLogger.LogError(this, "[CatalogService] DuplicateDiceAsync: LibraryDataManager not available"); return null; }

                // 1. Load the source envelope to get linked assets
                var sourceBytes = await ldm.RequestBytesAndWaitAsync(catalogUid, sourceDicePath);
                // Only a null result is rejected here; the parse on the next lines decides whether
                // the bytes are a usable envelope.
                if (sourceBytes == null) { DLogger.LogError(this, $"[CatalogService] DuplicateDiceAsync: Failed to load source envelope: {sourceDicePath}"); return null; }

                var sourceEnvelope = EnvelopeUtility.Deserialize(sourceBytes);
                // The asset list is required because the definition, thumbnail and atlas are all
                // found through it.
                if (sourceEnvelope?.assets == null) { DLogger.LogError(this, "[CatalogService] DuplicateDiceAsync: Failed to parse source envelope"); return null; }

                // 2. Find the diceDefinition asset path
                var diceDefAsset = sourceEnvelope.assets.FirstOrDefault(a =>
                    a != null && string.Equals(a.role, "diceDefinition", StringComparison.OrdinalIgnoreCase));
                // The role is matched case-insensitively and only the first match is used, so an
                // envelope with two definition entries copies the earlier one.
                if (diceDefAsset == null || string.IsNullOrEmpty(diceDefAsset.storagePath))
                {
                    DLogger.LogError(this, "[CatalogService] DuplicateDiceAsync: Source missing dice definition");
                    return null;
                }

                // 3. Load the source definition bytes
                var sourceDefBytes = await ldm.RequestBytesAndWaitAsync(catalogUid, diceDefAsset.storagePath);
                // An empty definition is rejected as well as a missing one, because the JSON
                // rewrite below needs content to parse.
                if (sourceDefBytes == null || sourceDefBytes.Length == 0)
                {
                    DLogger.LogError(this, "[CatalogService] DuplicateDiceAsync: Failed to load source definition");
                    return null;
                }

                // 4. Load manifest for unique name validation
                var manifest = await ldm.RequestFolderManifestAndWaitAsync(catalogUid);
                // The manifest's asset list is what the unique-name step checks against, so the
                // duplicate cannot go ahead without it.
                if (manifest?.folderAssets == null)
                {
                    DLogger.LogError(this, $"[CatalogService] DuplicateDiceAsync: Failed to load manifest for {catalogUid}");
                    return null;
                }

                // 5. Generate unique name
                string uniqueName = ValidateAndGenerateUniqueName(manifest, newName,
                    EnvelopePaths.GetEnvelopeExtension(EnvelopeType.Dice));

                // 6. Generate new identifiers
                string newEnvelopeId = Guid.NewGuid().ToString("N");
                // Both paths come from the same 32-hex-digit id ("N" format has no hyphens), which
                // ties the new envelope to its own definition and keeps it apart from the source's
                // files.
                string newEnvelopePath = EnvelopePaths.ComposeDiceEnvelopePath(newEnvelopeId);
                string newDefinitionPath = EnvelopePaths.ComposeDiceDefinitionPath(newEnvelopeId);

                // 7. Build the new definition: parse the source definition as JObject, override CardName, save as new definition
                var defJson = Encoding.UTF8.GetString(sourceDefBytes);
                // The source definition is copied as a JSON tree rather than a typed object, so
                // fields this code does not know about are kept unchanged.
                var defObj = JObject.Parse(defJson);
                // Only CardName is replaced; if the source has no CardName property, this
                // assignment adds one.
                defObj["CardName"] = uniqueName;
                var newDefJson = defObj.ToString(Formatting.Indented);
                // These bytes are both written to storage and measured for the size stored in the
                // envelope, so the two always agree.
                var newDefBytes = Encoding.UTF8.GetBytes(newDefJson);

                // The definition is written before the envelope is built, so the envelope is never
                // saved pointing at a definition that failed to save.
                if (!await ldm.CreateBytes(catalogUid, newDefinitionPath, newDefBytes))
                {
                    DLogger.LogError(this, $"[CatalogService] DuplicateDiceAsync: Failed to save new definition: {newDefinitionPath}");
                    return null;
                }

                // 8. Build the new envelope
                string userId = GetCurrentUserId() ?? string.Empty;
                // The recorded size is the UTF-8 length of the rewritten, indented definition, not
                // of the source bytes.
                var newEnvelope = EnvelopeUtility.CreateDiceEnvelope(
                    newEnvelopeId,
                    uniqueName,
                    newDefinitionPath,
                    newDefBytes.Length,
                    userId,
                    catalogUid);

                // 9. Duplicate the thumbnail asset if one exists
                string sourceThumbnailPath = ResolveThumbnailSourcePath(sourceEnvelope);
                // The thumbnail is optional: a missing path, unreadable bytes or an empty file
                // skip this step without failing the duplicate.
                if (!string.IsNullOrEmpty(sourceThumbnailPath))
                {
                    var thumbBytes = await ldm.RequestBytesAndWaitAsync(catalogUid, sourceThumbnailPath);
                    if (thumbBytes != null && thumbBytes.Length > 0)
                    {
                        // The path is built from the new id and the image bytes, and the extension
                        // read back from that path then sets the content type, so path and content
                        // type match.
                        string newThumbnailPath = EnvelopePaths.ComposeThumbnailPath(newEnvelopeId, thumbBytes);
                        // A failed thumbnail write only logs a warning, and the duplicate is still
                        // created without a thumbnail.
                        if (await ldm.CreateBytes(catalogUid, newThumbnailPath, thumbBytes))
                        {
                            string thumbExt = Path.GetExtension(newThumbnailPath);
                            string thumbCt = EnvelopeUtility.ComputeContentTypeFromExt(thumbExt);
                            // The asset is linked only after its bytes are stored, so the envelope
                            // never lists a thumbnail that is not there.
                            EnvelopeUtility.EnsureAsset(newEnvelope, EnvelopeRole.Thumbnail, thumbCt, thumbExt, thumbBytes.Length, newThumbnailPath);
                        }
                        else
                        {
                            DLogger.LogWarning(this, $"[CatalogService] DuplicateDiceAsync: Failed to save duplicate thumbnail: {newThumbnailPath}");
                        }
                    }
                }

                // 9b. Duplicate the diceFaceAtlas asset if one is linked in the source envelope
                var sourceDiceFaceAtlas = sourceEnvelope.assets.FirstOrDefault(a =>
                    a != null && string.Equals(a.role, "diceFaceAtlas", StringComparison.OrdinalIgnoreCase));
                // Only dice carry a face atlas; the shared duplicator below has no step like this.
                if (sourceDiceFaceAtlas != null && !string.IsNullOrEmpty(sourceDiceFaceAtlas.storagePath))
                {
                    var atlasBytes = await ldm.RequestBytesAndWaitAsync(catalogUid, sourceDiceFaceAtlas.storagePath);
                    if (atlasBytes != null && atlasBytes.Length > 0)
                    {
                        // The atlas file name comes from the new envelope id, so the duplicate
                        // gets its own atlas instead of sharing the source's file.
                        string newAtlasPath = "dice-face-atlas/" + newEnvelopeId + ".png";
                        if (await ldm.CreateBytes(catalogUid, newAtlasPath, atlasBytes))
                        {
                            // As with the thumbnail, the atlas is linked only when its write
                            // succeeded; a failed write leaves the envelope without it.
                            EnvelopeUtility.EnsureAsset(newEnvelope, EnvelopeRole.DiceFaceAtlas, "image/png", "png", atlasBytes.Length, newAtlasPath);
                        }
                        else
                        {
                            DLogger.LogWarning(this, $"[CatalogService] DuplicateDiceAsync: Failed to save duplicate dice face atlas: {newAtlasPath}");
                        }
                    }
                }

                // Serialization happens after every optional asset has been linked, so the saved
                // envelope includes them.
                string envelopeJson = EnvelopeUtility.Serialize(newEnvelope, pretty: true);
                var envelopeBytesOut = Encoding.UTF8.GetBytes(envelopeJson);

                // The envelope is written last among the files, once everything it references has
                // been stored.
                if (!await ldm.CreateBytes(catalogUid, newEnvelopePath, envelopeBytesOut))
                {
                    DLogger.LogError(this, $"[CatalogService] DuplicateDiceAsync: Failed to save new envelope: {newEnvelopePath}");
                    return null;
                }

                // 10. Update manifest
                if (!await AddAssetToManifestAsync(ldm, catalogUid, newEnvelopePath, uniqueName, EnvelopeType.Dice))
                {
                    // The new files are already stored at this point; the method still reports
                    // failure, so callers get null even though files exist.
                    DLogger.LogError(this, "[CatalogService] DuplicateDiceAsync: Failed to save manifest");
                    return null;
                }

                // Refreshing subscriptions is best-effort: the files and manifest are already
                // saved, so an error here is only a warning and the new path is still returned.
                try { ldm.TriggerFreshRequestsForActiveSubscriptions(RequestType.FolderManifest, catalogUid); }
                catch (Exception ex) { DLogger.LogWarning(this, $"[CatalogService] DuplicateDiceAsync: Failed to refresh manifest caches for '{catalogUid}': {ex.Message}"); }

                DLogger.Log(this, $"[CatalogService] Duplicated dice: {sourceDicePath} → {newEnvelopePath} ('{uniqueName}')");
                // Callers get the envelope's relative path within the catalog, not the bare id.
                return newEnvelopePath;
            }
            catch (Exception ex)
            {
                DLogger.LogError(this, $"[CatalogService] DuplicateDiceAsync error: {ex.Message}");
                return null;
            }
        }

        /// <summary>
        /// Tokens use the shared duplicator with the "tokenDefinition" role and the token path and
        /// envelope factories.
        /// </summary>
        public async Task<string> DuplicateTokenAsync(string catalogUid, string sourceTokenPath, string newName)
        {
            return await DuplicateBlockEnvelopeAsync(
                catalogUid, sourceTokenPath, newName,
                EnvelopeType.Token, "tokenDefinition",
                EnvelopePaths.ComposeTokenEnvelopePath, EnvelopePaths.ComposeTokenDefinitionPath,
                EnvelopeUtility.CreateTokenEnvelope, "DuplicateTokenAsync");
        }

        /// <summary>
        /// Same shared flow as tokens, with the playmat role, path composers and envelope factory.
        /// </summary>
        public async Task<string> DuplicatePlaymatAsync(string catalogUid, string sourcePlaymatPath, string newName)
        {
            return await DuplicateBlockEnvelopeAsync(
                catalogUid, sourcePlaymatPath, newName,
                EnvelopeType.Playmat, "playmatDefinition",
                EnvelopePaths.ComposePlaymatEnvelopePath, EnvelopePaths.ComposePlaymatDefinitionPath,
                EnvelopeUtility.CreatePlaymatEnvelope, "DuplicatePlaymatAsync");
        }

        /// <summary>
        /// Same shared flow, with the board role, path composers and envelope factory.
        /// </summary>
        public async Task<string> DuplicateBoardAsync(string catalogUid, string sourceBoardPath, string newName)
        {
            return await DuplicateBlockEnvelopeAsync(
                catalogUid, sourceBoardPath, newName,
                EnvelopeType.Board, "boardDefinition",
                EnvelopePaths.ComposeBoardEnvelopePath, EnvelopePaths.ComposeBoardDefinitionPath,
                EnvelopeUtility.CreateBoardEnvelope, "DuplicateBoardAsync");
        }

        /// <summary>
        /// Shared generic duplicator for token / playmat / board envelopes. Mirrors DuplicateDiceAsync but
        /// parameterized on envelope type and definition role.
        /// </summary>
        private async Task<string> DuplicateBlockEnvelopeAsync(
            string catalogUid, string sourcePath, string newName,
            EnvelopeType envelopeType, string definitionRole,
            Func<string, string> composeEnvelopePath,
            Func<string, string> composeDefinitionPath,
            Func<string, string, string, long, string, string, EnvelopeUtility.GenericEnvelope> createEnvelope,
            string logTag)
        {
            // Each error message carries logTag, so failures are logged under the public method
            // that was called.
            try
            {
                var ldm = GetLibraryDataManager();
                if (ldm == null) { DLogger.LogError(this, $"[CatalogService] {logTag}: LibraryDataManager not available"); return null; }

                // As in the dice path, only a null read is rejected; parsing decides whether the
                // bytes are valid.
                var sourceBytes = await ldm.RequestBytesAndWaitAsync(catalogUid, sourcePath);
                if (sourceBytes == null) { DLogger.LogError(this, $"[CatalogService] {logTag}: Failed to load source envelope: {sourcePath}"); return null; }

                var sourceEnvelope = EnvelopeUtility.Deserialize(sourceBytes);
                if (sourceEnvelope?.assets == null) { DLogger.LogError(this, $"[CatalogService] {logTag}: Failed to parse source envelope"); return null; }

                // definitionRole chooses which asset is the definition, matched
                // case-insensitively; the first match wins.
                var defAsset = sourceEnvelope.assets.FirstOrDefault(a =>
                    a != null && string.Equals(a.role, definitionRole, StringComparison.OrdinalIgnoreCase));
                if (defAsset == null || string.IsNullOrEmpty(defAsset.storagePath))
                {
                    DLogger.LogError(this, $"[CatalogService] {logTag}: Source missing {definitionRole}");
                    return null;
                }

                var sourceDefBytes = await ldm.RequestBytesAndWaitAsync(catalogUid, defAsset.storagePath);
                // Empty definition bytes count as a failure, because the JSON rewrite below must
                // parse them.
                if (sourceDefBytes == null || sourceDefBytes.Length == 0)
                {
                    DLogger.LogError(this, $"[CatalogService] {logTag}: Failed to load source definition");
                    return null;
                }

                var manifest = await ldm.RequestFolderManifestAndWaitAsync(catalogUid);
                // The manifest is needed for the unique-name check, and the name's extension
                // depends on envelopeType.
                if (manifest?.folderAssets == null)
                {
                    DLogger.LogError(this, $"[CatalogService] {logTag}: Failed to load manifest for {catalogUid}");
                    return null;
                }

                string uniqueName = ValidateAndGenerateUniqueName(manifest, newName,
                    EnvelopePaths.GetEnvelopeExtension(envelopeType));

                string newEnvelopeId = Guid.NewGuid().ToString("N");
                // The caller's composers turn the shared id into type-specific envelope and
                // definition paths, keeping the two linked.
                string newEnvelopePath = composeEnvelopePath(newEnvelopeId);
                string newDefinitionPath = composeDefinitionPath(newEnvelopeId);

                var defJson = Encoding.UTF8.GetString(sourceDefBytes);
                var defObj = JObject.Parse(defJson);
                // Any definition type has its CardName overwritten with the unique name; all other
                // fields are copied unchanged.
                defObj["CardName"] = uniqueName;
                var newDefJson = defObj.ToString(Formatting.Indented);
                var newDefBytes = Encoding.UTF8.GetBytes(newDefJson);

                // Definition first, so the envelope created next never refers to a file that was
                // not written.
                if (!await ldm.CreateBytes(catalogUid, newDefinitionPath, newDefBytes))
                {
                    DLogger.LogError(this, $"[CatalogService] {logTag}: Failed to save new definition: {newDefinitionPath}");
                    return null;
                }

                string userId = GetCurrentUserId() ?? string.Empty;
                // The arguments are passed in the factory's order: id, name, definition path,
                // definition byte length, user id, catalog.
                var newEnvelope = createEnvelope(newEnvelopeId, uniqueName, newDefinitionPath,
                    newDefBytes.Length, userId, catalogUid);

                // Only the thumbnail is copied for these types; no other optional asset from the
                // source is carried over.
                string sourceThumbnailPath = ResolveThumbnailSourcePath(sourceEnvelope);
                if (!string.IsNullOrEmpty(sourceThumbnailPath))
                {
                    var thumbBytes = await ldm.RequestBytesAndWaitAsync(catalogUid, sourceThumbnailPath);
                    if (thumbBytes != null && thumbBytes.Length > 0)
                    {
                        string newThumbnailPath = EnvelopePaths.ComposeThumbnailPath(newEnvelopeId, thumbBytes);
                        // A failed thumbnail write is only a warning, and the envelope is saved
                        // without a thumbnail link.
                        if (await ldm.CreateBytes(catalogUid, newThumbnailPath, thumbBytes))
                        {
                            string thumbExt = Path.GetExtension(newThumbnailPath);
                            string thumbCt = EnvelopeUtility.ComputeContentTypeFromExt(thumbExt);
                            EnvelopeUtility.EnsureAsset(newEnvelope, EnvelopeRole.Thumbnail, thumbCt, thumbExt, thumbBytes.Length, newThumbnailPath);
                        }
                        else
                        {
                            DLogger.LogWarning(this, $"[CatalogService] {logTag}: Failed to save duplicate thumbnail: {newThumbnailPath}");
                        }
                    }
                }

                string envelopeJson = EnvelopeUtility.Serialize(newEnvelope, pretty: true);
                var envelopeBytesOut = Encoding.UTF8.GetBytes(envelopeJson);

                // The envelope is written after the definition and thumbnail, so anything it links
                // is already stored.
                if (!await ldm.CreateBytes(catalogUid, newEnvelopePath, envelopeBytesOut))
                {
                    DLogger.LogError(this, $"[CatalogService] {logTag}: Failed to save new envelope: {newEnvelopePath}");
                    return null;
                }

                // The manifest entry is added last, so the catalog lists the asset only once its
                // envelope file exists.
                if (!await AddAssetToManifestAsync(ldm, catalogUid, newEnvelopePath, uniqueName, envelopeType))
                {
                    DLogger.LogError(this, $"[CatalogService] {logTag}: Failed to save manifest");
                    return null;
                }

                // A cache refresh failure is logged as a warning and does not undo a duplicate
                // that has already been saved.
                try { ldm.TriggerFreshRequestsForActiveSubscriptions(RequestType.FolderManifest, catalogUid); }
                catch (Exception ex) { DLogger.LogWarning(this, $"[CatalogService] {logTag}: Failed to refresh manifest caches for '{catalogUid}': {ex.Message}"); }

                DLogger.Log(this, $"[CatalogService] {logTag}: {sourcePath} → {newEnvelopePath} ('{uniqueName}')");
                return newEnvelopePath;
            }
            catch (Exception ex)
            {
                DLogger.LogError(this, $"[CatalogService] {logTag} error: {ex.Message}");
                return null;
            }
        }

        /// <summary>
        /// Create a new empty card template within the specified catalog.
        /// </summary>
        /// <param name="catalogUid">Catalog UID (built-in or a user library UID).</param>
        /// <param name="templateName">Name of the template</param>
        /// <param name="cardSize">Card size data to clone into the template (defaults to poker size).</param>
        /// <param name="seed">Optional preset mutator applied to the new card definition.</param>
        /// <returns>Relative path of created template within the catalog, or null on failure</returns>
        public async Task<string> CreateCardTemplateAsync(string catalogUid, string templateName, CardSizeData cardSize = null, Action<CardDefinition> seed = null)
        {
            // Any exception in the steps below, including serialization, ends in a logged error
            // and a null result.
            try
            {
                var ldm = GetLibraryDataManager();
                if (ldm == null)
                {
                    DLogger.LogError(this, "[CatalogService] CreateCardTemplateAsync: LibraryDataManager not available");
                    return null;
                }

                // Load current manifest for the target catalog for uniqueness validation
                var manifest = await ldm.RequestFolderManifestAndWaitAsync(catalogUid);
                // The manifest supplies the existing names that the template name must not clash
                // with.
                if (manifest?.folderAssets == null)
                {
                    DLogger.LogError(this, $"[CatalogService] CreateCardTemplateAsync: Failed to load manifest for {catalogUid}");
                    return null;
                }

                // Generate unique template name
                string uniqueName = ValidateAndGenerateUniqueName(manifest, templateName, EnvelopePaths.GetEnvelopeExtension(EnvelopeType.CardTemplate));
                // The log shows both names because the unique name can differ from the one
                // requested when that name is already taken.
                DLogger.Log(this, $"[CatalogService] Creating card template with unique name: '{uniqueName}' (requested: '{templateName}')");

                // Generate new envelope and definition paths
                string envelopeId = Guid.NewGuid().ToString("N");
                string envelopePath = EnvelopePaths.ComposeCardTemplateEnvelopePath(envelopeId);
                // The same id is stored in the definition as TemplateEnvelopeId, so the template
                // refers to its own envelope. The size data is cloned when given, so later changes
                // to the caller's object do not affect the template.
                string definitionPath = EnvelopePaths.ComposeCardTemplateDefinitionPath(envelopeId);

                // Create default card definition
                var cardDef = new CardDefinition
                {
                    CardName = uniqueName,
                    TemplateEnvelopeId = envelopeId, // Set self-reference
                    SizeData = cardSize != null ? cardSize.Clone() : CardSizeData.CreatePokerSize(),
                    LayoutData = new CardLayoutData
                    {
                        LayoutName = "Empty Layout",
                        Description = "Empty layout for new card template",
                        Elements = new System.Collections.Generic.List<CardElementData>()
                    },
                    EditorData = new CardEditorData()
                };

                // Apply preset seed (if any) before serialization
                seed?.Invoke(cardDef);

                // Copy default back image from built-in catalog (if available)
                await TryAddDefaultBackImageAsync(ldm, catalogUid, cardDef);

                // Serialize card definition
                var definitionBytes = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(cardDef, Formatting.Indented));

                // Save definition to disk
                bool definitionSaved = await ldm.CreateBytes(catalogUid, definitionPath, definitionBytes);
                // The saved bytes include the seed's changes and any default back image, because
                // serialization happens after both have been applied.
                if (!definitionSaved)
                {
                    DLogger.LogError(this, $"[CatalogService] CreateCardTemplateAsync: Failed to save definition: {definitionPath}");
                    return null;
                }

                // Create envelope
                string userId = GetCurrentUserId() ?? string.Empty;
                // The stored size is the byte length of the serialized definition that was just
                // written.
                var env = EnvelopeUtility.CreateCardTemplateEnvelope(
                    envelopeId,
                    uniqueName,
                    definitionPath,
                    definitionBytes.Length,
                    userId,
                    catalogUid);

                // Create and link default thumbnail placeholder
                await TryAddDefaultThumbnailAsync(ldm, catalogUid, envelopeId, env, "cardtemplate");

                // Serialize envelope
                string envelopeJson = EnvelopeUtility.Serialize(env, pretty: true);
                // The envelope is serialized after the default thumbnail step, so a thumbnail
                // added there is part of the saved JSON.
                var envelopeBytes = Encoding.UTF8.GetBytes(envelopeJson);

                // Save envelope to disk
                bool envelopeSaved = await ldm.CreateBytes(catalogUid, envelopePath, envelopeBytes);
                // The definition is already stored when the envelope write fails, but the method
                // still returns null.
                if (!envelopeSaved)
                {
                    DLogger.LogError(this, $"[CatalogService] CreateCardTemplateAsync: Failed to save envelope: {envelopePath}");
                    return null;
                }

                // Update manifest with the new envelope
                bool manifestUpdated = await AddAssetToManifestAsync(ldm, catalogUid, envelopePath, uniqueName, EnvelopeType.CardTemplate);
                // The manifest is updated only after both files exist, so it never lists a
                // template whose envelope is missing.
                if (!manifestUpdated)
                {
                    DLogger.LogError(this, $"[CatalogService] CRITICAL: Failed to add template to manifest");
                    return null;
                }

                DLogger.Log(this, $"[CatalogService] Successfully created card template: {envelopePath} ('{uniqueName}')");
                // The returned value is the envelope's relative path, the same form the duplicate
                // methods return.
                return envelopePath;
            }
            catch (Exception ex)
            {
                // Only the exception message is logged, and the caller sees the same null as for
                // any other failure.
                DLogger.LogError(this, $"[CatalogService] CreateCardTemplateAsync error: {ex.Message}");
                return null;
            }
        }
    }
}
