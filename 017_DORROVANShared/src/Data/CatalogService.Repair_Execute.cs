/*
 * Reconciles a catalog's folder manifest (the `_folders.json` content) with its asset manifest and
 * saves the result when anything changed. The main repair method first collects changes in
 * separate lists without touching the asset list: disallowed entries to drop and missing envelopes
 * to add. It also applies some fixes in place on the passed-in objects: root-folder UIDs on folder
 * assets, parent references on folders, and blank display names filled from envelope content. If
 * any list is non-empty it applies the removals and additions, saves through the library manager,
 * and invalidates the asset-manifest cache. It then reloads the asset manifest to compare
 * `_folders.json` versions and hands the updated manifest back to the data manager. The private
 * helpers fetch envelope bytes through the data manager, parse them with Newtonsoft.Json, and fall
 * back to "Asset" with the current UTC time whenever loading or parsing fails.
 */
#nullable enable
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using static DORROVAN.Shared.Data.EnvelopeUtility;
using DORROVAN.Shared.Logging;
using lanrovel.shared.CatalogsMgr.Models;
using Newtonsoft.Json;
using static DORROVAN.Shared.Data.EnvelopeUtility.EnvelopeBase;

// Disambiguate AssetInfo - use CatalogsMgr.Models version
using AssetInfo = lanrovel.shared.CatalogsMgr.Models.AssetInfo;

namespace DORROVAN.Shared.Data
{
    public partial class CatalogService
    {
        #region Repair

