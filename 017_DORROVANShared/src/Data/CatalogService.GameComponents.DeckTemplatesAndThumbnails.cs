/*
 * Links card templates to deck definitions and writes deck thumbnails, board thumbnails and dice
 * face atlases, all through the library data manager. Each write path reads an envelope, adds or
 * refreshes an asset entry with EnvelopeUtility.EnsureAsset and saves it back as pretty-printed
 * UTF-8 JSON, handling the referenced data (definition or image) before the envelope that points
 * at it. Template linking takes one of two routes: through a supplied definition store held
 * between acquire and release, or by editing the definition JSON directly and saving it. Most
 * failures are logged and reported as false instead of thrown, but some envelope-update errors are
 * only logged. Dice atlas saves are serialized through a shared gate and coordinate with board
 * thumbnails through the "cap2" fingerprint value.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using DORROVAN.Shared.Logging;
using DORROVAN.Shared.Models;

namespace DORROVAN.Shared.Data
{
    public partial class CatalogService
    {
        /// <summary>
        /// Ensure a template is linked to a deck.
        /// Updates the deck's definition and envelope assets to reference the template.
        /// Creates a generation group and optionally updates the standard card size.
        /// </summary>
        /// <param name="catalogUid">Catalog UID</param>
        /// <param name="deckEnvelopePath">Deck envelope path</param>
        /// <param name="templateEnvelopePath">Template envelope path</param>
        /// <param name="cardSize">Optional card size to set on the deck</param>
        /// <returns>True if successful, false otherwise</returns>
        public async Task<bool> EnsureTemplateInDeckAsync(
            string catalogUid, 
            string deckEnvelopePath, 
            string templateEnvelopePath,
            CardSizeData? cardSize = null,
            DORROVAN.Shared.Data.Storage.DeckDefinitionStore? store = null)
        {
            // Everything runs inside this try, so an exception from loading, parsing, the store or
            // saving is logged by message only and turned into false.
            try
            {
                // GetLibraryDataManager can return null; every byte read and write below goes
                // through this instance, so nothing can proceed without it.
                var ldm = GetLibraryDataManager();
                if (ldm == null)
                {
                    DLogger.LogError(this, "[CatalogService] EnsureTemplateInDeckAsync: LibraryDataManager not available");
                    return false;
                }
                
                // 1. Extract template ID
                var templateId = EnvelopePaths.ExtractEnvelopeId(templateEnvelopePath);
                // The template id is the key for both the Templates list and the GenerationGroups
                // list, and all matches on it are case-insensitive, so "AbC" and "abc" count as
                // the same template.
                if (string.IsNullOrEmpty(templateId))
                {
                    DLogger.LogError(this, "[CatalogService] EnsureTemplateInDeckAsync: Failed to extract templateId");
                    return false;
                }
                
                // 2. Load deck envelope
                var deckBytes = await ldm.RequestBytesAndWaitAsync(catalogUid, deckEnvelopePath, RequestPriority.Medium);
                // An empty byte array is treated the same as a missing envelope.
                if (deckBytes == null || deckBytes.Length == 0)
                {
                    DLogger.LogError(this, "[CatalogService] EnsureTemplateInDeckAsync: Failed to load deck envelope");
                    return false;
                }
                
                var deckEnvelope = EnvelopeUtility.Deserialize(deckBytes);
                if (deckEnvelope == null)
                {
                    DLogger.LogError(this, "[CatalogService] EnsureTemplateInDeckAsync: Failed to parse deck envelope");
                    return false;
                }
                
                // 3. Find deck definition asset
                var defAsset = deckEnvelope.assets?.FirstOrDefault(a => 
                    a != null && string.Equals(a.role, "deckDefinition", StringComparison.OrdinalIgnoreCase));
                
                // The definition's storage path is needed only by the legacy branch, but it is
                // checked before either branch, so a deck without a definition asset fails early
                // on both routes.
                if (defAsset == null || string.IsNullOrEmpty(defAsset.storagePath))
                {
                    DLogger.LogError(this, "[CatalogService] EnsureTemplateInDeckAsync: Deck missing definition asset");
                    return false;
                }

                // Resolve the template's display name from its envelope (best-effort) so the
                // deck definition entry is useful in deck listings. Fall back to a neutral label.
                string resolvedTemplateName = "New Template";
                {
                    // A missing template envelope or one with no name keeps the "New Template"
                    // label. This name feeds only the store branch; the legacy branch below makes
                    // its own request for the template envelope.
                    var tplBytesForName = await ldm.RequestBytesAndWaitAsync(catalogUid, templateEnvelopePath, RequestPriority.Medium);
                    if (tplBytesForName != null)
                    {
                        var tplEnvelopeForName = EnvelopeUtility.Deserialize(tplBytesForName);
                        if (!string.IsNullOrEmpty(tplEnvelopeForName?.name))
                        {
                            resolvedTemplateName = tplEnvelopeForName.name;
                        }
                    }
                }

                // A supplied store selects the editor route. Without one, the definition file is
                // read, edited as JSON and written back directly.
                if (store != null)
                {
                    // Editor path: serialize DeckDefinition mutations through persistent store
                    try
                    {
                        // If acquiring fails, the method returns before any mutation. Release is
                        // not called, because the try/finally that releases starts only after a
                        // successful acquire.
                        await store.AcquireAsync(catalogUid, deckEnvelopePath);
                    }
                    catch (Exception acquireEx)
                    {
                        DLogger.LogError(this, $"[CatalogService] EnsureTemplateInDeckAsync: store Acquire failed: {acquireEx.Message}");
                        return false;
                    }

                    try
                    {
                        // The lambda edits the store's DeckDefinition in place. The reason string
                        // tags the change with the template id.
                        await store.MutateAsync(catalogUid, deckEnvelopePath, def =>
                        {
                            if (def.Templates == null)
                                def.Templates = new List<DeckTemplateEntry>();

                            // Null entries are skipped, so a list holding only nulls still gets
                            // the new entry.
                            bool alreadyLinked = false;
                            foreach (var t in def.Templates)
                            {
                                if (t != null && string.Equals(t.TemplateId, templateId, StringComparison.OrdinalIgnoreCase))
                                {
                                    alreadyLinked = true;
                                    break;
                                }
                            }

                            if (!alreadyLinked)
                            {
                                // A new link goes to the front, and the existing entries shift
                                // down. For example, [A, B] linking C becomes [C, A, B], while
                                // linking "a" again leaves the list unchanged.
                                def.Templates.Insert(0, new DeckTemplateEntry
                                {
                                    TemplateId = templateId,
                                    TemplateName = resolvedTemplateName
                                });
                            }

                            if (def.GenerationGroups == null)
                                def.GenerationGroups = new List<DeckGenerationGroup>();

                            bool groupExists = false;
                            foreach (var g in def.GenerationGroups)
                            {
                                // A group counts as existing when its TemplateId matches, whatever
                                // its own Id is, so a group with Id "g1" and TemplateId equal to
                                // the template id prevents a second group from being added.
                                if (g != null && string.Equals(g.TemplateId, templateId, StringComparison.OrdinalIgnoreCase))
                                {
                                    groupExists = true;
                                    break;
                                }
                            }

                            if (!groupExists)
                            {
                                // New groups are appended at the end. They reuse the template id
                                // as their Id, so a deck gets at most one group added per template
                                // by this method.
                                def.GenerationGroups.Add(new DeckGenerationGroup
                                {
                                    Id = templateId,
                                    Name = resolvedTemplateName,
                                    TemplateId = templateId
                                });
                            }

                            // A null card size leaves the deck's current StandardCardSize as it
                            // is.
                            if (cardSize != null)
                            {
                                def.StandardCardSize = cardSize;
                            }
                        }, reason: $"ensure-template:{templateId}");
                    }
                    finally
                    {
                        // Release runs in finally, so the store hold is dropped even if the
                        // mutation throws. That exception then reaches the outer catch and the
                        // method returns false.
                        store.Release(catalogUid, deckEnvelopePath);
                    }
                }
                else
                {
                    // 4. Load deck definition (no editor store — legacy LDM path)
                    var defBytes = await ldm.RequestBytesAndWaitAsync(catalogUid, defAsset.storagePath, RequestPriority.Medium);
                    // Unlike the template-name lookups, a missing or empty definition aborts the
                    // whole link.
                    if (defBytes == null || defBytes.Length == 0)
                    {
                        DLogger.LogError(this, "[CatalogService] EnsureTemplateInDeckAsync: Failed to load deck definition");
                        return false;
                    }
                    
                    // Parse as JObject to add fields directly
                    string defJson = Encoding.UTF8.GetString(defBytes);
                    // Editing a JObject instead of a typed model keeps any definition fields this
                    // code does not touch. Invalid JSON throws here and ends in the outer catch.
                    var defObj = JObject.Parse(defJson);
                    
                    // 5. Get or create Templates array
                    var templatesArray = defObj["Templates"] as JArray;
                    // "as JArray" yields null both when the key is absent and when it holds a
                    // non-array value, so in either case the property is replaced with a fresh
                    // empty array.
                    if (templatesArray == null)
                    {
                        templatesArray = new JArray();
                        defObj["Templates"] = templatesArray;
                    }
                    
                    // 6. Check if template already linked
                    bool alreadyLinkedLegacy = false;
                    foreach (var t in templatesArray)
                    {
                        var templateObj = t as JObject;
                        if (templateObj != null)
                        {
                            // An entry without a TemplateId gives null here, which never equals
                            // the non-empty template id.
                            var linkedTemplateId = templateObj["TemplateId"]?.ToString();
                            if (string.Equals(linkedTemplateId, templateId, StringComparison.OrdinalIgnoreCase))
                            {
                                alreadyLinkedLegacy = true;
                                break;
                            }
                        }
                    }

                    if (!alreadyLinkedLegacy)
                    {
                        // Load template name (best-effort); fall back to a neutral label if envelope unavailable
                        string templateName = "New Template";
                        // Same best-effort lookup as above. Only the envelope name is used, and
                        // any failure to get one keeps the fallback label.
                        byte[]? templateBytes = await ldm.RequestBytesAndWaitAsync(catalogUid, templateEnvelopePath, RequestPriority.Medium);
                        if (templateBytes != null)
                        {
                            var templateEnvelope = EnvelopeUtility.Deserialize(templateBytes);
                            if (!string.IsNullOrEmpty(templateEnvelope?.name))
                                templateName = templateEnvelope.name;
                        }

                        var templateEntry = new JObject
                        {
                            ["TemplateId"] = templateId,
                            ["TemplateName"] = templateName
                        };
                        // Inserted at the front, in the same order as the store branch.
                        templatesArray.Insert(0, templateEntry);
                    }
                    
                    // 7. Create generation group for this template
                    var groupsArray = defObj["GenerationGroups"] as JArray;
                    // Same replace-if-not-an-array handling as for Templates.
                    if (groupsArray == null)
                    {
                        groupsArray = new JArray();
                        defObj["GenerationGroups"] = groupsArray;
                    }
                    
                    bool groupExistsLegacy = false;
                    foreach (var g in groupsArray)
                    {
                        var groupObj = g as JObject;
                        if (groupObj != null)
                        {
                            var groupTemplateId = groupObj["TemplateId"]?.ToString();
                            if (string.Equals(groupTemplateId, templateId, StringComparison.OrdinalIgnoreCase))
                            {
                                groupExistsLegacy = true;
                                break;
                            }
                        }
                    }
                    
                    if (!groupExistsLegacy)
                    {
                        // Find the template name we just used (search templates array)
                        string groupTemplateName = "New Template";
                        // The group name is copied from the template entry, which may be an older
                        // entry. If the template was already linked as "Hero Card" but had no
                        // group, the new group is named "Hero Card" and no fresh name is resolved.
                        var matchingTemplate = templatesArray.FirstOrDefault(t =>
                        {
                            var to = t as JObject;
                            return to != null && string.Equals(to["TemplateId"]?.ToString(), templateId, StringComparison.OrdinalIgnoreCase);
                        }) as JObject;
                        if (matchingTemplate != null)
                        {
                            groupTemplateName = matchingTemplate["TemplateName"]?.ToString() ?? groupTemplateName;
                        }
                        
                        // The legacy entry writes empty arrays for the group's list fields
                        // explicitly. The store branch leaves those fields to the
                        // DeckGenerationGroup defaults.
                        var groupEntry = new JObject
                        {
                            ["Id"] = templateId,
                            ["Name"] = groupTemplateName,
                            ["TemplateId"] = templateId,
                            ["CardInstancePaths"] = new JArray(),
                            ["Attributes"] = new JArray(),
                            ["CardGenerationFormulas"] = new JArray(),
                            ["OutputBindingIds"] = new JArray()
                        };
                        
                        groupsArray.Add(groupEntry);
                    }
                    
                    // 8. Update StandardCardSize if provided
                    if (cardSize != null)
                    {
                        // FromObject serializes the card size with Json.NET's default settings and
                        // overwrites any existing value.
                        defObj["StandardCardSize"] = JObject.FromObject(cardSize);
                    }
                    
                    // 9. Save updated definition
                    var updatedDefJson = defObj.ToString(Newtonsoft.Json.Formatting.Indented);
                    var updatedDefBytes = Encoding.UTF8.GetBytes(updatedDefJson);
                    // A failed definition save returns false before the deck envelope is touched,
                    // so the envelope gains no template asset for a link that was not stored.
                    var saved = await ldm.SaveBytesAsync(catalogUid, "gameproject", defAsset.storagePath, updatedDefBytes);
                    if (!saved)
                    {
                        DLogger.LogError(this, "[CatalogService] EnsureTemplateInDeckAsync: Failed to save deck definition");
                        return false;
                    }
                }
                
                // 10. Update deck envelope with template asset
                EnvelopeUtility.EnsureAsset(
                    deckEnvelope,
                    EnvelopeRole.CardTemplate,
                    "application/json",
                    "json",
                    0,
                    templateEnvelopePath
                );
                
                // The EnsureAsset call above registers the template envelope path under the
                // CardTemplate role with a size of 0, and the serialized result is then written
                // over the deck envelope.
                var updatedEnvelopeJson = EnvelopeUtility.Serialize(deckEnvelope, pretty: true);
                var updatedEnvelopeBytes = Encoding.UTF8.GetBytes(updatedEnvelopeJson);
                var envelopeSaved = await ldm.SaveBytesAsync(catalogUid, "gameproject", deckEnvelopePath, updatedEnvelopeBytes);
                if (!envelopeSaved)
                {
                    DLogger.LogWarning(this, "[CatalogService] EnsureTemplateInDeckAsync: Failed to update deck envelope");
                    // Don't fail here - the definition was updated, which is the key change
                }
                
                // Reached on both branches. It is also reached when only the envelope save failed,
                // because that case is logged as a warning and still returns true.
                DLogger.Log(this, $"[CatalogService] Template '{templateId}' linked to deck '{deckEnvelopePath}'");
                return true;
            }
            catch (Exception ex)
            {
                DLogger.LogError(this, $"[CatalogService] EnsureTemplateInDeckAsync error: {ex.Message}");
                return false;
            }
        }
        
        /// <summary>
        /// Get the template names for a deck from its envelope assets.
        /// </summary>
        /// <param name="catalogUid">Catalog UID</param>
        /// <param name="deckPath">Deck envelope path</param>
        /// <returns>List of template names, empty if none found</returns>
        public async Task<List<string>> GetDeckTemplateNamesAsync(string catalogUid, string deckPath)
        {
            // Created before the try so that every exit, including the catch, returns a list. It
            // is empty or holds the names collected up to the failure.
            var templateNames = new List<string>();
            try
            {
                var ldm = GetLibraryDataManager();
                if (ldm == null) return templateNames;

                var deckBytes = await ldm.RequestBytesAndWaitAsync(catalogUid, deckPath, RequestPriority.Medium);
                // Only null is rejected here; an empty array goes on to Deserialize.
                if (deckBytes == null) return templateNames;

                var deckEnvelope = EnvelopeUtility.Deserialize(deckBytes);
                if (deckEnvelope?.assets == null) return templateNames;

                // Find cardTemplate assets
                var templateAssets = deckEnvelope.assets.Where(a => 
                    a != null && string.Equals(a.role, "cardTemplate", StringComparison.OrdinalIgnoreCase)).ToList();

                // Template envelopes are loaded one at a time in asset order. Assets without a
                // path, templates whose envelope fails to load and templates with no name are
                // skipped, so the result can be shorter than the asset list.
                foreach (var asset in templateAssets)
                {
                    if (string.IsNullOrEmpty(asset.storagePath)) continue;

                    // Try to load template envelope to get name
                    var templateBytes = await ldm.RequestBytesAndWaitAsync(catalogUid, asset.storagePath, RequestPriority.Medium);
                    if (templateBytes != null)
                    {
                        var templateEnvelope = EnvelopeUtility.Deserialize(templateBytes);
                        if (!string.IsNullOrEmpty(templateEnvelope?.name))
                        {
                            templateNames.Add(templateEnvelope.name);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Errors are a warning here rather than an error, and the partial list is still
                // returned.
                DLogger.LogWarning(this, $"[CatalogService] GetDeckTemplateNamesAsync error: {ex.Message}");
            }

            return templateNames;
        }

        /// <summary>
        /// Stores the given image bytes as the deck's thumbnail, then records it as the deck
        /// envelope's Thumbnail asset. The thumbnail path comes from the envelope id and the bytes,
        /// and its extension decides the content type written into the envelope.
        /// </summary>
        public async Task<bool> SaveDeckThumbnailAsync(
            string catalogUid,
            string deckEnvelopePath,
            byte[] thumbnailBytes)
        {
            // Invalid arguments return false without logging anything.
            if (string.IsNullOrEmpty(catalogUid) ||
                string.IsNullOrEmpty(deckEnvelopePath) ||
                thumbnailBytes == null || thumbnailBytes.Length == 0)
            {
                return false;
            }

            var ldm = GetLibraryDataManager();
            if (ldm == null)
            {
                DLogger.LogWarning(this, "[CatalogService] SaveDeckThumbnailAsync: LDM not available");
                return false;
            }

            var envelopeId = EnvelopePaths.ExtractEnvelopeId(deckEnvelopePath);
            if (string.IsNullOrEmpty(envelopeId))
            {
                DLogger.LogWarning(this, $"[CatalogService] SaveDeckThumbnailAsync: could not extract envelopeId from {deckEnvelopePath}");
                return false;
            }
            var thumbnailPath = EnvelopePaths.ComposeThumbnailPath(envelopeId, thumbnailBytes);
            // Path.GetExtension includes the leading dot, and that value is passed on both to the
            // content-type lookup and to EnsureAsset.
            var ext = Path.GetExtension(thumbnailPath);
            var contentType = EnvelopeUtility.ComputeContentTypeFromExt(ext);

            // The image is written before the envelope is changed, so a later envelope failure
            // leaves the saved file in storage without an envelope entry pointing at it.
            if (!await ldm.AutoSaveBytesAsync(catalogUid, "gameproject", thumbnailPath, thumbnailBytes))
            {
                DLogger.LogError(this, $"[CatalogService] SaveDeckThumbnailAsync: failed to save thumbnail to {thumbnailPath}");
                return false;
            }

            try
            {
                // The envelope is reloaded through RequestEnvelopeAsync after the image write,
                // instead of reading raw bytes as the template methods do.
                var envResult = await RequestEnvelopeAsync(catalogUid, deckEnvelopePath, RequestPriority.Medium);
                if (!envResult.IsSuccess || envResult.Value == null)
                {
                    DLogger.LogWarning(this,
                        $"[CatalogService] SaveDeckThumbnailAsync: could not load envelope {deckEnvelopePath}");
                    return false;
                }

                var envelope = envResult.Value;
                // Unlike the template link, this asset records the real byte length of the image.
                EnvelopeUtility.EnsureAsset(envelope, EnvelopeRole.Thumbnail, contentType, ext, thumbnailBytes.Length, thumbnailPath);
                var updatedJson = EnvelopeUtility.Serialize(envelope, pretty: true);
                var updatedBytes = Encoding.UTF8.GetBytes(updatedJson);
                // An exception in this block is only logged, so the method can still return true
                // without the envelope recording the thumbnail; a failed save returns false.
                if (!await ldm.AutoSaveBytesAsync(catalogUid, "gameproject", deckEnvelopePath, updatedBytes))
                {
                    DLogger.LogError(this, $"[CatalogService] SaveDeckThumbnailAsync: envelope save failed for {deckEnvelopePath}");
                    return false;
                }
            }
            catch (Exception ex)
            {
                DLogger.LogWarning(this, $"[CatalogService] SaveDeckThumbnailAsync: failed to update envelope: {ex.Message}");
            }

            DLogger.Log(this, $"[CatalogService] Saved deck thumbnail for {deckEnvelopePath} ({thumbnailBytes.Length} bytes, {thumbnailPath})");
            return true;
        }

        /// <summary>
        /// Write a board thumbnail PNG into LDM storage, register it as the envelope's thumbnail asset
        /// and stamp the envelope's thumbnail fingerprint.
        /// </summary>
        public async Task<bool> SaveBoardThumbnailAsync(
            string catalogUid,
            string boardEnvelopePath,
            byte[] pngBytes)
        {
            // Invalid arguments return false without logging, as in the deck thumbnail method.
            if (string.IsNullOrEmpty(catalogUid) ||
                string.IsNullOrEmpty(boardEnvelopePath) ||
                pngBytes == null || pngBytes.Length == 0)
            {
                return false;
            }

            var ldm = GetLibraryDataManager();
            if (ldm == null)
            {
                DLogger.LogWarning(this, "[CatalogService] SaveBoardThumbnailAsync: LDM not available");
                return false;
            }

            var envelopeId = EnvelopePaths.ExtractEnvelopeId(boardEnvelopePath);
            if (string.IsNullOrEmpty(envelopeId))
            {
                DLogger.LogWarning(this, $"[CatalogService] SaveBoardThumbnailAsync: could not extract envelopeId from {boardEnvelopePath}");
                return false;
            }
            // The single-argument path overload is used here, and the content type is fixed to
            // image/png whatever bytes are passed.
            var thumbnailPath = EnvelopePaths.ComposeThumbnailPath(envelopeId);

            // As with decks, the PNG is stored before the envelope is touched.
            if (!await ldm.AutoSaveBytesAsync(catalogUid, "gameproject", thumbnailPath, pngBytes))
            {
                DLogger.LogError(this, $"[CatalogService] SaveBoardThumbnailAsync: failed to save PNG to {thumbnailPath}");
                return false;
            }

            try
            {
                var envResult = await RequestEnvelopeAsync(catalogUid, boardEnvelopePath, RequestPriority.Medium);
                if (!envResult.IsSuccess || envResult.Value == null)
                {
                    DLogger.LogWarning(this,
                        $"[CatalogService] SaveBoardThumbnailAsync: could not load envelope {boardEnvelopePath}");
                    return false;
                }

                var envelope = envResult.Value;
                EnvelopeUtility.EnsureAsset(envelope, EnvelopeRole.Thumbnail, "image/png", "png", pngBytes.Length, thumbnailPath);
                // The board envelope is marked with "cap2". SaveDiceFaceAtlasAsync compares the
                // same value exactly (ordinal) on dice envelopes.
                envelope.thumbnailFingerprint = "cap2";
                var updatedJson = EnvelopeUtility.Serialize(envelope, pretty: true);
                var updatedBytes = Encoding.UTF8.GetBytes(updatedJson);
                if (!await ldm.AutoSaveBytesAsync(catalogUid, "gameproject", boardEnvelopePath, updatedBytes))
                {
                    DLogger.LogError(this, $"[CatalogService] SaveBoardThumbnailAsync: envelope save failed for {boardEnvelopePath}");
                    return false;
                }
            }
            catch (Exception ex)
            {
                // An exception while updating the envelope is only logged, so the method still
                // returns true after the PNG was stored.
                DLogger.LogWarning(this, $"[CatalogService] SaveBoardThumbnailAsync: failed to update envelope: {ex.Message}");
            }

            DLogger.Log(this, $"[CatalogService] Saved board thumbnail for {boardEnvelopePath} ({pngBytes.Length} bytes)");
            return true;
        }

        /// <summary>
        /// Static, so a single value is shared by every CatalogService instance. It starts as
        /// false.
        /// </summary>
        public static bool StrictRuleBookKeywordCheck { get; set; } = false;

        /// <summary>Dice atlas: <paramref name="stampFingerprint"/> false writes PNG without bumping <c>cap2</c> (empty atlas shell until tray load finishes).</summary>
        public async Task<bool> SaveDiceFaceAtlasAsync(
            string catalogUid,
            string diceEnvelopePath,
            byte[] pngBytes,
            bool stampFingerprint = true)
        {
            if (string.IsNullOrEmpty(catalogUid) ||
                string.IsNullOrEmpty(diceEnvelopePath) ||
                pngBytes == null || pngBytes.Length == 0)
            {
                return false;
            }

            var ldm = GetLibraryDataManager();
            if (ldm == null)
            {
                DLogger.LogWarning(this, "[CatalogService] SaveDiceFaceAtlasAsync: LDM not available");
                return false;
            }

            var envelopeId = EnvelopePaths.ExtractEnvelopeId(diceEnvelopePath);
            if (string.IsNullOrEmpty(envelopeId))
            {
                DLogger.LogWarning(this, $"[CatalogService] SaveDiceFaceAtlasAsync: could not extract envelopeId from {diceEnvelopePath}");
                return false;
            }

            // The gate is held across the fingerprint check, the PNG write and the envelope write,
            // so another atlas save through the same gate cannot slip in between reading the
            // marker and writing. The finally block releases it on every early return too.
            await _diceAtlasSaveGate.WaitAsync();
            try
            {
                // An unstamped save is skipped when the envelope already carries "cap2" and
                // returns true with nothing written. For example, after a stamped save, a later
                // unstamped call does not overwrite that atlas. If the envelope fails to load or
                // the marker differs, the write goes ahead.
                if (!stampFingerprint)
                {
                    var envResult = await RequestEnvelopeAsync(catalogUid, diceEnvelopePath, RequestPriority.Medium);
                    if (envResult.IsSuccess &&
                        string.Equals(
                            envResult.Value?.thumbnailFingerprint,
                            "cap2",
                            StringComparison.Ordinal))
                    {
                        return true;
                    }
                }

                // The atlas path depends only on the envelope id, so each save for the same dice
                // overwrites the previous atlas.
                var atlasPath = $"dice-face-atlas/{envelopeId}.png";

                if (!await ldm.AutoSaveBytesAsync(catalogUid, "gameproject", atlasPath, pngBytes))
                {
                    DLogger.LogError(this, $"[CatalogService] SaveDiceFaceAtlasAsync: failed to save PNG to {atlasPath}");
                    return false;
                }

                try
                {
                    var envResult = await RequestEnvelopeAsync(catalogUid, diceEnvelopePath, RequestPriority.Medium);
                    if (!envResult.IsSuccess || envResult.Value == null)
                    {
                        DLogger.LogWarning(this,
                            $"[CatalogService] SaveDiceFaceAtlasAsync: could not load envelope {diceEnvelopePath}");
                        return false;
                    }

                    var envelope = envResult.Value;
                    // The atlas is registered under the DiceFaceAtlas role with its real byte
                    // length and a fixed PNG content type.
                    EnvelopeUtility.EnsureAsset(
                        envelope,
                        EnvelopeRole.DiceFaceAtlas,
                        "image/png",
                        "png",
                        pngBytes.Length,
                        atlasPath);
                    // When stampFingerprint is false, the existing fingerprint is left unchanged
                    // rather than cleared.
                    if (stampFingerprint)
                        envelope.thumbnailFingerprint = "cap2";

                    var updatedJson = EnvelopeUtility.Serialize(envelope, pretty: true);
                    var updatedBytes = Encoding.UTF8.GetBytes(updatedJson);
                    if (!await ldm.AutoSaveBytesAsync(catalogUid, "gameproject", diceEnvelopePath, updatedBytes))
                    {
                        DLogger.LogError(this, $"[CatalogService] SaveDiceFaceAtlasAsync: envelope save failed for {diceEnvelopePath}");
                        return false;
                    }
                }
                catch (Exception ex)
                {
                    // As in the thumbnail methods, this exception is only logged. Execution
                    // continues past the gate release and returns true.
                    DLogger.LogWarning(this, $"[CatalogService] SaveDiceFaceAtlasAsync: failed to update envelope: {ex.Message}");
                }
            }
            finally
            {
                _diceAtlasSaveGate.Release();
            }

            // Reached after a full save, or after an envelope exception was logged. The
            // early-return skip above exits before this log line.
            DLogger.Log(this, $"[CatalogService] Saved dice face atlas for {diceEnvelopePath} ({pngBytes.Length} bytes)");
            return true;
        }
    }
}
