using DORROVAN.Shared.Models;
using DORROVAN.Shared.Logging;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Linq;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using DORROVAN.Shared.Services;
namespace DORROVAN.Shared.Data;

public partial class CatalogService
{
    public async Task<string?> DuplicateDeckComposerCrossProjectAsync(
        string sourceCatalogUid,
        string sourceDeckPath,
        string targetCatalogUid,
        string newName,
        IProgress<DuplicationProgress>? progress = null)
    {
        try
        {
            // Source and target are compared case-insensitively, matching the owner check used for
            // asset ids below.
            if (string.Equals(sourceCatalogUid, targetCatalogUid, StringComparison.OrdinalIgnoreCase))
            {
                // Caller misuse — recommend they use the in-project API.
                DLogger.LogWarning(this,
                    "[CatalogService] DuplicateDeckComposerCrossProjectAsync called with " +
                    "source==target; delegating to in-project DuplicateDeckComposerAsync");
                // The final argument is passed as true to the in-project duplicate. No
                // cross-project copy or keyword merge happens on this path.
                return await DuplicateDeckComposerAsync(sourceCatalogUid, sourceDeckPath, newName, true);
            }

            var ldm = GetLibraryDataManager();
            if (ldm == null)
            {
                DLogger.LogError(this,
                    "[CatalogService] DuplicateDeckComposerCrossProjectAsync: LibraryDataManager not available");
                return null;
            }

            // ── Phase A: source-side seed list ───────────────────────────────────────
            // Seed = the deck composer itself plus every image / symbol asset
            // referenced by the source keyword manifest FROM THE SOURCE PROJECT.
            // CopyEnvelopesWithDependenciesAsync then copies those roots together
            // with their dependencies.
            var sourcePaths = new List<string> { sourceDeckPath };
            // Deduplicates asset paths so each root is seeded only once. The deck path is
            // pre-added so that a keyword value pointing back at the deck is not seeded twice.
            var seenAssetPaths = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
            {
                sourceDeckPath
            };

            var sourceManifestResult = await RequestKeywordManifestAsync(sourceCatalogUid, RequestPriority.Medium).ConfigureAwait(false);
            // A failed source manifest request does not abort the import. Only the deck and
            // whatever CopyEnvelopesWithDependenciesAsync finds on its own get copied.
            if (sourceManifestResult.IsSuccess)
            {
                var sourceManifest = sourceManifestResult.Value;
                if (sourceManifest?.Keywords != null)
                {
                    foreach (var keyword in sourceManifest.Keywords)
                    {
                        if (keyword?.Values == null) continue;
                        // Only symbol and image keyword values refer to asset envelopes. Other
                        // value kinds carry no path to copy.
                        if (keyword.Type != ValueKind.Symbol && keyword.Type != ValueKind.Image) continue;
                        foreach (var kv in keyword.Values)
                        {
                            if (kv == null || string.IsNullOrEmpty(kv.Raw)) continue;
                            if (!EnvelopePaths.ParseAssetId(kv.Raw, out var owner, out var path)) continue;
                            // Only seed assets that live in the SOURCE project; references
                            // into any other project are skipped silently.
                            if (!string.Equals(owner, sourceCatalogUid, StringComparison.OrdinalIgnoreCase)) continue;
                            if (string.IsNullOrEmpty(path)) continue;
                            if (!seenAssetPaths.Add(path)) continue;
                            sourcePaths.Add(path);
                        }
                    }
                }
            }

            // ── Phase B: target folder + copy ─────────────────────────────────────────
            // Create a folder named after the new deck in the target project, so the
            // imported bundle lives under a dedicated subtree.
            var targetRootFolderUid = GetRootFolderUid(targetCatalogUid);
            string? targetFolderUid = await CreateFolderAsync(targetCatalogUid, "gameproject", newName).ConfigureAwait(false);
            if (string.IsNullOrEmpty(targetFolderUid))
            {
                // Fall back to project root if folder creation failed — that
                // shouldn't block the import.
                DLogger.LogWarning(this,
                    $"[CatalogService] DuplicateDeckComposerCrossProjectAsync: could not " +
                    $"create import folder for '{newName}', falling back to project root");
                // If both folder creation and the root lookup fail, targetFolderUid may still be
                // null or empty when it is passed to the copy.
                targetFolderUid = targetRootFolderUid;
            }

            var diagnostics = new DuplicationDiagnostics();
            List<string> copiedPaths = await CopyEnvelopesWithDependenciesAsync(
                sourcePaths,
                sourceCatalogUid,
                targetCatalogUid,
                targetFolderUid,
                progress,
                diagnostics: diagnostics).ConfigureAwait(false);

            // An empty result means nothing landed in the target project, so there is no deck path
            // to return.
            if (copiedPaths == null || copiedPaths.Count == 0)
            {
                DLogger.LogError(this,
                    $"[CatalogService] DuplicateDeckComposerCrossProjectAsync: copy produced no " +
                    $"envelopes ({sourceDeckPath} → {targetCatalogUid})");
                return null;
            }

            // ── Phase C: locate the copied deck-composer and template paths ──────────
            // The copied CardTemplate envelopes carry keyword refs of their own; they
            // are merged into the target manifest in Phase D together with the deck.
            var copiedDeckPath = copiedPaths.FirstOrDefault(p =>
                EnvelopePaths.GetEnvelopeType(p) == EnvelopeType.DeckComposer);
            if (string.IsNullOrEmpty(copiedDeckPath))
            {
                DLogger.LogError(this,
                    "[CatalogService] DuplicateDeckComposerCrossProjectAsync: copied set " +
                    "has no deck-composer envelope");
                return null;
            }

            var copiedTemplatePaths = copiedPaths.Where(p =>
                EnvelopePaths.GetEnvelopeType(p) == EnvelopeType.CardTemplate).ToList();

            // ── Phase D: keyword manifest merge into target ───────────────────────────
            // Build the source-side keyword manifest from the source bytes with their
            // ids remapped via DuplicationDiagnostics.GuidTranslations, so the values
            // are seen from the TARGET perspective.
            KeywordManifest? srcManifest = null;
            {
                var srcManifestBytes = await ldm.RequestBytesAndWaitAsync(
                    sourceCatalogUid, KeywordManifestFileName, RequestPriority.Medium).ConfigureAwait(false);
                if (srcManifestBytes != null && srcManifestBytes.Length > 0)
                {
                    // Ids copied into the target are recorded in GuidTranslations during the copy.
                    // That is why this step must run after CopyEnvelopesWithDependenciesAsync.
                    var remapped = ReplaceGuidsInJson(
                        srcManifestBytes, diagnostics.GuidTranslations, sourceCatalogUid, targetCatalogUid);
                    try
                    {
                        // If parsing fails, srcManifest stays null and the whole merge phase is
                        // skipped. The import still returns the copied deck.
                        srcManifest = JsonConvert.DeserializeObject<KeywordManifest>(
                            Encoding.UTF8.GetString(remapped), KeywordManifestJson.DeserializeSettings);
                    }
                    catch (Exception mfEx)
                    {
                        DLogger.LogWarning(this,
                            $"[CatalogService] DuplicateDeckComposerCrossProjectAsync: failed to parse remapped " +
                            $"source keyword manifest: {mfEx.Message}");
                    }
                }
            }

            // The merge runs only when the source manifest has at least one keyword.
            if (srcManifest != null && (srcManifest.Keywords?.Count ?? 0) > 0)
            {
                // Load (or initialise) the target manifest.
                var tgtManifestResult = await RequestKeywordManifestAsync(targetCatalogUid, RequestPriority.Medium).ConfigureAwait(false);
                var tgtManifest = tgtManifestResult.IsSuccess && tgtManifestResult.Value != null
                    ? tgtManifestResult.Value
                    : new KeywordManifest { IsLoadFailurePlaceholder = true };
                bool manifestChanged = false;

                // Iterate over BOTH the deck-composer (which carries the deck-level keyword
                // refs) and the templates (which carry per-template keyword refs). Each
                // read goes against the COPIED bytes in `targetCatalogUid` — never the source.
                var mergeCandidates = new List<(string path, string role)> { (copiedDeckPath, "deckDefinition") };
                foreach (var tp in copiedTemplatePaths)
                    mergeCandidates.Add((tp, "templateDefinition"));

                foreach (var (mergePath, role) in mergeCandidates)
                {
                    // Reads the copied envelope from the target project. Its definition asset path
                    // is target-relative.
                    var targetEnvelopeResult = await RequestEnvelopeAsync(targetCatalogUid, mergePath, RequestPriority.Medium).ConfigureAwait(false);
                    if (!targetEnvelopeResult.IsSuccess) continue;
                    if (targetEnvelopeResult.Value?.assets == null) continue;
                    var defAsset = targetEnvelopeResult.Value.assets.FirstOrDefault(a =>
                        a != null && string.Equals(a.role, role, StringComparison.OrdinalIgnoreCase));
                    if (defAsset == null || string.IsNullOrEmpty(defAsset.storagePath)) continue;

                    var tgtDefBytes = await ldm.RequestBytesAndWaitAsync(
                        targetCatalogUid, defAsset.storagePath, RequestPriority.Medium).ConfigureAwait(false);
                    if (tgtDefBytes == null || tgtDefBytes.Length == 0) continue;

                    JObject defObj;
                    try { defObj = JObject.Parse(Encoding.UTF8.GetString(tgtDefBytes)); }
                    catch (Exception parseEx)
                    {
                        DLogger.LogWarning(this,
                            $"[CatalogService] DuplicateDeckComposerCrossProjectAsync: cannot parse {role} " +
                            $"at {defAsset.storagePath}: {parseEx.Message}");
                        continue;
                    }

                    var mergeResult = MergeKeywordRefsIntoTargetManifest(defObj, srcManifest!, tgtManifest);
                    // New keywords or values change the manifest. Id rewrites alone affect only
                    // the definition JSON, which is saved separately below.
                    if (mergeResult.NewKeywords > 0 || mergeResult.NewValues > 0)
                    {
                        manifestChanged = true;
                    }

                    // When the merge rewrote keyword / value ids inside the JSON, persist
                    // the rewritten definition back to the target project.
                    if (mergeResult.KeywordIdRewrites > 0 || mergeResult.KeywordValueIdRewrites > 0)
                    {
                        // The file is written back indented, while the deck store receives a
                        // compact form of the same object.
                        var reserialised = Encoding.UTF8.GetBytes(defObj.ToString(Formatting.Indented));
                        if (!await ldm.AutoSaveBytesAsync(targetCatalogUid, "gameproject", defAsset.storagePath, reserialised).ConfigureAwait(false))
                        {
                            DLogger.LogWarning(this,
                                $"[CatalogService] DuplicateDeckComposerCrossProjectAsync: failed to re-save " +
                                $"keyword-merged {role} at {defAsset.storagePath}");
                        }

                        // The deck's on-disk JSON now carries the rewritten keyword ids; when
                        // the caller hooked up a deck-store rewrite, hand the deck to it too.
                        if (role == "deckDefinition" && ApplyDeckDefinitionRewrite == null)
                        {
                            // No applier supplied — the deck definition is left on disk
                            // with the target-side ids.
                            DLogger.LogWarning(this,
                                "[CatalogService] DuplicateDeckComposerCrossProjectAsync: no deck store hooked " +
                                "up (ApplyDeckDefinitionRewrite is null) — fine in tools and tests; in " +
                                "DORROVAN-W a deck cached mid-import may be saved back over " + copiedDeckPath);
                        }
                        if (role == "deckDefinition" && ApplyDeckDefinitionRewrite != null)
                        {
                            // A failing deck-store hook is logged and does not fail the import,
                            // because the on-disk definition is already saved.
                            try
                            {
                                await ApplyDeckDefinitionRewrite.Invoke(
                                    targetCatalogUid, copiedDeckPath,
                                    defObj.ToString(Formatting.None)).ConfigureAwait(false);
                            }
                            catch (Exception rewriteEx)
                            {
                                DLogger.LogError(this,
                                    "[CatalogService] DuplicateDeckComposerCrossProjectAsync: applying the " +
                                    "keyword-merged deck to the deck store failed for " + copiedDeckPath +
                                    ": " + rewriteEx.Message);
                            }
                        }
                    }
                }

                // Single manifest save after all merges land; skipped when nothing changed.
                if (manifestChanged)
                {
                    var saveTgtManifestResult = await SaveKeywordManifestAsync(targetCatalogUid, tgtManifest).ConfigureAwait(false);
                    if (!saveTgtManifestResult.IsSuccess)
                    {
                        DLogger.LogError(this,
                            $"[CatalogService] DuplicateDeckComposerCrossProjectAsync: failed to save merged " +
                            $"keyword manifest for {targetCatalogUid}: {saveTgtManifestResult.Error}");
                    }
                }
            }

            DLogger.Log(this,
                $"[CatalogService] Cross-project deck import: {sourceCatalogUid}/{sourceDeckPath} → " +
                $"{targetCatalogUid}/{copiedDeckPath} " +
                $"({copiedTemplatePaths.Count} template(s), {copiedPaths.Count} envelope(s) copied)");

            // Returns the target-side path of the copied deck, not the source path.
            return copiedDeckPath;
        }
        catch (Exception ex)
        {
            // Any unexpected exception ends in null, and envelopes already copied stay in the
            // target.
            DLogger.LogError(this,
                $"[CatalogService] DuplicateDeckComposerCrossProjectAsync error: {ex.Message}\n{ex.StackTrace}");
            return null;
        }
    }
    /// <summary>
    /// Recursively collects all group IDs and card GUIDs from a DeckDefinition JSON object.
    /// Populates the provided dictionaries with old→new GUID mappings (fresh GUIDs generated on demand).
    /// </summary>
    private static void CollectGroupAndCardIds(
        JObject defObj,
        Dictionary<string, string> groupIdMap,
        Dictionary<string, string> cardGuidMap)
    {
        // A missing or non-array GenerationGroups is skipped. Top-level CardInstancePaths are
        // still collected below.
        var groups = defObj["GenerationGroups"] as JArray;

        if (groups != null)
        {
            foreach (var g in groups)
            {
                if (g is not JObject gObj) continue;
                var gId = gObj["Id"]?.ToString();

                // The first mapping wins. A group id that appears twice gets a single new id, so
                // every reference to it stays consistent.
                if (!string.IsNullOrEmpty(gId) && !groupIdMap.ContainsKey(gId))
                {
                    groupIdMap[gId] = Guid.NewGuid().ToString();
                }

                // CardInstances
                var cardInstances = gObj["CardInstances"] as JArray;

                if (cardInstances != null)
                {
                    foreach (var ci in cardInstances)
                    {
                        var cardGuid = (ci as JObject)?["CardGuid"]?.ToString();

                        if (!string.IsNullOrEmpty(cardGuid) && !cardGuidMap.ContainsKey(cardGuid))
                        {
                            // Card GUIDs are stored in "N" format (32 hex digits, no dashes),
                            // while group ids use the default dashed format. Card GUIDs found in
                            // paths get the same format, so both sources map to one consistent
                            // form.
                            cardGuidMap[cardGuid] = Guid.NewGuid().ToString("N");
                        }
                    }
                }

                // CardInstancePaths — extract GUID from the end of each path
                var cardPaths = gObj["CardInstancePaths"] as JArray;

                if (cardPaths != null)
                {
                    foreach (var cp in cardPaths)
                    {
                        var pathStr = cp?.ToString();
                        // The same card GUID can show up both here and in CardInstances. The
                        // ContainsKey check keeps the first fresh GUID for it.
                        var guid = ExtractCardGuidFromInstancePath(pathStr);

                        if (!string.IsNullOrEmpty(guid) && !cardGuidMap.ContainsKey(guid))
                        {
                            cardGuidMap[guid] = Guid.NewGuid().ToString("N");
                        }
                    }
                }
            }
        }

        // Top-level CardInstancePaths (used by some deck compositions)
        var topCardPaths = defObj["CardInstancePaths"] as JArray;

        if (topCardPaths != null)
        {
            foreach (var cp in topCardPaths)
            {
                var pathStr = cp?.ToString();
                var guid = ExtractCardGuidFromInstancePath(pathStr);

                if (!string.IsNullOrEmpty(guid) && !cardGuidMap.ContainsKey(guid))
                {
                    cardGuidMap[guid] = Guid.NewGuid().ToString("N");
                }
            }
        }
    }