        /// <summary>
        /// Diagnose and repair `_folders.json` against the catalog's asset manifest.
        /// Rebuilds folder assets from `_assets.json` so newly uploaded files appear.
        /// </summary>
        public async Task<int> RepairGameProjectFolderManifestAsync(string catalogUid, string projectName, CatalogManifest assetManifest, LibraryFolderManifest folderManifest)
        {
            try
            {
                // A null or empty catalog UID, or a missing asset list, ends the repair with 0
                // before any object is touched; projectName is only used in log text.
                if (string.IsNullOrEmpty(catalogUid) || assetManifest?.OwnAssets == null)
                {
                    DLogger.LogWarning(this, "[CatalogSystem] Repair(with provided manifests): invalid inputs - catalogUid or assetManifest is null/empty");
                    return 0;
                }

                // Determine catalog type for manifest service using central helper (defaults to gameproject)
                string catalogType = m_DataManager?.TryGetCatalogTypeFromHeaders(catalogUid) ?? "gameproject";

                // If LibraryFolderManifest is null, create a new empty one (new project scenario)
                if (folderManifest == null)
                {
                    DLogger.Log(this, $"[CatalogSystem] Repair: Creating new LibraryFolderManifest for project '{projectName ?? catalogUid}' (catalogId: {catalogUid})");
                    // The new empty manifest is created before the dependency check, so a missing
                    // dependency still returns 0 without saving it.
                    folderManifest = new LibraryFolderManifest(catalogUid);
                }

                // Both managers are dereferenced later without null checks, so the repair stops
                // here with 0 when either is missing.
                if (m_DataManager == null || m_LibraryManager == null)
                {
                    DLogger.LogWarning(this, $"[CatalogSystem] Repair(with provided manifests): dependencies unavailable for {catalogUid}");
                    return 0;
                }

                // Build set of envelope paths already listed for this catalog
                var envelopePaths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                // The set holds only live paths. Entries from other catalogs and entries parked in
                // "__deleted__" are left out, and the deleted ones are handled separately when
                // additions are chosen.
                if (folderManifest.folderAssets != null)
                {
                    foreach (var fa in folderManifest.folderAssets)
                    {
                        if (fa == null) continue;
                        // An entry with an empty catalogUid counts as belonging to this catalog;
                        // only a non-empty, different UID excludes it.
                        if (!string.IsNullOrEmpty(fa.catalogUid) && !string.Equals(fa.catalogUid, catalogUid, StringComparison.OrdinalIgnoreCase)) continue;
                        if (string.Equals(fa.folderUid, "__deleted__", StringComparison.OrdinalIgnoreCase)) continue;
                        if (!string.IsNullOrEmpty(fa.assetPath))
                        {
                            envelopePaths.Add(fa.assetPath);
                        }
                    }
                }

                var removedList = new List<LibraryFolderAsset>();
                var addedList = new List<string>();

                // Remove any folder entries that violate env scoping
                if (folderManifest.folderAssets != null)
                {
                    // Entries rejected by IsAllowedManifestEnvelope are only queued here; they
                    // leave folderAssets after the no-change check, so the list stays intact when
                    // the method returns early.
                    foreach (var fa in folderManifest.folderAssets.ToList())
                    {
                        if (fa == null) continue;
                        if (!string.IsNullOrEmpty(fa.catalogUid) && !string.Equals(fa.catalogUid, catalogUid, StringComparison.OrdinalIgnoreCase)) continue;
                        var ap = fa.assetPath;
                        if (string.IsNullOrEmpty(ap)) continue;
                        if (!IsAllowedManifestEnvelope(ap))
                        {
                            removedList.Add(fa);
                        }
                    }
                }

                // Add any missing envelopes from asset manifest
                foreach (var asset in assetManifest.OwnAssets)
                {
                    // A null asset or empty path is skipped, and so is a path the envelope check
                    // would reject. A path that would be removed is therefore never re-added.
                    string? ap = asset?.AssetPath;
                    if (string.IsNullOrEmpty(ap)) continue;
                    if (!IsAllowedManifestEnvelope(ap)) continue;
                    
                    // The comparison ignores case because the set was built with
                    // OrdinalIgnoreCase, so "Deck.env" matches an existing "deck.env".
                    if (envelopePaths.Contains(ap)) continue;
                    // skip envelopes that are marked as deleted in folderAssets
                    var isDeleted = folderManifest.folderAssets != null && folderManifest.folderAssets.Any(fa => fa != null && (string.IsNullOrEmpty(fa.catalogUid) || string.Equals(fa.catalogUid, catalogUid, StringComparison.OrdinalIgnoreCase)) && string.Equals(fa.assetPath, ap, StringComparison.OrdinalIgnoreCase) && string.Equals(fa.folderUid, "__deleted__", StringComparison.OrdinalIgnoreCase));
                    if (isDeleted) continue;
                    addedList.Add(ap);
                }

                // If any existing folderAssets use the old __root__ directly (not prefixed), fix them
                var fixedFolderUids = new List<LibraryFolderAsset>();
                if (folderManifest.folderAssets != null)
                {
                    foreach (var fa in folderManifest.folderAssets)
                    {
                        if (fa == null) continue;
                        if (!string.IsNullOrEmpty(fa.catalogUid) && !string.Equals(fa.catalogUid, catalogUid, StringComparison.OrdinalIgnoreCase)) continue;
                        // Any folder UID ending in "__root__" is replaced in place with
                        // GetRootFolderUid's result, or an empty string when that is null. The
                        // change sits on the shared object and is saved only if the manifest is
                        // saved.
                        if (!string.IsNullOrEmpty(fa.folderUid) && fa.folderUid.EndsWith("__root__", StringComparison.OrdinalIgnoreCase))
                        {
                            var correctedRootUid = GetRootFolderUid(catalogUid);
                            fa.folderUid = correctedRootUid ?? string.Empty;
                            fixedFolderUids.Add(fa);
                        }
                    }
                }

                // Validate and fix folder hierarchy
                // A valid parent folder should exist in the manifest or be the root folder
                var invalidFolders = new List<LibraryFolderDefinition>();
                var fixedFolders = new List<LibraryFolderDefinition>();
                if (folderManifest.folders != null)
                {
                    // The root UID is computed once and used both as a known parent and as the
                    // replacement value in all three fix branches below.
                    var correctedRootUidForHierarchy = GetRootFolderUid(catalogUid) ?? string.Empty;
                    // The UID set is built before the loop, so folders removed in this pass still
                    // count as existing parents for later checks in the same pass.
                    var folderUids = new HashSet<string>(folderManifest.folders.Select(f => f.folderUid).Where(u => !string.IsNullOrEmpty(u)));
                    // Always include root folders
                    folderUids.Add(correctedRootUidForHierarchy);
                    
                    // Fix folders with parentFolderUid set to catalog UID (should be the root folder UID)
                    foreach (var folder in folderManifest.folders.ToList())
                    {
                        // The branches are tried in order: parent equals the catalog UID, then the
                        // prefixed-but-different root UID, then a parent missing from the set.
                        // Only the last branch removes a folder; the other two and the
                        // empty-parent case rewrite the parent to the root.
                        if (folder == null) continue;
                        
                        if (!string.IsNullOrEmpty(folder.parentFolderUid))
                        {
                            // Check if parentFolderUid is the catalog UID - this is wrong, should be the root folder UID
                            if (folder.parentFolderUid == catalogUid)
                            {
                                DLogger.LogWarning(this, $"[CatalogSystem] Repair: FIXING folder '{folder.name}' - parentFolderUid was catalog UID '{catalogUid}', changing to root folder UID '{correctedRootUidForHierarchy}'");
                                folder.parentFolderUid = correctedRootUidForHierarchy;
                                fixedFolders.Add(folder);
                            }
                            // Check if parentFolderUid matches the root folder pattern but is wrong (e.g., different catalog UID)
                            else if (folder.parentFolderUid.StartsWith("DORROVAN-") && folder.parentFolderUid != correctedRootUidForHierarchy)
                            {
                                // This looks like a root folder UID but references the wrong catalog - fix it
                                DLogger.LogWarning(this, $"[CatalogSystem] Repair: FIXING folder '{folder.name}' - parentFolderUid was wrong root folder UID '{folder.parentFolderUid}', changing to correct root folder UID '{correctedRootUidForHierarchy}'");
                                folder.parentFolderUid = correctedRootUidForHierarchy;
                                fixedFolders.Add(folder);
                            }
                            else if (!folderUids.Contains(folder.parentFolderUid))
                            {
                                // Parent doesn't exist - this is actually invalid, remove it
                                DLogger.LogWarning(this, $"[CatalogSystem] Repair: REMOVING folder '{folder.name}' - invalid parentFolderUid '{folder.parentFolderUid}' (parent folder does not exist)");
                                // Removal is deferred to after the loop; the loop runs over a
                                // ToList copy, so it would not break if that changed.
                                invalidFolders.Add(folder);
                            }
                        }
                        else
                        {
                            // parentFolderUid is null or empty - this is a root-level folder
                            // PRESERVE the folder, set parentFolderUid to root folder UID
                            DLogger.LogWarning(this, $"[CatalogSystem] Repair: FIXING folder '{folder.name}' (UID: {folder.folderUid}) - parentFolderUid was null/empty, setting to root folder UID '{correctedRootUidForHierarchy}' (PRESERVING folder, not deleting)");
                            // An empty parent means a top-level folder, which is kept and attached
                            // to the root rather than dropped.
                            folder.parentFolderUid = correctedRootUidForHierarchy;
                            fixedFolders.Add(folder);
                        }
                    }

                    // Remove invalid folders
                    foreach (var invalid in invalidFolders)
                    {
                        folderManifest.folders.Remove(invalid);
                    }
                }

                // Enrich displayName from envelope content for entries with null/empty names
                var updated = await EnrichBlankDisplayNamesAsync(catalogUid, folderManifest);
                
                // Display-name enrichment alone is enough to trigger a save. Names already written
                // by EnrichBlankDisplayNamesAsync stay on the objects even if the method returns 0
                // here.
                var hasChanges = removedList.Count > 0 || addedList.Count > 0 || fixedFolderUids.Count > 0 || invalidFolders.Count > 0 || fixedFolders.Count > 0 || updated.Count > 0;
                if (!hasChanges)
                {
                    DLogger.LogWarning(this, $"[CatalogSystem] Repair(with provided manifests): '{projectName ?? catalogUid}' is consistent (no changes)");
                    return 0;
                }

                // Remove invalid entries
                if (folderManifest.folderAssets != null)
                {
                    // The removals queued earlier are applied only now, after it is known the
                    // manifest will be saved.
                    foreach (var r in removedList) folderManifest.folderAssets.Remove(r);
                }

                // Add newly discovered envelopes (using passed envelopes for metadata, createdAt Unix seconds)
                if (folderManifest.folderAssets == null) folderManifest.folderAssets = new List<LibraryFolderAsset>();

                // Get envelope metadata for new entries
                DLogger.Log(this, $"[CatalogSystem] Repair: Loading envelope metadata for {addedList.Count} missing envelopes");
                // Metadata is fetched once per added path, one at a time; with nothing added, the
                // helper returns an empty dictionary without any requests.
                var envelopeMetadata = await GetEnvelopesMetadataAsync(catalogUid, addedList);

                // Get proper root folder UID for this catalog
                var rootFolderUid = GetRootFolderUid(catalogUid) ?? string.Empty;

                foreach (var ep in addedList)
                {
                    // GetEnvelopesMetadataAsync stores an entry for every path in addedList, so
                    // the inline fallback only applies if a key is missing.
                    var (assetType, createdAt) = envelopeMetadata.ContainsKey(ep) ? envelopeMetadata[ep] : ("Asset", DateTime.UtcNow);
                    // Every new entry goes into the catalog's root folder, and its displayName
                    // starts empty so the enrichment pass below fills it.
                    var newFa = new LibraryFolderAsset(rootFolderUid, assetType, catalogUid, ep)
                    {
                        AddedAt = createdAt,
                        displayName = string.Empty
                    };
                    folderManifest.folderAssets.Add(newFa);
                    DLogger.Log(this, $"[CatalogSystem] Repair: Added '{ep}' with assetType='{assetType}', createdAt={createdAt:yyyy-MM-dd HH:mm:ss}");
                }
                // This second pass fills names for the entries just added. Its result is discarded
                // because the save decision has already been made.
                await EnrichBlankDisplayNamesAsync(catalogUid, folderManifest);

                // Update metadata
                folderManifest.ModifiedAt = DateTime.UtcNow;

                // Get _folders.json version before save for verification
                int preFoldersVersion = GetFoldersJsonVersionFromManifest(assetManifest);
                
                // Save the updated folder manifest using LibraryManagerService
                await m_LibraryManager.SaveFolderManifestAsync(catalogUid, folderManifest, catalogType);
                
                // Invalidate asset manifest cache so fresh version is loaded on next startup
                InvalidateAssetManifestCache(catalogUid);
                
                // Wait a moment for upload to complete, then reload catalog from server
                await Task.Delay(500); // Brief delay for upload completion
                
                var updatedAssetManifest = await m_DataManager.GetAssetsManifestAsync(catalogUid, "gameproject");
                // If the reload returns null, the post version equals the pre version, and the
                // check below takes its warning branch.
                int postFoldersVersion = updatedAssetManifest != null ? GetFoldersJsonVersionFromManifest(updatedAssetManifest) : preFoldersVersion;
                
                // Only a strict increase counts as success. Equal versions also land in the
                // warning branch; for example, pre 4 and post 4 logs as decreased.
                if (postFoldersVersion > preFoldersVersion)
                {
                    DLogger.Log(this, $"[CatalogSystem] Repair: _folders.json version increased from {preFoldersVersion} to {postFoldersVersion}");
                }
                else
                {
                    DLogger.LogWarning(this, $"[CatalogSystem] Repair: ERROR - _folders.json version decreased from {preFoldersVersion} to {postFoldersVersion}");
                }
                
                // The in-memory manifest is handed to the data manager whatever the version check
                // found.
                m_DataManager.ApplyUpdatedFolderManifest(catalogUid, folderManifest);

                // Log what was changed
                if (removedList.Count > 0)
                {
                    var sb = new StringBuilder();
                    sb.AppendLine($"[CatalogSystem] Repair: '{projectName ?? catalogUid}' REMOVED disallowed entries:");
                    foreach (var r in removedList) sb.AppendLine($"  - {r.assetPath}");
                    DLogger.LogWarning(this, sb.ToString());
                }
                if (addedList.Count > 0)
                {
                    var sb = new StringBuilder();
                    sb.AppendLine($"[CatalogSystem] Repair: '{projectName ?? catalogUid}' ADDED missing envelopes:");
                    foreach (var ep in addedList) sb.AppendLine($"  - {ep}");
                    DLogger.LogWarning(this, sb.ToString());
                }
                if (fixedFolderUids.Count > 0)
                {
                    var sb = new StringBuilder();
                    sb.AppendLine($"[CatalogSystem] Repair: '{projectName ?? catalogUid}' FIXED bad folder UIDs (old __root__ -> new -root pattern):");
                    foreach (var fa in fixedFolderUids) sb.AppendLine($"  - {fa.assetPath} (folderUid: {fa.folderUid})");
                    DLogger.LogWarning(this, sb.ToString());
                }
                if (invalidFolders.Count > 0)
                {
                    var sb = new StringBuilder();
                    sb.AppendLine($"[CatalogSystem] Repair(with provided manifests): '{projectName ?? catalogUid}' REMOVED folders with invalid parent references:");
                    foreach (var folder in invalidFolders) sb.AppendLine($"  - '{folder.name}' (UID: {folder.folderUid}, invalid parentFolderUid: '{folder.parentFolderUid}')");
                    DLogger.LogWarning(this, sb.ToString());
                }
                if (fixedFolders.Count > 0)
                {
                    var sb = new StringBuilder();
                    sb.AppendLine($"[CatalogSystem] Repair(with provided manifests): '{projectName ?? catalogUid}' FIXED folders with catalog UID as parent:");
                    foreach (var folder in fixedFolders) sb.AppendLine($"  - '{folder.name}' (UID: {folder.folderUid}, parentFolderUid changed from '{catalogUid}' to null)");
                    DLogger.LogWarning(this, sb.ToString());
                }

                // The count covers removals, additions, root-UID fixes, removed folders and
                // re-parented folders. For example, 1 removed, 2 added and 1 re-parented returns
                // 4; enrichment counts are not included.
                return removedList.Count + addedList.Count + fixedFolderUids.Count + invalidFolders.Count + fixedFolders.Count;
            }
            catch (Exception ex)
            {
                // An exception at any step returns 0, including after the save or after in-place
                // changes, so 0 does not by itself mean nothing was modified.
                DLogger.LogWarning(this, $"[CatalogSystem] Repair(with provided manifests) exception for '{projectName ?? catalogUid}': {ex.Message}");
                return 0;
            }
        }

