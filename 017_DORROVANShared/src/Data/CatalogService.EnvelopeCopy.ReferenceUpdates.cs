/*
 * Rewrites the definition files of an envelope that has just been copied from a source catalog to
 * a target catalog, so that the GUID references inside them point into the target.
 * UpdateEnvelopeReferencesAsync picks a path by filetype. Most definition roles go through
 * UpdateDefinitionViaJsonReplaceAsync, which reads the definition with retry, remaps it with
 * ReplaceGuidsInJson and writes it to the target. Whether it reads from the source or the target
 * depends on whether definitionSourcePaths maps the definition's storage path. When a
 * SharedCopyCounters is passed, every write records its bytes in RetryBuffer, adds an entry to
 * WriteLog and, for newly created files, adds to the copied totals. Smaller helpers detect
 * dangling manifest references, mark duplicated decks, map filetype strings to EnvelopeType, pull
 * a 32-hex GUID out of a path and look up display names.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using lanrovel.shared.CatalogsMgr.Models;
using DORROVAN.Shared.Logging;
using static DORROVAN.Shared.Data.EnvelopeUtility;

namespace DORROVAN.Shared.Data
{
    public partial class CatalogService
    {
        /// <summary>
        /// Routes a copied envelope's definition to its per-filetype reference updater.
        /// image / symbol / cardsize / html need no update. rules / ai go through the
        /// undeclared singleton asset copy. cardtemplate / playfield / deckrelease /
        /// deckcomposer / dice / token / playmat / widget / board go through
        /// ReplaceGuidsInJson; V1 playfields are copied raw instead. Returns whether the
        /// update succeeded and, on failure, the asset path that could not be handled when known.
        /// </summary>
        private async Task<(bool success, string missingReferencePath)> UpdateEnvelopeReferencesAsync(
            GenericEnvelope envelope,
            string filetype,
            string sourceCatalogUid,
            string targetCatalogUid,
            IDictionary<string, string> guidTranslations,
            ILibraryDataManager dataManager,
            Dictionary<string, string> definitionSourcePaths = null,
            SharedCopyCounters sharedCounters = null)
        {
            // Any exception thrown while a handler is being dispatched ends up here as a failure.
            // No path is reported, because this level never learns which asset caused it.
            try
            {
                // The match is case-sensitive, so "Image" or "PLAYFIELD" would land in the default
                // branch. FiletypeToEnvelopeType, by contrast, lowercases its input first.
                switch (filetype)
                {
                    // These filetypes carry no definition JSON that this code rewrites, so they
                    // succeed at once without touching storage.
                    case "image":
                    case "symbol":
                    case "cardsize":
                    case "html":
                        return (true, null);

                    // Rules and AI envelopes are handled by the singleton asset copy, which
                    // returns its own success and missing-path tuple.
                    case "rules":
                    case "ai":
                        return await CopyUndeclaredSingletonAssetsAsync(
                            envelope, filetype, sourceCatalogUid, targetCatalogUid, guidTranslations,
                            dataManager, sharedCounters);

                    // Each definition-bearing filetype differs only in the asset role string used
                    // to find its definition inside envelope.assets.
                    case "cardtemplate":
                        return await UpdateDefinitionViaJsonReplaceAsync(
                            envelope, "templateDefinition",
                            sourceCatalogUid, targetCatalogUid,
                            guidTranslations, dataManager, definitionSourcePaths, sharedCounters);

                    // Envelopes of version 2 or later get their GUIDs remapped. Older ones are
                    // copied byte-for-byte from the mapped source path. The sidecar copy below
                    // runs whichever branch was taken.
                    case "playfield":
                        (bool pfOk, string pfMissing) = envelope.version >= 2
                            ? await UpdateDefinitionViaJsonReplaceAsync(
                                envelope, "playfieldDefinition",
                                sourceCatalogUid, targetCatalogUid,
                                guidTranslations, dataManager, definitionSourcePaths, sharedCounters)
                            : await CopyDeferredDefinitionRawAsync(
                                envelope, "playfieldDefinition",
                                sourceCatalogUid, targetCatalogUid,
                                dataManager, definitionSourcePaths, sharedCounters);

                        // The setup-timeline recipe is a sidecar JSON next to the definition;
                        // without it a duplicated playfield opens with no setup steps.
                        await CopyPlayfieldSetupSidecarAsync(
                            envelope, sourceCatalogUid, targetCatalogUid,
                            guidTranslations, dataManager, definitionSourcePaths);
                        // Only the definition's result is returned. The sidecar step logs its own
                        // problems and never changes the outcome.
                        return (pfOk, pfMissing);

                    // The deck release definition is remapped like the others, but it gets no deck
                    // rekey marking, because that marking matches only the "deckDefinition" role.
                    case "deckrelease":
                        return await UpdateDefinitionViaJsonReplaceAsync(
                            envelope, "deckReleaseDefinition",
                            sourceCatalogUid, targetCatalogUid,
                            guidTranslations, dataManager, definitionSourcePaths, sharedCounters);

                    // The role "deckDefinition" is the one that makes
                    // UpdateDefinitionViaJsonReplaceAsync also call
                    // MarkDeckRekeyPendingAfterDuplicate.
                    case "deckcomposer":
                        return await UpdateDefinitionViaJsonReplaceAsync(
                            envelope, "deckDefinition",
                            sourceCatalogUid, targetCatalogUid,
                            guidTranslations, dataManager, definitionSourcePaths, sharedCounters);

                    // Dice, token, playmat, widget and board definitions all take the same
                    // GUID-replacement path with their own role names.
                    case "dice":
                        return await UpdateDefinitionViaJsonReplaceAsync(
                            envelope, "diceDefinition",
                            sourceCatalogUid, targetCatalogUid,
                            guidTranslations, dataManager, definitionSourcePaths, sharedCounters);

                    case "token":
                        return await UpdateDefinitionViaJsonReplaceAsync(
                            envelope, "tokenDefinition",
                            sourceCatalogUid, targetCatalogUid,
                            guidTranslations, dataManager, definitionSourcePaths, sharedCounters);

                    case "playmat":
                        return await UpdateDefinitionViaJsonReplaceAsync(
                            envelope, "playmatDefinition",
                            sourceCatalogUid, targetCatalogUid,
                            guidTranslations, dataManager, definitionSourcePaths, sharedCounters);

                    case "widget":
                        return await UpdateDefinitionViaJsonReplaceAsync(
                            envelope, "widgetDefinition",
                            sourceCatalogUid, targetCatalogUid,
                            guidTranslations, dataManager, definitionSourcePaths, sharedCounters);

                    case "board":
                        return await UpdateDefinitionViaJsonReplaceAsync(
                            envelope, "boardDefinition",
                            sourceCatalogUid, targetCatalogUid,
                            guidTranslations, dataManager, definitionSourcePaths, sharedCounters);

                    // An unrecognised filetype is reported as success so the rest of the copy
                    // carries on; the only trace is a warning.
                    default:
                        DLogger.LogWarning(this, $"[CatalogService] Unknown filetype for reference update: {filetype}");
                        return (true, null);
                }
            }
            catch (Exception ex)
            {
                // This catch reports failure without a path.
                DLogger.LogError(this, $"[CatalogService] UpdateEnvelopeReferencesAsync error: {ex.Message}");
                return (false, null);
            }
        }

        /// <summary>
        /// Copies a playfield's setup-timeline sidecar to the target catalog, remapping its
        /// GUIDs through ReplaceGuidsInJson. Best-effort: every issue here is logged as a
        /// warning and never fails the copy.
        /// </summary>
        private async Task CopyPlayfieldSetupSidecarAsync(
            GenericEnvelope envelope, string sourceCatalogUid, string targetCatalogUid,
            IDictionary<string, string> guidTranslations, ILibraryDataManager dataManager,
            Dictionary<string, string> definitionSourcePaths)
        {
            try
            {
                // Folding null into "" lets the single emptiness check below cover both a missing
                // id and an empty one.
                var envelopeId = envelope.id ?? "";
                if (string.IsNullOrEmpty(envelopeId))
                {
                    // This return is silent, unlike the other skips in this method, which log a
                    // warning.
                    return;
                }

                // The lambda guards against null asset entries with a?.role; the lookups in the
                // other methods read a.role directly.
                var definitionAsset = envelope.assets?.FirstOrDefault(a =>
                    string.Equals(a?.role, "playfieldDefinition", StringComparison.OrdinalIgnoreCase));
                // The sidecar's source location is found from the source definition path, so a
                // definition without a definitionSourcePaths entry has no sidecar to copy.
                if (definitionAsset?.storagePath == null
                    || definitionSourcePaths == null
                    || !definitionSourcePaths.TryGetValue(definitionAsset.storagePath, out var sourceDefinitionPath))
                {
                    DLogger.LogWarning(this,
                        $"[CatalogService] CopyPlayfieldSetupSidecarAsync: no definitionSourcePaths entry for envelope '{envelopeId}' — sidecar copy skipped");
                    return;
                }

                // The source envelope id comes from the mapped source path, while the target side
                // uses this envelope's own id. The two differ when the copy gives the envelope a
                // new id.
                var sourceEnvelopeId = EnvelopePaths.ExtractEnvelopeId(sourceDefinitionPath);
                if (string.IsNullOrEmpty(sourceEnvelopeId))
                {
                    DLogger.LogWarning(this,
                        $"[CatalogService] CopyPlayfieldSetupSidecarAsync: could not derive the source envelope id from '{sourceDefinitionPath}' — sidecar copy skipped");
                    return;
                }

                // The transform passes the sidecar bytes through the same ReplaceGuidsInJson call,
                // with the same translation table, that the definition uses, so both files name
                // the same remapped GUIDs.
                await CopySetupTimelineSidecarBytesAsync(
                    dataManager, sourceCatalogUid, sourceEnvelopeId, targetCatalogUid, envelopeId,
                    bytes => ReplaceGuidsInJson(bytes, guidTranslations, sourceCatalogUid, targetCatalogUid));
            }
            catch (Exception ex)
            {
                // Failure here is only a warning, matching the best-effort contract.
                DLogger.LogWarning(this,
                    $"[CatalogService] CopyPlayfieldSetupSidecarAsync error (copy reads the embedded recipe): {ex.Message}");
            }
        }

        /// <summary>
        /// Locates the {definitionRole} asset inside the envelope, reads the
        /// definition JSON, runs it through ReplaceGuidsInJson, then writes the updated
        /// bytes to the target catalog.
        /// </summary>
        /// <returns>
        /// Item1: false if any step of locating / loading / writing failed or threw;
        /// true otherwise. Item2: the definition path that could not be loaded or written
        /// when known, otherwise null.
        /// </returns>
        private async Task<(bool success, string missingReferencePath)> UpdateDefinitionViaJsonReplaceAsync(
            GenericEnvelope envelope,
            string definitionRole,
            string sourceCatalogUid,
            string targetCatalogUid,
            IDictionary<string, string> guidTranslations,
            ILibraryDataManager dataManager,
            Dictionary<string, string> definitionSourcePaths,
            SharedCopyCounters sharedCounters)
        {
            // This is declared outside the try so the catch can still report the storage path once
            // the asset has been found. It stays null if the throw happens before that.
            string definitionPathForReport = null;

            try
            {
                // The first asset whose role matches case-insensitively wins; any later asset with
                // the same role is ignored.
                var definitionAsset = envelope.assets?.FirstOrDefault(a =>
                    string.Equals(a.role, definitionRole, StringComparison.OrdinalIgnoreCase));

                // An envelope with no definition asset, or one with an empty path, is treated as
                // having nothing to rewrite and counts as success.
                if (definitionAsset == null || string.IsNullOrEmpty(definitionAsset.storagePath))
                {
                    DLogger.LogWarning(this, $"[CatalogService] No {definitionRole} asset found in envelope");
                    return (true, null);
                }

                definitionPathForReport = definitionAsset.storagePath;

                // Source-read redirection: when definitionSourcePaths holds an entry for this
                // definition, it is read from the source catalog at the mapped path; otherwise
                // it is read from the target catalog at its own storage path.
                string loadPath = null;
                // TryGetValue fills loadPath only when an entry exists. The flag decides both
                // which catalog is read and, later, whether the write creates a file or updates
                // one.
                bool definitionDeferred = definitionSourcePaths != null
                                          && definitionSourcePaths.TryGetValue(
                    definitionAsset.storagePath, out loadPath);
                // Example: storagePath "p/a.json" mapped to "s/b.json" reads "s/b.json" from
                // sourceCatalogUid. Without an entry, "p/a.json" is read from targetCatalogUid.
                var loadCatalog = definitionDeferred ? sourceCatalogUid : targetCatalogUid;
                // A mapping whose value is null becomes an empty path rather than a null argument
                // to the loader.
                loadPath = (definitionDeferred ? loadPath : definitionAsset.storagePath) ?? String.Empty;

                // Read through the retrying loader so a transient read failure is retried
                // rather than failing the whole copy on the first miss.
                var definitionBytes = await LoadCopySourceBytesWithRetryAsync(dataManager, loadCatalog, loadPath);

                // A read that yields no bytes, null or zero-length, counts as a failed load and
                // leads to either the dangling check or a hard error.
                if (definitionBytes == null || definitionBytes.Length == 0)
                {
                    // Dangling-reference semantics:
                    // when the definition's asset isn't in the catalog's manifest, the
                    // reference is dangling — copy the envelope without this definition
                    // instead of failing the whole copy. Other misses keep the hard error below.
                    if (await IsAssetAbsentFromCatalogAsync(dataManager, loadCatalog, loadPath))
                    {
                        // The manifest lookup proved the path absent from the catalog, so the
                        // reference was already broken there. Skipping it keeps the envelope copy
                        // from failing.
                        DLogger.LogWarning(this,
                            $"[CatalogService] {definitionRole} is a dangling reference at the source " +
                            $"({loadPath} is not in {loadCatalog}'s manifest) — copying the envelope without it; " +
                            "the duplicate is no worse than what it was copied from");
                        return (true, null);
                    }

                    // The count in this message is a fixed literal in the string, not a value read
                    // back from the loader.
                    DLogger.LogError(this,
                        $"[CatalogService] Failed to load definition after {3} attempt(s): {loadPath} from {loadCatalog}");
                    // The reported path is the target storage path, even when the failed read was
                    // from the mapped source path.
                    return (false, definitionAsset.storagePath);
                }

                // The original bytes are kept unchanged beside the remapped ones, because the deck
                // marking step inspects the pre-replacement JSON.
                byte[] updatedDefinitionBytes = ReplaceGuidsInJson(definitionBytes, guidTranslations, sourceCatalogUid, targetCatalogUid);
                // Deck definitions are marked for an atlas rekey after duplication, and keep a
                // fresh fan thumbnail fresh by refreshing its content hash.
                if (string.Equals(definitionRole, "deckDefinition", StringComparison.OrdinalIgnoreCase))
                {
                    // If the deck JSON cannot be parsed, this call hands back the remapped bytes
                    // unchanged, so a bad deck never fails here.
                    updatedDefinitionBytes = MarkDeckRekeyPendingAfterDuplicate(updatedDefinitionBytes, definitionBytes);
                }

                // Write the updated definition to the target catalog. A definition read from
                // the source catalog does not exist in the target yet, so it is created there;
                // otherwise the existing target file is updated.
                var definitionTargetPath = definitionAsset.storagePath;
                // These locals are captured by the write lambdas below, which the retry helper may
                // call more than once.
                var definitionBytesToSave = updatedDefinitionBytes;
                if (sharedCounters != null)
                {
                    // The bytes are recorded under the target path before the write is attempted.
                    // A later write to the same path in the same copy overwrites this entry.
                    sharedCounters.RetryBuffer[definitionTargetPath] = definitionBytesToSave;
                }
                // A deferred definition does not exist in the target yet, so it is created.
                // Otherwise the file already copied into the target is overwritten in place.
                bool success;
                if (definitionDeferred)
                {
                    success = await WriteCopiedBytesWithRetryAsync(
                        () => dataManager.CreateBytes(targetCatalogUid, definitionTargetPath,
                            definitionBytesToSave));
                }
                else
                {
                    success = await WriteCopiedBytesWithRetryAsync(
                        () => dataManager.UpdateBytes(targetCatalogUid, definitionTargetPath,
                            definitionBytesToSave, false));
                }
                if (sharedCounters != null)
                {
                    // Each definition write adds one log entry whether it succeeded or not. The
                    // entry holds the remapped byte size and an ISO 8601 round-trip timestamp.
                    sharedCounters.WriteLog.Add(new WriteLogEntry
                    {
                        AssetPath = definitionAsset.storagePath,
                        ByteSize = updatedDefinitionBytes.Length,
                        TimestampUtc = System.DateTime.UtcNow.ToString("o"),
                        Iteration = 0,
                        Success = success,
                        ErrorMessage = success ? null : (definitionDeferred ? "CreateBytes returned false for definition" : "UpdateBytes returned false for definition")
                    });
                }
                // A failed save reports the target path so the caller can name the definition that
                // was not written.
                if (!success)
                {
                    DLogger.LogError(this, $"[CatalogService] Failed to save definition after {3} attempt(s): {definitionTargetPath}");
                    return (false, definitionTargetPath);
                }
                // Only created files add to the byte and file totals. An in-place update of a file
                // already in the target adds nothing.
                if (definitionDeferred && sharedCounters != null)
                {
                    // A definition created in the target counts toward the copied totals.
                    sharedCounters.AddBytes(updatedDefinitionBytes.Length);
                    sharedCounters.IncrementAssetFiles();
                }

                // Reaching this line means the remapped definition was written to the target.
                DLogger.Log(this, $"[CatalogService] Updated {definitionRole} references via ReplaceGuidsInJson: {definitionAsset.storagePath}");
                return (true, null);
            }
            catch (Exception ex)
            {
                DLogger.LogError(this, $"[CatalogService] UpdateDefinitionViaJsonReplaceAsync error for {definitionRole}: {ex.Message}");
                // The path is null if the exception came before the definition asset was found.
                return (false, definitionPathForReport);
            }
        }

        /// <summary>
        /// Returns true only when the catalog's manifest loaded, has an OwnAssets list, and no
        /// entry matches assetPath case-insensitively. Empty arguments, a missing manifest or list,
        /// and any exception all return false, and callers then treat the load miss as a hard
        /// failure.
        /// </summary>
        private static async Task<bool> IsAssetAbsentFromCatalogAsync(ILibraryDataManager dataManager, string catalogUid, string assetPath)
        {
            if (string.IsNullOrEmpty(catalogUid) || string.IsNullOrEmpty(assetPath))
            {
                return false;
            }

            try
            {
                // When the catalog type cannot be read from the headers, the manifest is requested
                // as a "projects" catalog.
                var catalogType = dataManager.TryGetCatalogTypeFromHeaders(catalogUid) ?? "projects";
                var manifest = await dataManager.GetAssetsManifestAsync(catalogUid, catalogType).ConfigureAwait(false);
                if (manifest?.OwnAssets == null)
                {
                    return false;
                }

                // Null entries and entries without a path are skipped. Any match proves the asset
                // is listed, so the miss was not a dangling reference.
                foreach (var asset in manifest.OwnAssets)
                {
                    if (asset?.AssetPath != null &&
                        string.Equals(asset.AssetPath, assetPath, StringComparison.OrdinalIgnoreCase))
                    {
                        return false;
                    }
                }

                // The full list was scanned without a match, so the reference is dangling.
                return true;
            }
            catch
            {
                // Errors here count as "not provably absent", which keeps the caller on its
                // hard-error branch.
                return false;
            }
        }

        /// <summary>
        /// Parses the remapped deck JSON and sets AtlasRekeyPendingAfterDuplicate to true. If the
        /// source deck's fan thumbnail passes IsFanThumbnailFresh, it also stores a fingerprint
        /// computed from the remapped JSON in FanThumbnailContentHash. An empty fingerprint leaves
        /// the existing hash as it is.
        /// </summary>
        private static byte[] MarkDeckRekeyPendingAfterDuplicate(byte[] deckDefinitionBytes, byte[] sourceDeckDefinitionBytes)
        {
            try
            {
                var root = JObject.Parse(System.Text.Encoding.UTF8.GetString(deckDefinitionBytes));
                root["AtlasRekeyPendingAfterDuplicate"] = true;

                var sourceRoot = JObject.Parse(System.Text.Encoding.UTF8.GetString(sourceDeckDefinitionBytes));
                // Freshness is judged on the source JSON, while the new fingerprint below is
                // computed from the remapped root.
                if (IsFanThumbnailFresh(sourceRoot))
                {
                    var refreshedFingerprint = ComputeFanThumbnailFingerprint(root);
                    if (!string.IsNullOrEmpty(refreshedFingerprint))
                    {
                        root["FanThumbnailContentHash"] = refreshedFingerprint;
                    }
                }

                // The result is re-serialised with indentation, so the written file's formatting
                // can differ from the input even where no value changed.
                return System.Text.Encoding.UTF8.GetBytes(root.ToString(Newtonsoft.Json.Formatting.Indented));
            }
            catch
            {
                // If either JSON fails to parse, the remapped bytes are returned unchanged and
                // carry no rekey flag.
                return deckDefinitionBytes;
            }
        }

        /// <summary>
        /// Locates the {definitionRole} asset of a V1 envelope and copies its raw bytes
        /// verbatim from the mapped source path to the target catalog, without any GUID
        /// replacement.
        /// </summary>
        private async Task<(bool success, string missingReferencePath)> CopyDeferredDefinitionRawAsync(
            GenericEnvelope envelope,
            string definitionRole,
            string sourceCatalogUid,
            string targetCatalogUid,
            ILibraryDataManager dataManager,
            Dictionary<string, string> definitionSourcePaths,
            SharedCopyCounters sharedCounters)
        {
            // As in the JSON-replace path, this is kept outside the try so the catch can report
            // the path once it is known.
            string definitionPathForReport = null;

            try
            {
                var definitionAsset = envelope.assets?.FirstOrDefault(a =>
                    string.Equals(a.role, definitionRole, StringComparison.OrdinalIgnoreCase));

                // An envelope with no definition role, or with an empty path, is treated as having
                // nothing to copy, and no warning is logged.
                if (definitionAsset == null || string.IsNullOrEmpty(definitionAsset.storagePath))
                {
                    return (true, null);
                }

                definitionPathForReport = definitionAsset.storagePath;

                // Without a source mapping, nothing is read or written, and the method still
                // reports success.
                if (definitionSourcePaths == null
                    || !definitionSourcePaths.TryGetValue(definitionAsset.storagePath, out var sourcePath))
                {
                    return (true, null);
                }

                // Retrying load so a transient miss does not fail the copy.
                var definitionBytes = await LoadCopySourceBytesWithRetryAsync(dataManager, sourceCatalogUid, sourcePath);

                // Empty or null bytes count as a failed read; the manifest check then decides
                // between dangling and hard failure.
                if (definitionBytes == null || definitionBytes.Length == 0)
                {
                    // An asset missing from the source manifest is a dangling reference:
                    // the envelope is copied without it.
                    if (await IsAssetAbsentFromCatalogAsync(dataManager, sourceCatalogUid, sourcePath))
                    {
                        // The source manifest does not list this path, so the envelope is copied
                        // without the definition and the copy still succeeds.
                        DLogger.LogWarning(this,
                            $"[CatalogService] V1 {definitionRole} is a dangling reference at the source " +
                            $"({sourcePath} is not in {sourceCatalogUid}'s manifest) — copying the envelope without it");
                        return (true, null);
                    }

                    DLogger.LogError(this,
                        $"[CatalogService] Failed to load V1 definition after {3} attempt(s): {sourcePath}");
                    // As with the remapped path, the target storage path is reported rather than
                    // the source path that failed to load.
                    return (false, definitionAsset.storagePath);
                }

                var definitionTargetPath = definitionAsset.storagePath;
                var definitionBytes1 = definitionBytes;
                if (sharedCounters != null)
                {
                    // The raw bytes are buffered under the target path before writing, as in
                    // UpdateDefinitionViaJsonReplaceAsync.
                    sharedCounters.RetryBuffer[definitionTargetPath] = definitionBytes1;
                }
                // This always uses CreateBytes, because the raw definition comes from the source
                // catalog and has not yet been written to the target.
                var success = await WriteCopiedBytesWithRetryAsync(() => dataManager.CreateBytes(targetCatalogUid, definitionTargetPath, definitionBytes1));
                if (sharedCounters != null)
                {
                    // One log entry is recorded per attempt; the byte size is the raw source
                    // length, since no remapping happened.
                    sharedCounters.WriteLog.Add(new WriteLogEntry
                    {
                        AssetPath = definitionTargetPath,
                        ByteSize = definitionBytes1.Length,
                        TimestampUtc = System.DateTime.UtcNow.ToString("o"),
                        Iteration = 0,
                        Success = success,
                        ErrorMessage = success ? null : "CreateBytes returned false for V1 definition"
                    });
                }
                // A failed create reports the target path.
                if (!success)
                {
                    DLogger.LogError(this, $"[CatalogService] Failed to copy V1 definition after {3} attempt(s): {definitionTargetPath}");
                    return (false, definitionTargetPath);
                }
                // The copied V1 definition counts toward the copied totals.
                if (sharedCounters != null)
                {
                    // A successful raw copy always creates a file, so it always adds to the totals
                    // when counters are present.
                    sharedCounters.AddBytes(definitionBytes1.Length);
                    sharedCounters.IncrementAssetFiles();
                }

                return (true, null);
            }
            catch (Exception ex)
            {
                DLogger.LogError(this, $"[CatalogService] CopyDeferredDefinitionRawAsync error: {ex.Message}");
                // The path is null if the throw came before the asset lookup.
                return (false, definitionPathForReport);
            }
        }

        /// <summary>
        /// Translates an envelope filetype string into the EnvelopeType enum. Unmapped
        /// filetypes are logged as errors and fall through to EnvelopeType.Image.
        /// </summary>
        private EnvelopeType FiletypeToEnvelopeType(string filetype)
        {
            // Matching lowercases the input first, so "Playfield" and "playfield" map alike. A
            // null filetype falls through to the default branch.
            switch (filetype?.ToLower())
            {
                case "image":          return EnvelopeType.Image;
                case "symbol":         return EnvelopeType.Symbol;
                case "cardtemplate":   return EnvelopeType.CardTemplate;
                case "cardsize":       return EnvelopeType.CardSize;
                case "deckcomposer":   return EnvelopeType.DeckComposer;
                case "deckrelease":    return EnvelopeType.DeckRelease;
                // "gameproject" maps to an enum value here, but UpdateEnvelopeReferencesAsync has
                // no case for it and would send it to its warning-only default.
                case "gameproject":    return EnvelopeType.GameProject;
                case "playfield":      return EnvelopeType.Playfield;
                case "dice":           return EnvelopeType.Dice;
                case "widget":         return EnvelopeType.Widget;
                case "token":          return EnvelopeType.Token;
                case "playmat":        return EnvelopeType.Playmat;
                case "board":          return EnvelopeType.Board;
                case "rules":          return EnvelopeType.Rules;
                case "ai":             return EnvelopeType.Ai;
                case "html":           return EnvelopeType.Html;
                default:
                    DLogger.LogError(
                        this,
                        $"[CatalogService] FiletypeToEnvelopeType: unmapped filetype '{filetype}' " +
                        "— copying it as .image.file, which WILL mis-type the component");
                    // Unmapped input still yields a usable value instead of throwing, at the cost
                    // of the type written in the error message.
                    return EnvelopeType.Image;
            }
        }

        /// <summary>
        /// Extracts a 32-character hex GUID from an asset path: the part of the file name
        /// before its first dot. Returns null when that part isn't 32 hex digits.
        /// </summary>
        private string ExtractGuidFromPath(string path)
        {
            if (string.IsNullOrEmpty(path))
            {
                return null;
            }

            // A path with no '/' returns null, so a bare file name never yields a GUID.
            var assetsIndex = path.LastIndexOf('/');
            if (assetsIndex < 0)
            {
                return null;
            }

            // Example: "assets/<32 hex>.image.file" gives the file name, whose part before the
            // first dot is the 32 hex characters.
            var filename = path.Substring(assetsIndex + 1);
            var firstDot = filename.IndexOf('.');
            // A file name with no dot returns null, even if the whole name is 32 hex digits.
            if (firstDot < 0)
            {
                return null;
            }

            var guidPart = filename.Substring(0, firstDot);
            // The length test rejects most non-GUIDs before the regex runs. The regex then
            // confirms that every character is a hex digit in either case.
            if (guidPart.Length == 32 && System.Text.RegularExpressions.Regex.IsMatch(guidPart, @"^[0-9a-fA-F]{32}$"))
            {
                return guidPart;
            }

            return null;
        }

        /// <summary>
        /// Finds the manifest entry whose assetPath matches exactly, including case, and returns
        /// its display name. Empty input, a missing manifest or list, no match and an empty name
        /// all return the empty string, never null.
        /// </summary>
        public string GetDisplayNameFromManifest(LibraryFolderManifest manifest, string assetPath)
        {
            if (string.IsNullOrEmpty(assetPath))
            {
                return string.Empty;
            }

            if (manifest == null || manifest.folderAssets == null)
            {
                return string.Empty;
            }

            // Entries are scanned in order and the first exact match decides the result; later
            // duplicates are never consulted.
            for (var i = 0; i < manifest.folderAssets.Count; i++)
            {
                var entry = manifest.folderAssets[i];
                if (entry == null)
                {
                    continue;
                }

                if (string.Equals(entry.assetPath, assetPath, StringComparison.Ordinal))
                {
                    // A matching entry with no display name returns the empty string rather than
                    // continuing to search for another match.
                    if (string.IsNullOrEmpty(entry.displayName))
                    {
                        return string.Empty;
                    }

                    return entry.displayName;
                }
            }

            return string.Empty;
        }
    }
}
