using System;
using System.Text;
using System.Threading.Tasks;
using System.Collections.Generic;
using System.Collections.Concurrent;
using Newtonsoft.Json;

using DORROVAN.Shared.Logging;
using DORROVAN.Shared.Services;

namespace DORROVAN.Shared.Data
{
    public partial class CatalogService : IDiagnosticProvider
    {
        public async Task<Result<KeywordManifest>> RequestKeywordManifestAsync(string catalogUid, RequestPriority priority = RequestPriority.Medium)
        {
            if (String.IsNullOrEmpty(catalogUid))
                return Result<KeywordManifest>.Failure("catalogUid is null or empty");

            // A cache hit returns the same instance every earlier caller received, so changes made
            // through one reference are visible to all holders of that manifest.
            if (_keywordManifestCache.TryGetValue(catalogUid, out KeywordManifest cached))
                return Result<KeywordManifest>.Success(cached);

            if (m_DataManager == null)
                return Result<KeywordManifest>.Failure("LibraryDataManager not available");

            try
            {
                var bytes = await m_DataManager.RequestBytesAndWaitAsync(catalogUid, KeywordManifestFileName, priority);

                if (bytes != null && bytes.Length > 0)
                {
                    var json = Encoding.UTF8.GetString(bytes);

                    // ── Parsing is NOT optional ─────────────────────────────────────────
                    //
                    // The file exists but could not be read. Substituting a brand-new empty
                    // manifest here would let a caller append new values and save the result
                    // over the file, destroying every keyword in it.
                    //
                    // Returning the failure is the one thing that keeps this safe. Every
                    // caller that needs keywords already branches on a failed request; the
                    // caller that would otherwise append-and-overwrite then stops, because
                    // there is nothing loaded to append to.
                    KeywordManifest manifest = null;
                    try
                    {
                        manifest = JsonConvert.DeserializeObject<KeywordManifest>(json, KeywordManifestJson.DeserializeSettings);
                    }
                    catch (Exception ex)
                    {
                        DLogger.LogError(this, $"CatalogService: KeywordManifest for {catalogUid} exists but failed to parse: {ex.Message}");
                    }

                    if (manifest != null)
                    {
                        // Only a successfully parsed manifest is cached. A parse failure leaves
                        // the cache empty, so the next request retries the read instead of serving
                        // a bad result.
                        _keywordManifestCache[catalogUid] = manifest;
                        return Result<KeywordManifest>.Success(manifest);
                    }

                    DLogger.LogError(this, $"CatalogService: KeywordManifest for {catalogUid} is unreadable — refusing to substitute an empty manifest");
                    return Result<KeywordManifest>.Failure($"KeywordManifest for {catalogUid} exists but could not be parsed — not substituting an empty manifest");
                }

                // No bytes. Only cache an emptied manifest when the file genuinely does
                // not exist. If we could not even LOOK at it, treat the read as failed.
                bool? exists = await m_DataManager.AssetExistsAsync(catalogUid, KeywordManifestFileName);
                // Only a confirmed "does not exist" (false) may produce an empty manifest. A null
                // result means the existence check itself was unavailable, so it falls through to
                // the failure below, the same as a file that exists but gave no bytes.
                if (exists == false)
                {
                    // This empty manifest is cached like a loaded one. Later adds build on it, and
                    // the first save creates the file.
                    var manifest = new KeywordManifest();
                    _keywordManifestCache[catalogUid] = manifest;
                    return Result<KeywordManifest>.Success(manifest);
                }

                DLogger.LogError(this, $"CatalogService: KeywordManifest read for {catalogUid} returned no bytes but the file {(exists == true ? "exists" : "may exist (asset manifest unavailable)")} — refusing to substitute an empty manifest");
                return Result<KeywordManifest>.Failure($"KeywordManifest for {catalogUid} could not be read (file {(exists == true ? "exists" : "state unknown")})");
            }
            catch (Exception ex)
            {
                return Result<KeywordManifest>.Failure($"Exception loading KeywordManifest: {ex.Message}");
            }
        }