        /// <summary>
        /// Loads envelope metadata from envelope content and returns (assetType, createdAt).
        /// </summary>
        private async Task<(string assetType, DateTime createdAt)> GetEnvelopeMetadataAsync(string catalogUid, string envelopePath)
        {
            // Every failure path returns the same fallback pair, ("Asset", current UTC time), so
            // callers never get null.
            try
            {
                if (m_DataManager == null)
                {
                    DLogger.LogWarning(this, "[CatalogSystem] GetEnvelopeMetadataAsync: DataManager not available");
                    return ("Asset", DateTime.UtcNow);
                }

                // ConfigureAwait(false) lets the rest of this method continue off the calling
                // context.
                var bytes = await m_DataManager.RequestBytesAndWaitAsync(catalogUid, envelopePath, RequestPriority.Medium).ConfigureAwait(false);
                if (bytes == null || bytes.Length == 0)
                {
                    DLogger.LogWarning(this, $"[CatalogSystem] GetEnvelopeMetadataAsync: Failed to load envelope '{envelopePath}'");
                    return ("Asset", DateTime.UtcNow);
                }

                string jsonText = System.Text.Encoding.UTF8.GetString(bytes);
                // Malformed JSON makes Newtonsoft.Json throw, which the outer catch turns into the
                // fallback pair.
                var envelope = Newtonsoft.Json.JsonConvert.DeserializeObject<DORROVAN.Shared.Data.EnvelopeUtility.GenericEnvelope>(jsonText);
                if (envelope == null)
                {
                    DLogger.LogWarning(this, $"[CatalogSystem] GetEnvelopeMetadataAsync: Failed to parse envelope '{envelopePath}'");
                    return ("Asset", DateTime.UtcNow);
                }

                // Determine asset type from filetype
                var assetType = MapFiletypeToAssetType(envelope.filetype);

                // Parse createdAt as Unix timestamp (seconds since January 1, 1970)
                // The .env file stores createdAt as Unix seconds (e.g., 1764435416)
                var createdAt = DateTime.UtcNow;
                try
                {
                    // envelope.createdAt is parsed as long from JSON (Unix seconds)
                    // Convert to DateTime using Unix epoch
                    createdAt = DateTimeOffset.FromUnixTimeSeconds(envelope.createdAt).UtcDateTime;
                }
                catch
                {
                    DLogger.LogWarning(this, $"[CatalogSystem] GetEnvelopeMetadataAsync: Failed to parse createdAt timestamp for '{envelopePath}', using current time");
                }

                return (assetType, createdAt);
            }
            catch (Exception ex)
            {
                DLogger.LogWarning(this, $"[CatalogSystem] GetEnvelopeMetadataAsync exception for '{envelopePath}': {ex.Message}");
                return ("Asset", DateTime.UtcNow);
            }
        }