    /// <summary>
    /// Mutates an in-memory DeckDefinition JObject to reflect a duplicate:
    /// new DeckName, new EnvelopeId, the AtlasRekeyPendingAfterDuplicate flag, and
    /// every group / card / template cross-reference remapped to its fresh equivalent.
    /// Atlas asset paths and content hashes as well as CardThumbnailVersions are
    /// re-keyed to the new ids. A FanThumbnailContentHash that was fresh before the
    /// mutation is re-stamped afterwards.
    /// </summary>
    private static void MutateDeckDefForDuplicate(
        JObject defObj,
        string newDeckName,
        string newEnvelopeId,
        Dictionary<string, string> groupIdMap,
        Dictionary<string, string> cardGuidMap,
        Dictionary<string, string> templateIdMap)
    {
        // Capture freshness BEFORE any re-keying.
        bool fanThumbnailsFresh = IsFanThumbnailFresh(defObj);
        defObj["DeckName"] = newDeckName;
        defObj["EnvelopeId"] = newEnvelopeId;
        defObj["AtlasRekeyPendingAfterDuplicate"] = true;
        // CardBackTemplateId is left alone when there is no mapping for it.
        if (templateIdMap.Count > 0)
        {
            var oldDeckTemplate = defObj["CardBackTemplateId"]?.ToString();

            if (!string.IsNullOrEmpty(oldDeckTemplate) && templateIdMap.TryGetValue(oldDeckTemplate, out var newTpl))
            {
                defObj["CardBackTemplateId"] = newTpl;
            }
        }

        // Top-level Templates list
        var topTemplatesArr = defObj["Templates"] as JArray;

        if (topTemplatesArr != null && templateIdMap.Count > 0)
        {
            foreach (var t in topTemplatesArr)
            {
                if (t is not JObject tObj) continue;
                var oldTplId = tObj["TemplateId"]?.ToString();

                if (!string.IsNullOrEmpty(oldTplId) && templateIdMap.TryGetValue(oldTplId, out var newTplId))
                {
                    tObj["TemplateId"] = newTplId;
                }
            }
        }
        var groups = defObj["GenerationGroups"] as JArray;

        if (groups != null)
        {
            foreach (var g in groups)
            {
                if (g is not JObject gObj) continue;

                // Group Id
                var gId = gObj["Id"]?.ToString();

                // Only ids collected beforehand are remapped. Unknown group ids stay as they are,
                // and gId keeps the old value for the hash check below.
                if (!string.IsNullOrEmpty(gId) && groupIdMap.TryGetValue(gId, out var newGroupId))
                {
                    gObj["Id"] = newGroupId;
                }

                // Group-level template ref
                if (templateIdMap.Count > 0)
                {
                    var oldGroupTplId = gObj["TemplateId"]?.ToString();

                    if (!string.IsNullOrEmpty(oldGroupTplId) && templateIdMap.TryGetValue(oldGroupTplId, out var newGroupTplId))
                    {
                        gObj["TemplateId"] = newGroupTplId;
                    }
                }

                // CardInstances
                var cardInstances = gObj["CardInstances"] as JArray;

                if (cardInstances != null)
                {
                    foreach (var ci in cardInstances)
                    {
                        if (ci is not JObject ciObj) continue;
                        var oldGuid = ciObj["CardGuid"]?.ToString();

                        if (!string.IsNullOrEmpty(oldGuid) && cardGuidMap.TryGetValue(oldGuid, out var newGuid))
                        {
                            ciObj["CardGuid"] = newGuid;
                        }

                        if (templateIdMap.Count > 0)
                        {
                            var oldCardTplId = ciObj["SourceTemplateEnvelopeId"]?.ToString();

                            if (!string.IsNullOrEmpty(oldCardTplId) && templateIdMap.TryGetValue(oldCardTplId, out var newCardTplId))
                            {
                                ciObj["SourceTemplateEnvelopeId"] = newCardTplId;
                            }
                        }

                        var oldFrontPath = ciObj["FrontImagePath"]?.ToString();

                        if (!string.IsNullOrEmpty(oldFrontPath))
                        {
                            var newFrontPath = RemapDeckAssetPath(oldFrontPath, groupIdMap, cardGuidMap);

                            // Fields are written only when the path actually changed, leaving
                            // untouched values as they are.
                            if (!string.Equals(newFrontPath, oldFrontPath, StringComparison.Ordinal))
                            {
                                ciObj["FrontImagePath"] = newFrontPath;
                            }
                        }

                        var oldBackPath = ciObj["BackImagePath"]?.ToString();

                        if (!string.IsNullOrEmpty(oldBackPath))
                        {
                            var newBackPath = RemapDeckAssetPath(oldBackPath, groupIdMap, cardGuidMap);

                            if (!string.Equals(newBackPath, oldBackPath, StringComparison.Ordinal))
                            {
                                ciObj["BackImagePath"] = newBackPath;
                            }
                        }
                    }
                }

                // CardInstancePaths array
                var cardInstancePaths = gObj["CardInstancePaths"] as JArray;

                if (cardInstancePaths != null)
                {
                    for (int i = 0; i < cardInstancePaths.Count; i++)
                    {
                        var oldPath = cardInstancePaths[i]?.ToString();

                        if (string.IsNullOrEmpty(oldPath)) continue;
                        var newPath = RemapDeckAssetPath(oldPath, groupIdMap, cardGuidMap);

                        if (!string.Equals(newPath, oldPath, StringComparison.Ordinal))
                        {
                            cardInstancePaths[i] = newPath;
                        }
                    }
                }

                // ThumbnailAtlas / BackAtlas asset paths
                foreach (var atlasKey in new[] { "ThumbnailAtlas", "BackAtlas" })
                {
                    if (gObj[atlasKey] is not JObject atlasObj) continue;
                    var assetPath = atlasObj["AssetPath"]?.ToString();

                    if (!string.IsNullOrEmpty(assetPath))
                    {
                        var newAssetPath = RemapDeckAssetPath(assetPath, groupIdMap, cardGuidMap);

                        if (!string.Equals(newAssetPath, assetPath, StringComparison.Ordinal))
                        {
                            atlasObj["AssetPath"] = newAssetPath;
                        }
                    }

                    var smallAssetPath = atlasObj["SmallAssetPath"]?.ToString();

                    if (!string.IsNullOrEmpty(smallAssetPath))
                    {
                        var newSmallPath = RemapDeckAssetPath(smallAssetPath, groupIdMap, cardGuidMap);

                        if (!string.Equals(newSmallPath, smallAssetPath, StringComparison.Ordinal))
                        {
                            atlasObj["SmallAssetPath"] = newSmallPath;
                        }
                    }

                    // ContentHash embeds the group id and template ids — re-key it to match the new ids.
                    var contentHash = atlasObj["ContentHash"]?.ToString();

                    if (!string.IsNullOrEmpty(contentHash))
                    {
                        // Format: "g:{groupId}|...". The embedded group id is re-based only
                        // when the hash really belongs to this group; template ids in the
                        // remainder are remapped, and the result is assigned once.
                        var rekeyedHash = string.Empty;
                        var restHash = contentHash;

                        if (!string.IsNullOrEmpty(gId)
                            && groupIdMap.TryGetValue(gId, out var hashNewGroupId)
                            && contentHash.StartsWith("g:" + gId + "|", StringComparison.Ordinal))
                        {
                            rekeyedHash = "g:" + hashNewGroupId + "|";
                            // Skips the "g:" prefix plus the old group id plus the "|" separator,
                            // which is why the offset is gId.Length + 3. For example, "g:abc|t1"
                            // with group id "abc" leaves "t1".
                            restHash = contentHash.Substring(gId.Length + 3);
                        }

                        foreach (var kvp in templateIdMap)
                        {
                            // Plain substring replacement, so every occurrence of an old template
                            // id anywhere in the rest of the hash is rewritten. This also applies
                            // when the group prefix did not match and restHash is the whole hash.
                            restHash = restHash.Replace(kvp.Key, kvp.Value);
                        }

                        var rekeyedContentHash = rekeyedHash + restHash;

                        if (!string.Equals(rekeyedContentHash, contentHash, StringComparison.Ordinal))
                        {
                            atlasObj["ContentHash"] = rekeyedContentHash;
                        }
                    }
                }
            }
        }

        // Top-level CardInstancePaths array (group-less decks)
        var topInstancePaths = defObj["CardInstancePaths"] as JArray;

        if (topInstancePaths != null)
        {
            for (int i = 0; i < topInstancePaths.Count; i++)
            {
                var oldPath = topInstancePaths[i]?.ToString();

                if (string.IsNullOrEmpty(oldPath)) continue;
                var newPath = RemapDeckAssetPath(oldPath, groupIdMap, cardGuidMap);

                if (!string.Equals(newPath, oldPath, StringComparison.Ordinal))
                {
                    topInstancePaths[i] = newPath;
                }
            }
        }

        // OrganizeData.Sets[*].Cards[*].CardInstancePath
        var organizeData = defObj["OrganizeData"] as JObject;
        var sets = organizeData?["Sets"] as JArray;

        if (sets != null)
        {
            foreach (var setEntry in sets)
            {
                if (setEntry is not JObject setObj) continue;
                var cards = setObj["Cards"] as JArray;

                if (cards == null) continue;
                foreach (var cardEntry in cards)
                {
                    if (cardEntry is not JObject cardObj) continue;
                    var oldPath = cardObj["CardInstancePath"]?.ToString();

                    if (string.IsNullOrEmpty(oldPath)) continue;
                    var newPath = RemapDeckAssetPath(oldPath, groupIdMap, cardGuidMap);

                    if (!string.Equals(newPath, oldPath, StringComparison.Ordinal))
                    {
                        cardObj["CardInstancePath"] = newPath;
                    }
                }
            }
        }

        // CardThumbnailVersions — re-key the card paths used as keys AND any
        // template ID appearing in the value strings.
        var thumbVersions = defObj["CardThumbnailVersions"] as JObject;

        if (thumbVersions != null)
        {
            // Rebuilt into a new object because JObject property names cannot be renamed in place.
            var rebuilt = new JObject();

            foreach (var kv in thumbVersions.Properties())
            {
                // Keys that match no pattern pass through unchanged. If two old keys remap to the
                // same new key, the later one overwrites the earlier.
                var newKey = RemapDeckAssetPath(kv.Name, groupIdMap, cardGuidMap);
                var oldValue = kv.Value?.ToString() ?? string.Empty;
                var newValue = oldValue;

                if (templateIdMap.Count > 0 && !string.IsNullOrEmpty(oldValue))
                {
                    foreach (var tplKv in templateIdMap)
                    {
                        newValue = newValue.Replace(tplKv.Key, tplKv.Value);
                    }
                }

                rebuilt[newKey] = newValue;
            }

            defObj["CardThumbnailVersions"] = rebuilt;
        }

        // Re-stamp the freshness hash for the mutated definition when the source's
        // stamp was fresh. An absent or stale stamp stays untouched.
        if (fanThumbnailsFresh)
        {
            var freshness = ComputeFanThumbnailFingerprint(defObj);

            if (!string.IsNullOrEmpty(freshness))
            {
                defObj["FanThumbnailContentHash"] = freshness;
            }
        }
    }