        public async Task<Result<bool>> SaveKeywordManifestAsync(string catalogUid, KeywordManifest manifest)
        {
            if (String.IsNullOrEmpty(catalogUid))
                return Result<bool>.Failure("catalogUid is null or empty");
            if (manifest == null)
                return Result<bool>.Failure("manifest is null");

            // Refuse to write back a manifest that is a placeholder for a failed load:
            // saving it would overwrite a file that was never read.
            if (manifest.IsLoadFailurePlaceholder)
            {
                DLogger.LogError(this, $"CatalogService: REFUSING to save KeywordManifest for {catalogUid} — instance is a load-failure placeholder; saving it would wipe the real file");
                return Result<bool>.Failure("KeywordManifest not saved: in-memory instance is a load-failure placeholder");
            }

            if (m_DataManager == null)
                return Result<bool>.Failure("LibraryDataManager not available");

            try
            {
                // The cache must keep the instance other callers already hold. If a different
                // instance is cached, update it in place so every existing reference observes
                // the saved state; otherwise just cache the saved one.
                if (_keywordManifestCache.TryGetValue(catalogUid, out KeywordManifest existing) && !ReferenceEquals(existing, manifest))
                {
                    existing.ReplaceContentFrom(manifest);
                }
                else
                {
                    _keywordManifestCache[catalogUid] = manifest;
                }

                // The instance passed in is what gets serialized and written. The cached instance
                // only mirrors its content.
                var json = JsonConvert.SerializeObject(manifest, Newtonsoft.Json.Formatting.Indented);
                var bytes = Encoding.UTF8.GetBytes(json);
                if (bytes == null || bytes.Length == 0)
                    return Result<bool>.Failure("Failed to serialize KeywordManifest");

                // The cache is updated before the write. If the write fails or throws, memory
                // already holds the new state while the file keeps the old one.
                var success = await m_DataManager.AutoSaveBytesAsync(catalogUid, "gameproject", KeywordManifestFileName, bytes);
                if (!success)
                    return Result<bool>.Failure("AutoSaveBytesAsync failed for KeywordManifest");

                return Result<bool>.Success(true);
            }
            catch (Exception ex)
            {
                return Result<bool>.Failure($"Exception saving KeywordManifest: {ex.Message}");
            }
        }

        public KeywordManifest GetCachedKeywordManifest(string catalogUid)
        {
            if (String.IsNullOrEmpty(catalogUid))
                return null;

            // This returns null on a miss and never triggers a load. Callers fall back to
            // RequestKeywordManifestAsync themselves.
            _keywordManifestCache.TryGetValue(catalogUid, out var manifest);
            return manifest;
        }