        /// <summary>
        /// Maps envelope filetype to folder asset type.
        /// </summary>
        private string MapFiletypeToAssetType(string? filetype)
        {
            // A null or empty filetype maps to the generic "Asset" type.
            if (string.IsNullOrEmpty(filetype))
                return "Asset";

            // Matching ignores case through ToLowerInvariant, so "IMAGE" and "image" both give
            // "Image". An unlisted value such as "video" falls through to "Asset".
            switch (filetype.ToLowerInvariant())
            {
                case "cardtemplate": return "CardTemplate";
                case "deckcomposer": return "DeckComposer";
                case "deckrelease": return "DeckRelease";
                case "image": return "Image";
                case "symbol": return "Symbol";
                case "playfield": return "Playfield";
                case "html": return "HTML";
                default: return "Asset";
            }
        }

        /// <summary>
        /// Resolves metadata for each path sequentially, awaiting one request before starting the
        /// next. A duplicate path overwrites its earlier entry, and a null or empty list returns an
        /// empty dictionary without calling the data manager.
        /// </summary>
        private async Task<Dictionary<string, (string assetType, DateTime createdAt)>> GetEnvelopesMetadataAsync(string catalogUid, List<string> envelopePaths)
        {
            var result = new Dictionary<string, (string assetType, DateTime createdAt)>();
            if (envelopePaths == null || envelopePaths.Count == 0)
            {
                return result;
            }

            foreach (var path in envelopePaths)
            {
                var metadata = await GetEnvelopeMetadataAsync(catalogUid, path);
                result[path] = metadata;
            }

            return result;
        }