    /// <summary>
    /// Content fingerprint stamped on FanThumbnailContentHash, computed by
    /// DeckThumbnailFreshness.ComputeContentFingerprint over the deserialized deck.
    /// Returns null when the JSON cannot be turned into a DeckDefinition.
    /// </summary>
    internal static string? ComputeFanThumbnailFingerprint(JObject defObj)
    {
        try
        {
            // The deck's fingerprint is computed from the typed model, so fields that
            // DeckDefinition does not bind are ignored.
            var model = defObj.ToObject<DeckDefinition>();

            return model == null
                ? null
                : DORROVAN.Shared.Models.DeckThumbnailFreshness.ComputeContentFingerprint(
                    model, _ => -1);
        }
        catch (JsonException)
        {
            return null; // malformed → caller falls back to stale
        }
    }

    /// <summary>True when the def's recorded stamp still matches its current fingerprint.</summary>
    internal static bool IsFanThumbnailFresh(JObject defObj)
    {
        var stored = defObj["FanThumbnailContentHash"]?.ToString();
        var fingerprint = ComputeFanThumbnailFingerprint(defObj);

        // If the fingerprint is null (malformed JSON), the result depends on IsFresh's treatment
        // of null. The caller in this file treats non-fresh as "do not re-stamp".
        return DORROVAN.Shared.Models.DeckThumbnailFreshness.IsFresh(stored, fingerprint);
    }

