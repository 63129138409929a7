/*
 * Manages a catalog's folder tree and the assignment of assets to folders, all held in one
 * per-catalog folder manifest read from and written back as "_folders.json". Each mutating method
 * follows the same sequence: load the manifest through GetFolderManifestAsync, validate, change
 * the in-memory objects, then persist with SaveFolderManifestAsync. On failure these methods log
 * and return null, false or -1 instead of throwing. Soft deletion parks assignments in a shared
 * "__deleted__" folder and records where each came from in originalFolderUid, and
 * MoveAssetToFolderAsync clears that record when an asset is moved anywhere else. Manifest reads
 * go through the library data manager when one exists and otherwise straight to the assets API.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using DORROVAN.Shared.Data.Cache;
using DORROVAN.Shared.Logging;
using lanrovel.client.CatalogsMgr;
using lanrovel.shared.CatalogsMgr.Models;
using Newtonsoft.Json;

namespace DORROVAN.Shared.Data
{
    // Partial class for CatalogService - Folder Management and Folder Manifest operations
    // Handles creation, deletion, and movement of folders, and folder manifest loading
    public partial class CatalogService
    {
        #region Folder Management

        /// <summary>
        /// Create a new folder in the catalog's folder manifest
        /// </summary>
        public async Task<string> CreateFolderAsync(string catalogUid, string catalogType, string folderName, string parentFolderUid = null, string description = null)
        {
            try
            {
                // A null name also fails here, and the method returns null just as it does for a
                // missing manifest, a failed save or an exception, so callers cannot tell these
                // cases apart from the result.
                if (string.IsNullOrEmpty(folderName))
                {
                    DLogger.LogError(this, "[CatalogService] CreateFolderAsync: Cannot create folder with empty name");
                    return null;
                }

                // Load current manifest
                var manifest = await GetFolderManifestAsync(catalogUid, catalogType).ConfigureAwait(false);
                // No folder can be added without a manifest, and the method does not create an
                // empty manifest to save in its place.
                if (manifest == null)
                {
                    DLogger.LogError(this, $"[CatalogService] CreateFolderAsync: FolderManifest not available for {catalogUid}");
                    return null;
                }

                // Validate and get unique folder name
                string validatedName = ValidateAndGenerateUniqueName(manifest, folderName);
                // ValidateAndGenerateUniqueName may return a different name from the one
                // requested; that difference is only logged, and the returned name is what gets
                // stored.
                if (validatedName != folderName)
                {
                    DLogger.Log(this, $"[CatalogService] CreateFolderAsync: Generated unique name '{validatedName}' (requested '{folderName}')");
                }

                // Create new folder
                var newFolder = new LibraryFolderDefinition(validatedName, parentFolderUid ?? string.Empty)
                {
                    Description = description ?? "",
                };

                // The folder is added to the loaded manifest object before the save; a failed save
                // does not take it back out of that object.
                manifest.folders.Add(newFolder);

                // Save
                if (await SaveFolderManifestAsync(catalogUid, manifest, catalogType).ConfigureAwait(false))
                {
                    // The log shows the requested name, which may differ from the stored
                    // validatedName.
                    DLogger.Log(this, $"[CatalogService] Created folder '{folderName}' with UID {newFolder.FolderUid}");
                    return newFolder.FolderUid;
                }
                else
                {
                    DLogger.LogError(this, $"[CatalogService] CreateFolderAsync: Failed to save manifest after creating folder '{folderName}'");
                }

                // Reached only when SaveFolderManifestAsync returned false.
                return null;
            }
            catch (Exception ex)
            {
                DLogger.LogError(this, $"[CatalogService] CreateFolderAsync error for '{folderName}': {ex.Message}");
                return null;
            }
        }

        /// <summary>
        /// Delete a folder from the catalog's folder manifest
        /// Optionally moves contents to another folder
        /// </summary>
        public async Task<bool> DeleteFolderAsync(string catalogUid, string catalogType, string folderUid, string moveContentsToFolderUid = null)
        {
            try
            {
                var manifest = await GetFolderManifestAsync(catalogUid, catalogType).ConfigureAwait(false);
                if (manifest == null)
                {
                    DLogger.LogError(this, $"[CatalogService] DeleteFolderAsync: No folder manifest for {catalogUid}");
                    return false;
                }

                // Find the folder
                var folder = manifest.folders.FirstOrDefault(f => f.FolderUid == folderUid);
                // The lookup matches FolderUid exactly, so a null or unknown UID ends here with
                // false.
                if (folder == null)
                {
                    DLogger.LogError(this, $"[CatalogService] DeleteFolderAsync: Folder {folderUid} not found");
                    return false;
                }

                // Get child folders and assets
                var childFolders = manifest.folders.Where(f => f.ParentFolderUid == folderUid).ToList();
                // Both queries are copied with ToList so the Remove calls below do not modify the
                // sequence being enumerated, and the counts logged at the end describe the state
                // before deletion.
                var folderAssets = manifest.folderAssets.Where(fa => fa.folderUid == folderUid).ToList();

                // Handle content movement
                foreach (var childFolder in childFolders)
                {
                    // Direct children move to the given target, or otherwise up to the deleted
                    // folder's own parent. For example, deleting B under A with no target leaves
                    // B's children under A; grandchildren keep their parent, so whole subtrees
                    // move with them.
                    childFolder.ParentFolderUid = !string.IsNullOrEmpty(moveContentsToFolderUid)
                        ? moveContentsToFolderUid
                        : folder.ParentFolderUid;
                    childFolder.ModifiedAt = DateTime.UtcNow;
                }

                foreach (var folderAsset in folderAssets)
                {
                    // With a target, each assignment is repointed and its AddedAt reset. Without
                    // one, only the assignment record is removed; nothing here touches the asset
                    // itself.
                    if (!string.IsNullOrEmpty(moveContentsToFolderUid))
                    {
                        folderAsset.folderUid = moveContentsToFolderUid;
                        folderAsset.AddedAt = DateTime.UtcNow;
                    }
                    else
                    {
                        // Remove assignment if deleting folder and not moving contents
                        manifest.folderAssets.Remove(folderAsset);
                    }
                }

                // Remove the folder
                manifest.folders.Remove(folder);

                // Save
                bool success = await SaveFolderManifestAsync(catalogUid, manifest, catalogType).ConfigureAwait(false);
                if (success)
                {
                    // folderAssets.Count is taken from the snapshot, so it also counts assignments
                    // that were removed instead of moved.
                    DLogger.Log(this, $"[CatalogService] Deleted folder '{folder.Name}' ({childFolders.Count} child folders, {folderAssets.Count} assets)");
                }
                else
                {
                    DLogger.LogError(this, "[CatalogService] DeleteFolderAsync: Failed to save manifest after deletion");
                }

                // A false result means the manifest was not saved, although the in-memory objects
                // have already been changed.
                return success;
            }
            catch (Exception ex)
            {
                DLogger.LogError(this, $"[CatalogService] DeleteFolderAsync error for folder {folderUid}: {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// "Delete" = move the listed assets into the shared __deleted__ bin
        /// (preserving originalFolderUid so they can be restored later).
        /// Folder membership lives in the per-catalog _folders.json manifest,
        /// not in the asset itself.
        /// Returns the number of assets moved (0 = nothing matched / no
        /// assets given, -1 = error).
        /// </summary>
        public async Task<int> SoftDeleteAssetsAsync(string catalogUid, string catalogType, IReadOnlyCollection<string> assetPaths)
        {
            // An empty request returns 0 without loading the manifest, the same result as "nothing
            // matched".
            if (assetPaths == null || assetPaths.Count == 0) return 0;
            try
            {
                var manifest = await GetFolderManifestAsync(catalogUid, catalogType).ConfigureAwait(false);
                // -1 separates "no manifest" from 0, which means nothing was moved.
                if (manifest?.folderAssets == null)
                {
                    DLogger.LogError(this, $"[CatalogService] SoftDeleteAssetsAsync: No folder manifest for {catalogUid}");
                    return -1;
                }
                // HashSet uses the default string comparer, so paths must match exactly, including
                // case.
                var wanted = new HashSet<string>(assetPaths);
                // Assignments already in the bin are skipped so a second soft delete does not
                // overwrite originalFolderUid with "__deleted__". For example, an asset in F
                // trashed twice keeps originalFolderUid F.
                var targets = manifest.folderAssets
                    .Where(fa => fa != null && wanted.Contains(fa.assetPath) && fa.folderUid != "__deleted__")
                    .ToList();
                // Returning here skips both the save and the creation of the bin folder
                // definition.
                if (targets.Count == 0) return 0; // asset not in this manifest

                // Ensure the bin folder definition exists, then move each
                // assignment there, stamping the folder it came from.
                EnsureDeletedFolderDefinition(manifest);
                foreach (var fa in targets)
                {
                    fa.originalFolderUid = fa.folderUid;
                    fa.folderUid = "__deleted__";
                }
                // Only the manifest timestamp is updated here; the moved assignments keep their
                // AddedAt values.
                manifest.ModifiedAt = DateTime.UtcNow;

                // Failure here returns -1 even though the in-memory assignments already point at
                // the bin.
                if (!await SaveFolderManifestAsync(catalogUid, manifest, catalogType).ConfigureAwait(false))
                {
                    DLogger.LogError(this, $"[CatalogService] SoftDeleteAssetsAsync: Failed to save manifest after trashing {targets.Count} assets");
                    return -1;
                }
                DLogger.Log(this, $"[CatalogService] Soft-deleted {targets.Count} asset(s) in {catalogUid}");
                return targets.Count;
            }
            catch (Exception ex)
            {
                DLogger.LogError(this, $"[CatalogService] SoftDeleteAssetsAsync error: {ex.Message}");
                return -1;
            }
        }

        /// <summary>
        /// Idempotently add the shared "Deleted Items" bin folder to a manifest.
        /// </summary>
        public static void EnsureDeletedFolderDefinition(LibraryFolderManifest manifest)
        {
            // Creates the folder list when it is null so the check and Add below can run.
            if (manifest.folders == null) manifest.folders = new List<LibraryFolderDefinition>();
            // Checking by UID makes repeat calls add nothing. The bin sits at the top level with
            // an empty ParentFolderUid.
            if (!manifest.folders.Any(f => f.FolderUid == "__deleted__"))
            {
                manifest.folders.Add(new LibraryFolderDefinition
                {
                    FolderUid = "__deleted__",
                    Name = "Deleted Items",
                    ParentFolderUid = string.Empty,
                    CreatedAt = DateTime.UtcNow,
                });
            }
        }

        /// <summary>
        /// Move folder to another folder
        /// </summary>
        public async Task<bool> MoveFolderToFolderAsync(string catalogUid, string catalogType, string folderUid, string targetParentFolderUid)
        {
            // A null or empty target is normalized before the manifest loads, becoming
            // GetRootFolderUid's result or an empty string when that returns null.
            try
            {
                // An empty target means the catalog's root folder
                string normalizedTargetUid = !string.IsNullOrEmpty(targetParentFolderUid)
                    ? targetParentFolderUid
                    : (GetRootFolderUid(catalogUid) ?? string.Empty);

                // Load current manifest
                var manifest = await GetFolderManifestAsync(catalogUid, catalogType).ConfigureAwait(false);
                if (manifest == null)
                {
                    DLogger.LogError(this, $"[CatalogService] MoveFolderToFolderAsync: Failed to load folder manifest for {catalogUid}");
                    return false;
                }

                // Find folder
                var folder = manifest.folders.FirstOrDefault(f => f.FolderUid == folderUid);
                // Missing source folders fail before any target checks run.
                if (folder == null)
                {
                    DLogger.LogError(this, $"[CatalogService] MoveFolderToFolderAsync: Folder {folderUid} not found");
                    return false;
                }

                // Only validate target for non-root folders
                if (!IsRootFolderId(normalizedTargetUid))
                {
                    // Validate target folder
                    var targetFolder = manifest.folders.FirstOrDefault(f => f.FolderUid == normalizedTargetUid);
                    // Reached only when IsRootFolderId rejects the normalized UID, so root targets
                    // skip this existence check and the cycle check below.
                    if (targetFolder == null)
                    {
                        DLogger.LogError(this, $"[CatalogService] MoveFolderToFolderAsync: Target folder {normalizedTargetUid} not found");
                        return false;
                    }

                    // Prevent circular references
                    if (normalizedTargetUid == folderUid || IsDescendantOf(manifest, normalizedTargetUid, folderUid))
                    {
                        // Example: C's parent is B and B's parent is A. Moving A into C fails
                        // because IsDescendantOf(C, A) walks C to B and finds A as B's parent;
                        // moving A into A fails on the equality test.
                        DLogger.LogError(this, $"[CatalogService] MoveFolderToFolderAsync: Cannot move folder into itself or its descendants");
                        return false;
                    }
                }

                // Prevent duplicate folder names in the target location
                if (manifest.folders.Any(f => f.Name == folder.Name && f.ParentFolderUid == normalizedTargetUid && f.FolderUid != folderUid))
                {
                    // Names compare exactly, and the moved folder is excluded so it does not
                    // conflict with itself. This check also runs for root targets, and it fails
                    // with a warning rather than renaming the folder.
                    DLogger.LogWarning(this, $"[CatalogService] MoveFolderToFolderAsync: Folder '{folder.Name}' already exists in target location");
                    return false;
                }

                // Update parent folder
                string oldParentUid = folder.ParentFolderUid;
                // The old parent is captured first only so the log can report where the folder
                // came from.
                folder.ParentFolderUid = normalizedTargetUid;
                folder.ModifiedAt = DateTime.UtcNow;

                // Save manifest
                bool success = await SaveFolderManifestAsync(catalogUid, manifest, catalogType).ConfigureAwait(false);
                if (success)
                {
                    DLogger.Log(this, $"[CatalogService] Moved folder '{folder.Name}' from {oldParentUid ?? "null"} to {normalizedTargetUid}");
                }
                else
                {
                    DLogger.LogError(this, $"[CatalogService] MoveFolderToFolderAsync: Failed to save manifest after move");
                }

                return success;
            }
            catch (Exception ex)
            {
                DLogger.LogError(this, $"[CatalogService] MoveFolderToFolderAsync error: {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// Move asset to folder
        /// </summary>
        public async Task<bool> MoveAssetToFolderAsync(string catalogUid, string catalogType, List<string> assetPaths, string targetFolderUid)
        {
            // An empty list counts as success without loading the manifest, unlike
            // SoftDeleteAssetsAsync, which reports 0.
            if (assetPaths == null || assetPaths.Count == 0)
            {
                return true; // Nothing to move
            }

            try
            {
                // Load current manifest
                var manifest = await GetFolderManifestAsync(catalogUid, catalogType).ConfigureAwait(false);
                if (manifest == null)
                {
                    DLogger.LogError(this, $"[CatalogService] MoveAssetToFolderAsync: No folder manifest for {catalogUid}");
                    return false;
                }

                // Normalize root folder UIDs - map any root-* UID to the catalog's root folder
                bool targetIsRoot = !string.IsNullOrEmpty(targetFolderUid) && targetFolderUid.StartsWith("root-");
                // Any UID with the "root-" prefix is replaced with this catalog's root UID. For
                // example, "root-xyz" becomes GetRootFolderUid(catalogUid), or "" when that
                // returns null.
                if (targetIsRoot)
                {
                    targetFolderUid = GetRootFolderUid(catalogUid) ?? string.Empty;
                }

                // Validate target folder exists (unless empty or root)
                if (!string.IsNullOrEmpty(targetFolderUid) && !targetIsRoot)
                {
                    // Validation is skipped for root and empty targets. A null folders list makes
                    // the lookup null, so the move fails.
                    var targetFolder = manifest.folders?.FirstOrDefault(f => f.FolderUid == targetFolderUid);
                    if (targetFolder == null)
                    {
                        DLogger.LogError(this, $"[CatalogService] MoveAssetToFolderAsync: Target folder {targetFolderUid} not found");
                        return false;
                    }
                }
                // If targetFolderUid is empty/null, use the catalog's root folder
                string finalTargetUid = !string.IsNullOrEmpty(targetFolderUid) ? targetFolderUid : (GetRootFolderUid(catalogUid) ?? string.Empty);

                // Move each asset
                int movedCount = 0;
                int createdCount = 0;
                // Each path matches the first assignment with the same assetPath whose catalogUid
                // is empty or equal to this catalog, ignoring case. A path with no match gets a
                // new assignment instead.
                foreach (var assetPath in assetPaths)
                {
                    // Find existing folder assignment - handle null catalogUid in legacy assignments
                    var folderAsset = manifest.folderAssets.FirstOrDefault(fa =>
                        fa.assetPath == assetPath && (string.IsNullOrEmpty(fa.catalogUid) || string.Equals(fa.catalogUid, catalogUid, StringComparison.OrdinalIgnoreCase)));

                    if (folderAsset != null)
                    {
                        // Update existing assignment
                        folderAsset.folderUid = finalTargetUid;
                        // AddedAt is reset on every move, even when the target is the asset's
                        // current folder.
                        folderAsset.AddedAt = DateTime.UtcNow;

                        // Clear originalFolderUid unless holding in __deleted__
                        if (finalTargetUid != "__deleted__")
                        {
                            // Moving out of the bin drops the origin record. Moving into
                            // "__deleted__" here keeps any existing originalFolderUid but does not
                            // set one, which only SoftDeleteAssetsAsync does.
                            folderAsset.originalFolderUid = null;
                        }
                        movedCount++;
                    }
                    else
                    {
                        // Create missing assignment for legacy assets
                        var createdAsset = CreateFolderAsset(manifest, catalogUid, assetPath, "Asset", finalTargetUid);
                        // CreateFolderAsset returns null for paths that are neither "folder:"
                        // entries nor ".file" files. Such paths are neither counted nor reported,
                        // and the manifest is still saved.
                        if (createdAsset != null)
                        {
                            createdCount++;
                        }
                    }
                }

                // Save manifest
                if (await SaveFolderManifestAsync(catalogUid, manifest, catalogType).ConfigureAwait(false))
                {
                    // The result is true after any successful save, even if no path was moved or
                    // created.
                    DLogger.Log(this, $"[CatalogService] Moved {movedCount} assets, created {createdCount} new assignments to folder '{targetFolderUid ?? "root"}'");
                    return true;
                }

                DLogger.LogError(this, $"[CatalogService] MoveAssetToFolderAsync: Failed to save manifest after moving {assetPaths.Count} assets");
                return false;
            }
            catch (Exception ex)
            {
                DLogger.LogError(this, $"[CatalogService] MoveAssetToFolderAsync error: {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// Create folder asset for legacy compatibility
        /// </summary>
        private static LibraryFolderAsset CreateFolderAsset(LibraryFolderManifest manifest, string catalogUid, string assetPath, string assetType, string folderUid)
        {
            // A null manifest yields null, which the caller treats as "not created".
            if (manifest == null)
                return null;

            // Determine if this is a folder or a file based on path pattern
            string extension = Path.GetExtension(assetPath).ToLowerInvariant();
            // Folder entries are recognized by the "folder:" prefix, ignoring case. Files are
            // recognized by their last extension only, so "decks/a.deckrelease.file" gives
            // ".file".
            bool isFolder = assetPath.StartsWith("folder:", StringComparison.OrdinalIgnoreCase);
            bool isFile = extension == ".file";

            // Paths of any other kind get no assignment.
            if (!isFolder && !isFile)
            {
                return null;
            }

            // Normalize target folder UID - use the catalog's root if empty/null
            string targetFolderUid = !string.IsNullOrEmpty(folderUid) ? folderUid : (GetRootFolderUid(catalogUid) ?? string.Empty);

            // A null or empty assetType falls back to "Asset". GetFileNameWithoutExtension strips
            // only the last extension, so "decks/Alpha.deckrelease.file" gives
            // "Alpha.deckrelease".
            var folderAsset = new LibraryFolderAsset(targetFolderUid, string.IsNullOrEmpty(assetType) ? "Asset" : assetType, catalogUid, assetPath)
            {
                displayName = Path.GetFileNameWithoutExtension(assetPath)
            };

            // Mark deck-release files in the display name
            if (assetPath.EndsWith(".deckrelease.file", StringComparison.OrdinalIgnoreCase))
            {
                // Continuing the example, the display name becomes "Alpha.deckrelease RELEASE".
                folderAsset.displayName += " RELEASE";
            }

            // The assignment is only added to the in-memory manifest; the caller must save it.
            manifest.folderAssets.Add(folderAsset);
            return folderAsset;
        }

        /// <summary>
        /// Check if folder is descendant of ancestor
        /// </summary>
        private static bool IsDescendantOf(LibraryFolderManifest manifest, string potentialDescendant, string potentialAncestor)
        {
            // The walk climbs parent links from potentialDescendant. It returns true on the first
            // parent equal to potentialAncestor, and false when it reaches an empty parent or a
            // UID missing from the manifest. A folder is not its own descendant here.
            var folder = manifest.folders.FirstOrDefault(f => f.FolderUid == potentialDescendant);
            while (folder != null && !string.IsNullOrEmpty(folder.ParentFolderUid))
            {
                if (folder.ParentFolderUid == potentialAncestor)
                {
                    return true;
                }
                folder = manifest.folders.FirstOrDefault(f => f.FolderUid == folder.ParentFolderUid);
            }
            return false;
        }
        #endregion

        #region Folder Manifest Operations

        /// <summary>
        /// Get folder manifest for catalog.
        ///
        /// With a LibraryDataManager: delegate to
        /// <see cref="ILibraryDataManager.RequestFolderManifestAndWaitAsync"/>,
        /// which awaits completion of the request before returning.
        ///
        /// Without one (server/test): fall back to the direct read.
        /// </summary>
        public Task<LibraryFolderManifest> GetFolderManifestAsync(string catalogUid, string catalogType = null)
        {
            // GetLibraryDataManager decides the path: with a manager, the request goes through it;
            // without one, the manifest is read directly.
            var libraryDataManager = GetLibraryDataManager();
            if (libraryDataManager != null)
            {
                // Register catalogType before the request
                if (!string.IsNullOrEmpty(catalogType))
                {
                    // The catalog type is registered only when one is given; an empty type leaves
                    // any earlier registration in place.
                    libraryDataManager.RegisterNewCatalogType(catalogUid, catalogType);
                }
                // The manager's task is returned directly, so this method adds no error handling
                // of its own on this path.
                return libraryDataManager.RequestFolderManifestAndWaitAsync(catalogUid);
            }
            // The catalogType is passed on, so the direct read uses the matching assets
            // API.
            return LoadFolderManifestDirectAsync(catalogUid, catalogType);
        }

        /// <summary>
        /// Read the current _folders.json for a catalog, bypassing the LDM cache.
        /// Use this for read-modify-write paths so a stale cached manifest
        /// can't be written back.
        /// </summary>
        public Task<LibraryFolderManifest> GetFolderManifestFreshAsync(string catalogUid)
        {
            // No catalogType is passed, so this read always uses GetAssetsApi and never the
            // image-collection API.
            return LoadFolderManifestDirectAsync(catalogUid);
        }

        /// <summary>
        /// Direct read of _folders.json through the assets API, used when no
        /// LDM is available.
        /// </summary>
        private async Task<LibraryFolderManifest> LoadFolderManifestDirectAsync(string catalogUid, string? catalogType = null)
        {
            // Both singular and plural image-collection type names, in any case, select the
            // image-collection API; every other value, including null, uses the general assets
            // API.
            try
            {
                // Use appropriate assets API based on catalog type
                lanrovel.client.CatalogsMgr.IAssetsApi? assetsApi =
                    string.Equals(catalogType, "imagecollection", System.StringComparison.OrdinalIgnoreCase)
                    || string.Equals(catalogType, "imagecollections", System.StringComparison.OrdinalIgnoreCase)
                        ? GetImageCollectionAssetsApi()
                        : GetAssetsApi();
                if (assetsApi == null)
                {
                    DLogger.LogError(this, $"[CatalogService] LoadFolderManifestDirectAsync: no assets API for {catalogUid}");
                    return null;
                }
                // A missing "_folders.json" gives null asset info, which becomes a null manifest
                // rather than an error log.
                var assetInfo = await assetsApi.GetLatestAssetInfo(catalogUid, "_folders.json").ConfigureAwait(false);
                if (assetInfo == null)
                    return null;
                var bytes = await assetsApi.GetAsBytesAsync(catalogUid, assetInfo).ConfigureAwait(false);
                // Empty content is treated the same as a missing file.
                if (bytes == null || bytes.Length == 0)
                    return null;
                var json = Encoding.UTF8.GetString(bytes);
                // The bytes are decoded as UTF-8 before deserializing. Malformed JSON throws into
                // the catch below and yields null.
                return JsonConvert.DeserializeObject<LibraryFolderManifest>(json);
            }
            catch (Exception ex)
            {
                DLogger.LogError(this, $"[CatalogService] LoadFolderManifestDirectAsync failed for {catalogUid}: {ex.Message}");
                return null;
            }
        }

        /// <summary>
        /// Request folder manifest using proper request system
        /// </summary>
        public (bool success, long requestId) RequestFolderManifest(string requestId, string catalogUid, Action<string, LibraryFolderManifest, bool, string> callback, RequestPriority priority = RequestPriority.Medium)
        {
            var libraryDataManager = GetLibraryDataManager();
            if (libraryDataManager == null)
            {
                DLogger.LogError(this, $"[CatalogSystem] RequestFolderManifest failed: LibraryDataManager not available");
                // Without a manager, the failure callback runs synchronously before returning
                // (false, 0).
                callback?.Invoke(requestId, null, false, "LibraryDataManager not available");
                return (false, 0);
            }

            // The wrapper ignores the request's own id and object, and reports the caller's
            // requestId in every callback.
            var assetCallback = new AssetRequestCallback((rid, request, data, success, error) =>
            {
                if (!success)
                {
                    callback?.Invoke(requestId, null, false, error ?? "Failed to load folder manifest");
                    return;
                }

                // The "as" cast turns data of any other type into null, which is reported as a
                // failure.
                var manifest = data as LibraryFolderManifest;
                if (manifest == null)
                {
                    callback?.Invoke(requestId, null, false, "Folder manifest data was null");
                    return;
                }

                callback?.Invoke(requestId, manifest, true, null);
            });

            // The returned success flag and id come straight from RequestAsset; the callback fires
            // later, when the request completes.
            return libraryDataManager.RequestAsset(requestId, DORROVAN.Shared.Data.Cache.RequestType.FolderManifest, catalogUid, "_folders.json", assetCallback, priority);
        }

        /// <summary>
        /// Get total file count by summing assets across all folders.
        /// </summary>
        public async Task<int> GetTotalFileCountAsync(string catalogUid)
        {
            // No catalogType is passed, so no type is registered before the request.
            var folderManifest = await GetFolderManifestAsync(catalogUid).ConfigureAwait(false);
            if (folderManifest?.folderAssets == null)
            {
                return 0;
            }

            int count = 0;
            foreach (var assetAssignment in folderManifest.folderAssets)
            {
                // Every non-null assignment outside the bin is counted, including "folder:"
                // entries.
                if (assetAssignment != null && assetAssignment.folderUid != "__deleted__")
                {
                    count++;
                }
            }
            return count;
        }

        /// <summary>
        /// Get human-readable path for a folder (e.g., "Product_Assets / 3D_Models / Characters")
        /// </summary>
        public async Task<string> GetFolderPathAsync(string catalogUid, string folderUid, string projectName = null)
        {
            // Without a folder UID, the path is just the project name, or the catalog UID when no
            // name is given.
            if (string.IsNullOrEmpty(folderUid))
            {
                return projectName ?? catalogUid;
            }

            projectName ??= catalogUid;

            var folderManifest = await GetFolderManifestAsync(catalogUid).ConfigureAwait(false);
            if (folderManifest?.folders == null)
            {
                // Without folder data, the raw UID is shown after the project name.
                return $"{projectName} / {folderUid}";
            }

            // Build folder lookup dictionary
            var folderLookup = new Dictionary<string, LibraryFolderDefinition>();
            // Entries with a null or empty UID are skipped, and a repeated UID keeps the last
            // definition.
            foreach (var f in folderManifest.folders)
            {
                if (f != null && !string.IsNullOrEmpty(f.FolderUid))
                {
                    folderLookup[f.FolderUid] = f;
                }
            }

            // Walk up the folder tree
            var pathParts = new List<string>();
            var currentUid = folderUid;
            // The walk stops after at most 20 levels, so deeper chains omit their top ancestors.
            var maxDepth = 20; // Prevent infinite loops

            while (!string.IsNullOrEmpty(currentUid) && maxDepth-- > 0)
            {
                // A UID missing from the lookup ends the walk, leaving the path built so far.
                if (!folderLookup.TryGetValue(currentUid, out var folder))
                {
                    break; // Folder not found, stop here
                }

                // A folder without a name is shown by its UID.
                pathParts.Add(folder.Name ?? currentUid);
                currentUid = folder.ParentFolderUid;
            }

            // Reverse to get root-to-leaf order
            pathParts.Reverse();

            // Example: folder C under B under A gives parts [C, B, A], reversed to "proj / A / B /
            // C".
            return $"{projectName} / {string.Join(" / ", pathParts)}";
        }
        #endregion

        #region Product Specific Operations

        /// <summary>
        /// Create a new game card with the given name and description
        /// </summary>
        public virtual async Task<GameCards> CreateGameCardAsync(string name, string description)
        {
            // A missing catalog API yields null without creating anything.
            var catalogMgr = GetCatalogApi<GameCards>("gamecards");
            if (catalogMgr == null) return null;

            var builder = GameCards.NewBuilder()
                .WithName(name)
                .WithDescription(description);

            // The builder's name and description are passed to Create with a fixed first argument,
            // and its result is returned unchanged.
            var gameCards = await catalogMgr.Create("GC", builder).ConfigureAwait(false);

            return gameCards;
        }

        #endregion
    }
}