        /// <summary>
        /// Fills empty displayName values on live entries of this catalog from each envelope's name
        /// field. It writes directly to the manifest's entries and returns the (path, name) pairs
        /// it changed.
        /// </summary>
        private async Task<List<(string assetPath, string displayName)>> EnrichBlankDisplayNamesAsync(string catalogUid, LibraryFolderManifest folderManifest)
        {
            var updated = new List<(string assetPath, string displayName)>();
            try
            {
                // Invalid input or a missing data manager returns the empty list, which the repair
                // treats as "no names changed".
                if (string.IsNullOrEmpty(catalogUid) || folderManifest?.folderAssets == null) return updated;
                
                if (m_DataManager == null) return updated;
                
                foreach (var fa in folderManifest.folderAssets)
                {
                    if (fa == null) continue;
                    if (!string.IsNullOrEmpty(fa.catalogUid) && !string.Equals(fa.catalogUid, catalogUid, StringComparison.OrdinalIgnoreCase)) continue;
                    // Entries in "__deleted__" are skipped, so their names stay blank.
                    if (string.Equals(fa.folderUid, "__deleted__", StringComparison.OrdinalIgnoreCase)) continue;
                    
                    var name = fa.displayName;
                    if (!string.IsNullOrEmpty(name)) continue;
                    var ap = fa.assetPath;
                    if (string.IsNullOrEmpty(ap)) continue;
                    // Only the listed envelope types are fetched; other asset paths keep their
                    // empty names.
                    if (!EnvelopePaths.IsEnvelopeFile(ap, EnvelopeType.CardTemplate, EnvelopeType.DeckComposer, EnvelopeType.DeckRelease, EnvelopeType.Playfield, EnvelopeType.Html)) continue;
                    
                    try
                    {
                        var bytes = await m_DataManager.RequestBytesAndWaitAsync(catalogUid, ap, RequestPriority.Medium).ConfigureAwait(false);
                        // An unreadable envelope, or one with no name, leaves the entry unchanged
                        // and moves on to the next.
                        if (bytes == null || bytes.Length == 0) continue;
                        var jsonText = System.Text.Encoding.UTF8.GetString(bytes);
                        var envelope = JsonConvert.DeserializeObject<DORROVAN.Shared.Data.EnvelopeUtility.GenericEnvelope>(jsonText);
                        var envelopeName = envelope?.name;
                        if (string.IsNullOrEmpty(envelopeName)) continue;
                        fa.displayName = envelopeName;
                        updated.Add((ap, envelopeName));
                    }
                    catch (Exception ex)
                    {
                        // A failure on one envelope is logged and skipped, so one bad file does
                        // not stop the rest from being enriched.
                        DLogger.LogWarning(this, $"[CatalogSystem] EnrichBlankDisplayNamesAsync: Failed to load envelope '{ap}': {ex.Message}");
                    }
                }
                
                if (updated.Count > 0)
                {
                    // ModifiedAt is bumped only when at least one name was written.
                    folderManifest.ModifiedAt = DateTime.UtcNow;
                }
                
                return updated;
            }
            catch (Exception)
            {
                // An unexpected exception returns whatever names were filled before it, so the
                // list can be partial.
                return updated;
            }
        }