    /// <summary>
    /// Remap a catalog-relative asset path to use the new group / card GUIDs.
    /// Recognised patterns:
    ///   cards/group_{groupGuid}.{ext}          (group GUID remapped)
    ///   cards/{prefix}_{cardGuid}.{ext}        (card GUID after the last '_' remapped)
    ///   cards/{cardGuid}.{ext}                 (card GUID remapped)
    /// Returns the original path argument unchanged when no recognised pattern matches.
    /// </summary>
    private static string RemapDeckAssetPath(string path, Dictionary<string, string> groupIdMap, Dictionary<string, string> cardGuidMap)
    {
        // Null or empty paths are returned as is.
        if (string.IsNullOrEmpty(path))
            return path;

        // Atlas image: cards/group_{groupGuid}.{ext}
        const string GroupPrefix = "cards/group_";

        // This prefix is checked before the generic "cards/" rule. Otherwise "group" would be
        // split at its '_' and looked up as a card GUID.
        if (path.StartsWith(GroupPrefix, StringComparison.Ordinal))
        {
            var rest = path.Substring(GroupPrefix.Length);
            var dotIdx = rest.IndexOf('.');

            // A dot at index 0 means the group id is empty, so such a path is returned unchanged.
            if (dotIdx > 0)
            {
                var oldGroupGuid = rest.Substring(0, dotIdx);

                if (groupIdMap.TryGetValue(oldGroupGuid, out var newGroupGuid))
                {
                    return $"{GroupPrefix}{newGroupGuid}{rest.Substring(dotIdx)}";
                }
            }

            // Atlas paths never fall through to the card-GUID rule, even when the group id is not
            // in the map.
            return path;
        }

        // Paths outside "cards/" are never rewritten.
        if (!path.StartsWith("cards/", StringComparison.Ordinal))
            return path;

        // Everything between "cards/" and the first following '.'; the card GUID is
        // the segment after the last '_' (or the whole name when there is none).
        var firstSlash = path.IndexOf('/');
        // Looks for the first '.' after "cards/". A dot inside the file name therefore ends the
        // base name, and everything from that dot on is kept as the extension.
        var firstDot = path.IndexOf('.', firstSlash + 1);

        // Guards against names that begin with a '.' or contain no dot at all. IndexOf returns -1
        // when there is no dot, which is also <= firstSlash + 1.
        if (firstDot <= firstSlash + 1)
            return path;

        var filenameBase = path.Substring(firstSlash + 1, firstDot - firstSlash - 1);
        var underscoreIdx = filenameBase.LastIndexOf('_');
        // With no '_' the whole base name is treated as the card GUID. For example,
        // "cards/front_ab12.png" yields "ab12", and "cards/ab12.png" also yields "ab12".
        var oldCardGuid = underscoreIdx >= 0 ? filenameBase.Substring(underscoreIdx + 1) : filenameBase;

        if (!cardGuidMap.TryGetValue(oldCardGuid, out var newCardGuid))
            return path;

        var rewritten = underscoreIdx >= 0
            ? filenameBase.Substring(0, underscoreIdx + 1) + newCardGuid
            : newCardGuid;

        // Keeps any prefix up to and including the last '_', plus the original extension. For
        // example, "cards/front_ab12.png" with ab12 → cd34 becomes "cards/front_cd34.png".
        return $"cards/{rewritten}{path.Substring(firstDot)}";
    }
}