        /// <summary>
        /// Add, update, or overwrite values for a keyword by name (project-global, shared
        /// across every deck, rule-book section, and resource file). GUIDs are preserved
        /// for values with the same name — adding new values to an existing keyword appends
        /// rather than replacing.
        ///
        /// <paramref name="forceOverride"/> = true wipes the keyword&apos;s value set before
        /// adding the new values, preserving GUIDs only for values whose label or raw string
        /// matches. Use this when iterating on a keyword and replacing the set wholesale.
        /// It is DESTRUCTIVE for every other deck that references this keyword — see
        /// <see cref="KeywordValue"/> scope note for project-global implications.
        /// </summary>
        public async Task<string> AddKeywordValuesForAIAsync(string projectUid, string keywordName, string[] values, string[] labels = null, string valueKind = null, bool forceOverride = false, string provenance = null, KeywordValueProvenance.Gate gate = null)
        {
            if (String.IsNullOrEmpty(keywordName))
                return "Error: keywordName is null or empty.";
            if (values == null || values.Length == 0)
                return "Error: no values provided.";
            if (String.IsNullOrEmpty(projectUid))
                return "Error: no project currently open.";

            var manifest = GetCachedKeywordManifest(projectUid);
            if (manifest == null)
            {
                var manifestResult = await RequestKeywordManifestAsync(projectUid);
                if (!manifestResult.IsSuccess || manifestResult.Value == null)
                    return "Error: could not load KeywordManifest.";
                manifest = manifestResult.Value;
            }

            // Values may be of any kind — Text / Number / Image / Symbol / Color.
            // Lookup-or-create is (name,type)-aware, so a new type is a new keyword, never a mutation
            // of a same-named one of another type.
            if (string.IsNullOrEmpty(valueKind))
                valueKind = ValueKind.Text.ToString();
            // Enum.TryParse with ignoreCase set accepts "number" as well as "Number". It also
            // accepts a numeric string that names an enum value.
            if (!Enum.TryParse(valueKind, true, out ValueKind kind))
                return $"Error: invalid valueKind '{valueKind}'. Valid: Text, Number, Image, Symbol, Color.";

            // The caller authors the keyword's whole value set when overriding it, or when the
            // keyword does not exist yet or has no values.
            var existingEntry = manifest.FindByNameAndType(keywordName, kind);
            // This is computed before GetOrCreateKeyword runs, so it reflects the keyword as it
            // stood before this call. A missing keyword, or one with no values, counts as
            // authoring the whole set even without forceOverride.
            bool authorsWholeSet = forceOverride || existingEntry?.Values == null || existingEntry.Values.Count == 0;

            // Opt-in STRICT mode: refuse a whole-set write whose values contradict the ranges
            // stated in the project's rules.
            string authoredRuleBookText = null;
            // The strict check runs only for whole-set writes. Appending to a populated keyword
            // without override is never refused here.
            if (StrictRuleBookKeywordCheck)
            {
                if (authorsWholeSet)
                {
                    authoredRuleBookText = await ReadRuleBookTextForCheckAsync(projectUid);
                    var strictFinding = KeywordValueRuleBookCheck.Check(keywordName, values, authoredRuleBookText);
                    if (strictFinding != null)
                    {
                        DLogger.LogWarning(this, $"[CatalogService] AddKeywordValuesForAI: STRICT refusal - {strictFinding.Refusal}");
                        return strictFinding.Refusal;
                    }
                }
            }

            // Provenance gate: a numeric deck authored as a whole set must state where its
            // values come from; the gate decides whether that is acceptable given whether
            // the rules state a single range.
            if (gate != null && authorsWholeSet && KeywordValueProvenance.LooksLikeANumericDeck(values))
            {
                // The gate needs to know whether the rules state exactly one range. A null rule
                // text yields no range, so hasLoadedRangeSource is false.
                bool hasLoadedRangeSource = KeywordValueRuleBookCheck
                    .ExtractSingleRange(await ReadRuleBookTextForCheckAsync(projectUid)).HasValue;
                string refusal = KeywordValueProvenance.Refuse(
                    keywordName, values, KeywordValueProvenance.Parse(provenance), hasLoadedRangeSource, gate);
                if (refusal != null)
                {
                    DLogger.LogWarning(this, $"[CatalogService] AddKeywordValuesForAI: #2576 refusal - {refusal}");
                    return refusal;
                }
            }

            // Find-or-create keyword by (name,kind). On create-with-conflict the keyword is
            // auto-suffixed so the create never fails; the actual name is reported in the result message.
            var kwEntry = manifest.GetOrCreateKeyword(keywordName, kind);
            if (kwEntry == null)
                return $"Error: failed to get or create keyword '{keywordName}'.";
            // The name actually used can differ from the one requested when a same-named keyword
            // of another type exists. Every later message reports kwEntry.Name for that reason.
            if (kwEntry.Name != keywordName)
            {
                DLogger.Log(this, $"[CatalogService] AddKeywordValuesForAI: keyword '{keywordName}' ({kind}) auto-renamed to '{kwEntry.Name}' to avoid conflict with existing '{keywordName}' ({manifest.FindByName(keywordName)?.Type})");
            }

            // Override mode: existing values not matched by the new set are removed after the
            // new values are added; GUIDs are preserved for values whose Label or Raw matches.
            List<KeywordValue> pendingRemoval = null;
            int preOverrideCount = 0;
            // This snapshot is taken before any value is added. Anything still in it after the
            // loop below was matched by none of the new values.
            if (forceOverride && kwEntry.Values != null && kwEntry.Values.Count > 0)
            {
                preOverrideCount = kwEntry.Values.Count;
                pendingRemoval = new List<KeywordValue>(kwEntry.Values);
                DLogger.Log(this, $"[CatalogService] AddKeywordValuesForAI: forceOverride - {preOverrideCount} existing values for '{keywordName}' will be replaced (GUIDs kept where label or raw matches)");
            }

            // Symbol/Image values given as display names are mapped to the project's imported
            // asset paths "<projectUid>/<assetPath>"; names that can't be mapped are left verbatim
            // and reported. Text/Number keywords are untouched.
            string[] originalNames = new string[values.Length];
            // The display names are copied before asset resolution rewrites values[i] into a path.
            // The default label then stays the short name, for example "Fire" rather than
            // "<projectUid>/<assetPath>".
            Array.Copy(values, originalNames, values.Length);
            int resolved = 0;
            int unresolved = 0;
            List<string> unresolvedNames = new List<string>();
            if (kind == ValueKind.Symbol || kind == ValueKind.Image)
            {
                LibraryFolderManifest folderManifest = null;
                if (m_DataManager != null)
                    folderManifest = await m_DataManager.RequestFolderManifestAndWaitAsync(projectUid, RequestPriority.Medium);
                for (int i = 0; i < values.Length; i++)
                {
                    // A value that already contains "/" is treated as an asset path and is left
                    // untouched. Empty values are also skipped here.
                    if (!String.IsNullOrEmpty(values[i]) && !values[i].Contains("/"))
                    {
                        string shortName = values[i];
                        bool resolvedThis = false;
                        if (folderManifest?.folderAssets != null)
                        {
                            foreach (var asset in folderManifest.folderAssets)
                            {
                                // Matching is case-insensitive, and the first asset whose display
                                // name matches wins. A later duplicate display name is never used.
                                if (String.Equals(asset.displayName, shortName, StringComparison.OrdinalIgnoreCase))
                                {
                                    values[i] = $"{projectUid}/{asset.assetPath}";
                                    DLogger.Log(this, $"[CatalogService] AddKeywordValuesForAI: resolved {kind} display name '{shortName}' -> {values[i]}");
                                    resolvedThis = true;
                                    resolved++;
                                    break;
                                }
                            }
                        }
                        if (!resolvedThis)
                        {
                            unresolved++;
                            // At most five names are kept for messages, while unresolved still
                            // counts all of them. The refusal text then adds "…" when more were
                            // dropped.
                            if (unresolvedNames.Count < 5)
                                unresolvedNames.Add(shortName);
                            DLogger.LogWarning(this, $"[CatalogService] AddKeywordValuesForAI: FAILED to resolve {kind} display name '{shortName}'");
                        }
                    }
                }
            }
            // A Symbol/Image write where nothing resolved and no value is already a path is refused.
            if (kind == ValueKind.Symbol || kind == ValueKind.Image)
            {
                // The write is refused only when nothing resolved and no value is already a path.
                // A single resolved or path-shaped value lets the whole batch through, unresolved
                // names included.
                if (unresolved > 0 && resolved == 0)
                {
                    // This check runs after resolution, so a value that resolved would already
                    // contain "/". Reaching it therefore means no value was resolved.
                    bool anyAlreadyUid = Array.Exists(values, v => !String.IsNullOrEmpty(v) && v.Contains("/"));
                    if (!anyAlreadyUid)
                        return $"Error: REFUSED — none of the {unresolved} {kind} value(s) for '{keywordName}' resolves to an imported asset" + (unresolvedNames.Count > 0 ? $" ({String.Join(", ", unresolvedNames)}" + (unresolved > unresolvedNames.Count ? ", …" : "") + ")" : "") + $". A {kind} keyword value must name art that is ALREADY in the project, or every card using it renders blank. Import the files first — ImportImagesToResources(paths, '<manifest name>', '" + (kind == ValueKind.Symbol ? "symbol" : "image") + "') with the Automation/... paths (ListAssetsByPath shows them) — then call AddKeywordValues again with the same names. Nothing was saved.";
                }
            }

            int added = 0;
            int updated = 0;

            for (int i = 0; i < values.Length; i++)
            {
                string raw = values[i];
                if (String.IsNullOrEmpty(raw))
                {
                    // An empty string is stored at most once, as an empty raw with an empty label.
                    // A null entry is skipped without being stored.
                    if (raw != null && kwEntry.FindByRaw("") == null)
                    {
                        kwEntry.AddValue("", "");
                        added++;
                    }
                    continue;
                }

                // A missing label, or a labels array shorter than values, falls back to the
                // display name the caller passed.
                string label = (labels != null && i < labels.Length) ? labels[i] : originalNames[i];

                // An exact raw match keeps the existing value, including its GUID and label. It is
                // taken off the removal list and counts as neither added nor updated.
                var existing = kwEntry.FindByRaw(raw);
                if (existing != null)
                {
                    pendingRemoval?.Remove(existing);
                    continue;
                }

                // A label match (case-insensitive) keeps the value's GUID and only swaps its raw
                // string. With labels defaulting to display names, re-adding "Fire" under a new
                // path updates the value instead of duplicating it.
                var byLabel = kwEntry.Values?.Find(v =>
                    String.Equals(v.Label, label, StringComparison.OrdinalIgnoreCase));
                if (byLabel != null)
                {
                    // Same label, different representation: preserve its GUID and carry the new string.
                    byLabel.Raw = raw;
                    pendingRemoval?.Remove(byLabel);
                    updated++;
                    continue;
                }

                kwEntry.AddValue(raw, label);
                added++;
            }

            // Orphans are removed only after all new values are in, so a value matched by label or
            // raw in the loop above survives with its GUID.
            int removedCount = 0;
            if (pendingRemoval != null && pendingRemoval.Count > 0 && kwEntry.Values != null)
            {
                foreach (var orphan in pendingRemoval)
                {
                    if (kwEntry.Values.Remove(orphan))
                        removedCount++;
                }
            }

            // The save runs whether or not any value changed; the summary below follows only a successful save.
            var saveResult = await SaveKeywordManifestAsync(projectUid, manifest);
            if (!saveResult.IsSuccess)
                return $"Error: failed to save KeywordManifest for keyword '{kwEntry.Name}'.";

            int newCount = kwEntry.Values?.Count ?? 0;
            DLogger.Log(this, $"[CatalogService] AddKeywordValuesForAI: keyword='{keywordName}' kind={kind} id={kwEntry.Id} added={added} updated={updated} total={newCount}");

            string actualName = kwEntry.Name;
            string resultMsg = $"Keyword '{actualName}' (id:{kwEntry.Id} kind:{kind}): added {added} new values, updated {updated} existing (total: {newCount}).";
            if (actualName != keywordName)
            {
                resultMsg += $" NOTE: auto-renamed from '{keywordName}' because a keyword with that name already exists as type {manifest.FindByName(keywordName)?.Type}.";
            }
            if (removedCount > 0)
            {
                // Warn callers that the override removed values, and that keywords are project-global.
                resultMsg += $" WARNING: override REMOVED {removedCount} previous value(s) of this keyword. Keywords are PROJECT-GLOBAL (shared across ALL decks): if another deck's cards were generated from the removed values, that deck will lose its cards. To give each deck its own values, use a distinct keyword name per deck (e.g. '{actualName}_deck2') instead of overriding a shared one.";
            }
            else if (preOverrideCount > 0)
            {
                // The keyword already had values before this call; remind callers it is shared.
                if (added > 0 || updated > 0)
                {
                    resultMsg += $" NOTE: this keyword already existed with {preOverrideCount} value(s); it is PROJECT-GLOBAL and shared across all decks that reference it.";
                }
            }
            if (resolved > 0)
            {
                resultMsg += $" Asset resolution: {resolved} resolved to catalog paths.";
            }
            if (unresolved > 0)
            {
                string warn = $"WARNING: {unresolved} {kind} value(s) could NOT be resolved to an imported asset";
                if (unresolvedNames.Count > 0)
                    warn += $" ({String.Join(", ", unresolvedNames)})";
                warn += " — cards using them render NOTHING for that block. Import the art first (ImportImagesToResources), then re-add those values with the same names.";
                // The unresolved warning is put in front of the success text so it is the first
                // thing a reader of the result sees.
                resultMsg = $"{warn} {resultMsg}";
            }

            // Coherence and rule-book cross-checks on the final value set (2+ values); findings
            // are logged and appended to the result as advice.
            if (kwEntry.Values != null && kwEntry.Values.Count > 1)
            {
                // Build the lightweight raw-representation view the invariant check reads from.
                var finalValues = new List<string>(kwEntry.Values.Count);
                foreach (var v in kwEntry.Values)
                    finalValues.Add(v.Raw);
                string critique = KeywordValueCoherence.Critique(actualName, kwEntry.Type, finalValues);
                if (critique != null)
                {
                    DLogger.LogWarning(this, $"[CatalogService] AddKeywordValuesForAI: {critique}");
                    resultMsg += $" {critique}";
                }

                if (KeywordValueProvenance.LooksLikeANumericDeck(finalValues))
                {
                    string ruleText = await ReadRuleBookTextForCheckAsync(projectUid);
                    var numericFinding = KeywordValueRuleBookCheck.Check(actualName, finalValues, ruleText);
                    if (numericFinding != null)
                    {
                        DLogger.LogWarning(this, $"[CatalogService] AddKeywordValuesForAI: {numericFinding.Advice}");
                        resultMsg += $" {numericFinding.Advice}";
                    }

                    // Provenance advice applies only when the whole value set is being authored.
                    if (authorsWholeSet)
                    {
                        System.Nullable<KeywordValueRuleBookCheck.StatedRange> stated =
                            KeywordValueRuleBookCheck.ExtractSingleRange(ruleText);
                        bool rulebookStatesSingleRange = stated.HasValue;

                        KeywordValueProvenance.Notice provenanceNotice =
                            KeywordValueProvenance.Evaluate(
                                projectUid, actualName, finalValues,
                                KeywordValueProvenance.Parse(provenance), numericFinding, rulebookStatesSingleRange);
                        if (provenanceNotice != null)
                        {
                            var advice = KeywordValueProvenance.Advice(provenanceNotice);
                            DLogger.LogWarning(this, $"[CatalogService] AddKeywordValuesForAI: {advice}");
                            resultMsg += $" {advice}";
                        }
                    }
                }
            }

            return resultMsg;
        }