        /// <summary>
        /// Invalidate both RAM and disk cache for asset manifest to ensure fresh version loads on next startup.
        /// </summary>
        private async void InvalidateAssetManifestCache(string catalogUid)
        {
            // This method is async void, so exceptions cannot reach the caller; this catch logs
            // them instead.
            try
            {
                if (m_DataManager != null)
                {
                    await m_DataManager.InvalidateAssetManifestCache(catalogUid);
                    DLogger.Log(this, $"[CatalogSystem] Invalidated both RAM and disk cache for asset manifest {catalogUid}");
                }
            }
            catch (Exception ex)
            {
                DLogger.LogError(this, $"[CatalogSystem] Failed to invalidate asset manifest cache for {catalogUid}: {ex.Message}");
            }
        }

        /// <summary>
        /// Get _folders.json version from asset manifest (authoritative server version).
        /// Returns -1 if not found.
        /// </summary>
        private int GetFoldersJsonVersionFromManifest(CatalogManifest manifest)
        {
            try
            {
                // -1 means "no version known" for a null manifest or asset list, a missing entry,
                // or a null Version.
                if (manifest?.OwnAssets == null)
                    return -1;
                
                // The first entry whose path equals "_folders.json", ignoring case, is used; later
                // duplicates are ignored. For example, an entry "_FOLDERS.JSON" with Version 7
                // returns 7.
                var foldersAsset = manifest.OwnAssets.FirstOrDefault(a => 
                    string.Equals(a?.AssetPath, "_folders.json", StringComparison.OrdinalIgnoreCase));
                
                return foldersAsset?.Version ?? -1;
            }
            catch (Exception ex)
            {
                DLogger.LogError(this, $"[CatalogSystem] Failed to get _folders.json version from manifest: {ex.Message}");
                return -1;
            }
        }

        #endregion
    }
}