        /// <summary>
        /// Read the project's game-rules material for
        /// <see cref="KeywordValueRuleBookCheck"/> — gracefully degrade to null when
        /// neither the RuleBook nor Game Rules markdown is available (the check then stays silent, and projects with no rules
        /// material are completely unaffected).
        /// </summary>
        private async Task<string> ReadRuleBookTextForCheckAsync(string projectUid)
        {
            try
            {
                var sb = new StringBuilder();

                // Game Rules markdown is appended before the Rule Book sections, so the checks see
                // both as one text.
                var gr = await GetGameRulesAsync(projectUid);
                string grMd = gr.IsSuccess ? gr.Value?.Markdown : null;
                if (!string.IsNullOrWhiteSpace(grMd))
                    sb.AppendLine(grMd);

                var rbResult = await GetRuleBookAsync(projectUid);
                string rbMd = rbResult.IsSuccess ? rbResult.Value?.Markdown : null;
                if (!string.IsNullOrWhiteSpace(rbMd))
                {
                    RuleBookDocument doc = null;
                    // A malformed Rule Book is only skipped. The Game Rules text gathered above is
                    // still used.
                    try { doc = RuleBookDocument.FromJson(rbMd); }
                    catch (Exception e)
                    {
                        DLogger.LogWarning(this, $"[CatalogService] Rule Book is malformed, skipping it in the keyword cross-check: {e.Message}");
                    }

                    if (doc != null)
                    {
                        foreach (var section in RuleBookSections.ContentBearing())
                        {
                            // Content sections that are not stored in the document are skipped,
                            // since GetHtml has nothing for them.
                            if (!RuleBookSections.IsStoredInDocument(section)) continue;
                            string html = doc.GetHtml(section);
                            if (!string.IsNullOrWhiteSpace(html))
                                sb.AppendLine(html);
                        }
                    }
                }

                // Null rather than an empty string means "no rules material", and the checks stay
                // silent for it.
                return sb.Length == 0 ? null : sb.ToString();
            }
            catch (Exception ex)
            {
                DLogger.LogWarning(this, $"[CatalogService] Could not read the rulebook for the keyword cross-check (staying silent): {ex.Message}");
                return null;
            }
        }

        public async Task<string> ListKeywordsForAIAsync(string projectUid)
        {
            if (String.IsNullOrEmpty(projectUid))
                return "Error: no project currently open.";

            var manifest = GetCachedKeywordManifest(projectUid);
            if (manifest == null)
            {
                var manifestResult = await RequestKeywordManifestAsync(projectUid);
                if (!manifestResult.IsSuccess || manifestResult.Value == null)
                    return "Error: could not load KeywordManifest.";
                manifest = manifestResult.Value;
            }

            var keywords = manifest.Keywords;

            if (keywords == null || keywords.Count == 0)
                return "No keywords defined.";

            var sb = new StringBuilder();
            sb.AppendLine($"Keywords ({keywords.Count}):");
            foreach (var kw in keywords)
            {
                sb.AppendLine($"  [{kw.Name}]  type={kw.Type}  id={kw.Id}  values={kw.Values?.Count ?? 0}");
                if (kw.Values != null)
                {
                    foreach (var val in kw.Values)
                    {
                        sb.AppendLine($"    - raw=\"{val.Raw}\"  label=\"{val.Label}\"  id={val.Id}");
                    }
                }
            }
            return sb.ToString();
        }

        /// <summary>
        /// Delete a keyword value by raw string. Returns a diagnostic string.
        /// </summary>
        public async Task<string> DeleteKeywordValueForAIAsync(string projectUid, string keywordName, string valueRaw)
        {
            if (String.IsNullOrEmpty(keywordName))
                return "Error: keywordName is required.";
            if (String.IsNullOrEmpty(valueRaw))
                return "Error: valueRaw is required.";
            if (String.IsNullOrEmpty(projectUid))
                return "Error: no project currently open.";

            var manifest = GetCachedKeywordManifest(projectUid);
            if (manifest == null)
            {
                var manifestResult = await RequestKeywordManifestAsync(projectUid);
                if (!manifestResult.IsSuccess || manifestResult.Value == null)
                    return "Error: could not load KeywordManifest.";
                manifest = manifestResult.Value;
            }

            // Lookup here is by name only, not by (name,type), so it finds whichever keyword
            // FindByName returns for that name.
            var entry = manifest.FindByName(keywordName);
            if (entry == null)
                return $"Error: keyword '{keywordName}' not found.";

            var found = entry.FindByRaw(valueRaw);
            if (found == null)
                return $"Error: value '{valueRaw}' not found in keyword '{keywordName}'.";

            // Removal goes by Id, which FindByRaw just supplied, so only that one value is
            // dropped.
            if (!entry.RemoveValue(found.Id))
                return $"Error: failed to remove value '{valueRaw}' from keyword '{keywordName}'.";

            var saveResult = await SaveKeywordManifestAsync(projectUid, manifest);
            if (!saveResult.IsSuccess)
                return $"Error: failed to save KeywordManifest after removing value '{valueRaw}' from keyword '{keywordName}'.";

            DLogger.Log(this, $"[CatalogService] DeleteKeywordValueForAI: removed '{valueRaw}' from '{keywordName}'");
            return $"Removed value '{valueRaw}' from keyword '{keywordName}'. Remaining values: {entry.Values?.Count ?? 0}.";
        }

        /// <summary>
        /// Replace an existing keyword value's raw string with a new one. Returns a diagnostic string.
        /// </summary>
        public async Task<string> ReplaceKeywordValueForAIAsync(string projectUid, string keywordName, string oldValueRaw, string newValueRaw)
        {
            if (String.IsNullOrEmpty(keywordName))
                return "Error: keywordName is required.";
            if (String.IsNullOrEmpty(oldValueRaw))
                return "Error: oldValueRaw is required.";
            if (String.IsNullOrEmpty(newValueRaw))
                return "Error: newValueRaw is required.";
            if (String.IsNullOrEmpty(projectUid))
                return "Error: no project currently open.";

            var manifest = GetCachedKeywordManifest(projectUid);
            if (manifest == null)
            {
                var manifestResult = await RequestKeywordManifestAsync(projectUid);
                if (!manifestResult.IsSuccess || manifestResult.Value == null)
                    return "Error: could not load KeywordManifest.";
                manifest = manifestResult.Value;
            }

            var entry = manifest.FindByName(keywordName);
            if (entry == null)
                return $"Error: keyword '{keywordName}' not found.";

            var found = entry.FindByRaw(oldValueRaw);
            if (found == null)
                return $"Error: value '{oldValueRaw}' not found in keyword '{keywordName}'.";

            // The raw string is changed in place, so the value keeps its Id and label.
            found.Raw = newValueRaw;
            var saveResult = await SaveKeywordManifestAsync(projectUid, manifest);
            if (!saveResult.IsSuccess)
                return $"Error: failed to save KeywordManifest after replacing value '{oldValueRaw}' in keyword '{keywordName}'.";

            DLogger.Log(this, $"[CatalogService] ReplaceKeywordValueForAI: replaced '{oldValueRaw}' with '{newValueRaw}' in '{keywordName}'");
            return $"Replaced value '{oldValueRaw}' with '{newValueRaw}' in keyword '{keywordName}'.";
        }
    }
}
