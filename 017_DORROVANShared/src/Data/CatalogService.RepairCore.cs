using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

using lanrovel.shared.CatalogsMgr.Models;
using DORROVAN.Shared.Logging;
using DORROVAN.Shared.Services;

using Newtonsoft.Json;
using System.Text.Json.Serialization;

namespace DORROVAN.Shared.Data
{
    public partial class CatalogService : IDiagnosticProvider
    {
        #region Repair Folder Manifests

        /// <summary>
        /// Calculates the number of issues that need repair for a specific project
        /// without making any changes to the folder manifest.
        /// Counts: missing assets + invalid asset entries + root folder assets + invalid parent folders
        /// </summary>
        /// <param name="catalogUid">The catalog UID of the project</param>
        /// <returns>The total number of issues found (0 if no repair needed)</returns>
        public async Task<int> GetGameProjectFolderRepairDeltaAsync(string catalogUid)
        {
            try
            {
                // A missing id or data manager reports zero rather than an error, so callers
                // cannot tell "no repair needed" from "could not check".
                if (string.IsNullOrEmpty(catalogUid) || m_DataManager == null)
                {
                    return 0;
                }

                // Get asset manifest
                var assetManifest = await m_DataManager.GetAssetsManifestAsync(catalogUid, "gameproject");
                if (assetManifest == null)
                {
                    return 0; // No asset manifest = nothing to repair
                }

                // Get folder manifest from manifest or request it
                LibraryFolderManifest folderManifest = null;
                // The cached project manifest is tried first; the request-and-wait call runs only
                // when there is no cache or it holds no folder manifest.
                var cachedProject = await m_DataManager.GetCachedProjectManifestAsync(catalogUid);
                if (cachedProject != null)
                {
                    folderManifest = cachedProject.FolderManifest;
                }

                if (folderManifest == null)
                {
                    folderManifest = await m_DataManager.RequestFolderManifestAndWaitAsync(catalogUid);
                }

                // Unlike the repair path, the count does not treat a missing folder manifest as
                // "every asset missing"; it reports zero.
                if (folderManifest == null)
                {
                    return 0; // No folder manifest = nothing to repair
                }

                // Calculate delta using existing method
                return GetGameProjectFolderRepairDelta(assetManifest, folderManifest, catalogUid);
            }
            catch (System.Exception _ex)
            {
    // Any exception is logged and turned into zero, the same value as a healthy project.
    DLogger.LogWarning(this, "[CatalogService] GetGameProjectFolderRepairDeltaAsync error: " + _ex.Message);
            }

            return 0;
        }

        /// <summary>
        /// Gets the number of repairs needed for a specific project by comparing asset manifest with folder manifest.
        /// </summary>
        /// <param name="assetManifest">The asset manifest containing OwnAssets</param>
        /// <param name="folderManifest">The folder manifest to compare</param>
        /// <param name="catalogUid">The catalog UID of the project</param>
        /// <returns>Number of repairs needed (missing assets + invalid asset entries + root folder assets + invalid parent folders)</returns>
        public int GetGameProjectFolderRepairDelta(CatalogManifest assetManifest, LibraryFolderManifest folderManifest, string catalogUid)
        {
            try
            {
                // A null asset list or missing id counts as nothing to repair instead of an error.
                if (assetManifest == null || assetManifest.OwnAssets == null || string.IsNullOrEmpty(catalogUid))
                {
                    return 0;
                }

                if (folderManifest == null)
                {
                    // No folder manifest = all assets are "missing"
                    int allMissing = assetManifest.OwnAssets.Count(a => a.AssetPath.EndsWith(".file", System.StringComparison.OrdinalIgnoreCase));
    DLogger.Log(this, $"[CatalogSystem] GetGameProjectFolderRepairDelta: No folder manifest exists, {allMissing} .file assets need to be added");
                    return allMissing;
                }

                // Build set of asset paths in folder manifest for THIS project only (empty or absent catalogUid in row = unscoped)
                var folderAssetPathSet = new System.Collections.Generic.HashSet<string>(System.StringComparer.OrdinalIgnoreCase);
                if (folderManifest.folderAssets != null)
                {
                    foreach (var fa in folderManifest.folderAssets)
                    {
                        if (fa == null) continue;
                        // A row with no catalogUid counts as belonging to this project; only rows
                        // tagged with another id are ignored.
                        bool fromThisProject = string.IsNullOrEmpty(fa.catalogUid)
                            || string.Equals(fa.catalogUid, catalogUid, System.StringComparison.OrdinalIgnoreCase);
                        if (!fromThisProject)
                            continue;
                        // Skip deleted marker - those are explicitly removed, not missing
                        if (string.Equals(fa.folderUid, "__deleted__", System.StringComparison.OrdinalIgnoreCase))
                            continue;
                        if (!string.IsNullOrEmpty(fa.assetPath))
                        {
                            // The set ignores case, so a folder row and an asset that differ only
                            // in letter case still match.
                            folderAssetPathSet.Add(fa.assetPath);
                        }
                    }
                }

                // 1. Assets in asset manifest but missing from folder manifest (false negatives)
                int missingFromFolder = 0;
                foreach (var asset in assetManifest.OwnAssets)
                {
                    var assetPath = asset?.AssetPath;
                    if (string.IsNullOrEmpty(assetPath))
                        continue;
                    // Only count valid gameproject file paths - exclude non-file assets from the count
                    if (!IsAllowedManifestEnvelope(assetPath))
                        continue;
                    
                    // An allowed asset is missing only when it has no live row for this project
                    // and no "__deleted__" row with the same path.
                    if (!folderAssetPathSet.Contains(assetPath))
                    {
                        // Check if there's a "__deleted__" entry - those are explicitly removed, not missing
                        bool hasDeletedMarker = folderManifest.folderAssets != null && 
                            folderManifest.folderAssets.Any(fa => 
                            {
                                if (fa == null) return false;
                                bool fromThisProject = string.IsNullOrEmpty(fa.catalogUid)
                                    || string.Equals(fa.catalogUid, catalogUid, System.StringComparison.OrdinalIgnoreCase);
                                return fromThisProject
                                    && string.Equals(fa.assetPath, assetPath, System.StringComparison.OrdinalIgnoreCase) 
                                    && string.Equals(fa.folderUid, "__deleted__", System.StringComparison.OrdinalIgnoreCase);
                            });
                        if (!hasDeletedMarker)
                        {
                            missingFromFolder++;
                        }
                    }
                }

                // 2. Folder manifest entries whose path does not belong in the gameproject manifest
                int removedFromAsset = 0;
                if (folderManifest.folderAssets != null)
                {
                    // Entries with a path that fails IsAllowedManifestEnvelope are counted here
                    // even if the same path is also counted as missing in step 1.
                    removedFromAsset = folderManifest.folderAssets.Count(fa =>
                    {
                        if (fa == null) return false;
                        bool fromThisProject = string.IsNullOrEmpty(fa.catalogUid)
                            || string.Equals(fa.catalogUid, catalogUid, System.StringComparison.OrdinalIgnoreCase);
                        if (!fromThisProject)
                            return false;
                        if (string.IsNullOrEmpty(fa.assetPath))
                            return false;
                        return !IsAllowedManifestEnvelope(fa.assetPath);
                    });
                }

                // 3. Assets assigned to a folder uid ending in "__root__" instead of a proper folder
                int badFolderUidCount = 0;
                if (folderManifest.folderAssets != null)
                {
                    badFolderUidCount = folderManifest.folderAssets.Count(fa =>
                    {
                        if (fa == null) return false;
                        bool fromThisProject = string.IsNullOrEmpty(fa.catalogUid)
                            || string.Equals(fa.catalogUid, catalogUid, System.StringComparison.OrdinalIgnoreCase);
                        if (!fromThisProject || string.IsNullOrEmpty(fa.folderUid))
                            return false;
                        // Any folder uid ending in "__root__" counts, whatever comes before it;
                        // the match ignores case.
                        return fa.folderUid.EndsWith("__root__", System.StringComparison.OrdinalIgnoreCase);
                    });
                }

                // 4. Invalid parent folder references (same project: empty/wrong id, not the actual root folder uid)
                int invalidParentFolders = 0;
                if (folderManifest.folders != null)
                {
                    // A null root uid becomes empty, and the empty string is then added to the
                    // valid set; since empty parents are sent to the else branch, it never matches
                    // a parent.
                    var rootUid = GetRootFolderUid(catalogUid) ?? string.Empty;
                    // Folder uids that belong to this project, plus the actual root folder uid
                    var projectFolderUids = new HashSet<string>(folderManifest.folders.Where(f => f != null).Select(f => f.folderUid).Where(u => !string.IsNullOrEmpty(u)));
                    // The real root is added so folders directly under it are valid, even though
                    // the root is not itself listed in folders.
                    projectFolderUids.Add(rootUid); // actual root folder uid
                    foreach (var folder in folderManifest.folders)
                    {
                        if (folder == null) continue;
                        if (!string.IsNullOrEmpty(folder.parentFolderUid))
                        {
                            // Invalid: parent is the catalog itself, another project's root, or not a folder of this project
                            bool parentIsCatalogRoot = folder.parentFolderUid == catalogUid;
                            // A parent starting with "DORROVAN-" that is not this project's root is
                            // treated as another project's root; this check is case-sensitive,
                            // unlike the checks above.
                            bool parentIsOtherProjectRoot = folder.parentFolderUid.StartsWith("DORROVAN-") && folder.parentFolderUid != rootUid;
                            bool parentNotInProject = !projectFolderUids.Contains(folder.parentFolderUid);
                            if (parentIsCatalogRoot || parentIsOtherProjectRoot || parentNotInProject)
                            {
                                invalidParentFolders++;
                            }
                        }
                        else
                        {
                            // All non-root folders must have a parentFolderUid
                            invalidParentFolders++;
                        }
                    }
                }

                // Total count: missing + invalid entries + bad folder uids + invalid parent folders
                int total = missingFromFolder + removedFromAsset + badFolderUidCount + invalidParentFolders;
    DLogger.Log(this, $"[CatalogSystem] GetGameProjectFolderRepairDelta: missing={missingFromFolder}, removed={removedFromAsset}, badFolderUids={badFolderUidCount}, invalidParentFolders={invalidParentFolders}, total={total}");
                
                return total;
            }
            catch
            {
    // ignore; fallback to delta 0
            }

            // Exceptions are swallowed without logging, so a failure looks the same as zero
            // issues.
            return 0;
        }

        /// <summary>
        /// Repairs the game project folder manifest by:
        /// 1. Adding assets from the asset manifest that are missing from the folder manifest (false negatives)
        /// 2. Removing assets from the folder manifest that are no longer in the asset manifest (false positives)
        /// 3. Ensuring all assets have a valid parent folder
        /// This prevents recreating all folders from scratch.
        /// </summary>
        /// <param name="catalogUid">The catalog UID of the project</param>
        /// <param name="projectName">The project name (for logging purposes)</param>
        /// <returns>The number of assets that were repaired (added + removed + fixed)</returns>
        public async Task<int> RepairGameProjectFolderManifestAsync(string catalogUid, string projectName = null)
        {
            try
            {
                if (string.IsNullOrEmpty(catalogUid))
                {
                    DLogger.LogWarning(this,"[CatalogSystem] Repair: catalogUid is null/empty");
                    return 0;
                }

                if (m_DataManager == null)
                {
                    DLogger.LogWarning(this, "[CatalogSystem] Repair: LDM unavailable for project " + catalogUid);
                    return 0;
                }

                // Get asset manifest to know all files that should exist
                var assetManifest = await m_DataManager.GetAssetsManifestAsync(catalogUid, "gameproject");
                if (assetManifest == null || assetManifest.OwnAssets == null)
                {
                    DLogger.LogWarning(this,"[CatalogSystem] Repair: Asset manifest not available for project " + catalogUid);
                    return 0;
                }

                // Get folder manifest from manifest or load it
                LibraryFolderManifest folderManifest = null;
                // The cached-first, then request-and-wait lookup is the same order used by the
                // delta count, so both read the same manifest.
                var cachedProject = await m_DataManager.GetCachedProjectManifestAsync(catalogUid);
                if (cachedProject != null)
                {
                    folderManifest = cachedProject.FolderManifest;
                }

                if (folderManifest == null)
                {
                    folderManifest = await m_DataManager.RequestFolderManifestAndWaitAsync(catalogUid);
                }

                // If still null, the project never had a folder manifest saved - create a new empty one
                if (folderManifest == null)
                {
                    DLogger.Log(this, $"[CatalogSystem] Repair: No folder manifest exists for project '{projectName ?? catalogUid}' (catalogId: {catalogUid}) - creating new one");
                    // A fresh manifest makes the overload add every allowed asset, instead of
                    // giving up as the delta count does.
                    folderManifest = new LibraryFolderManifest(catalogUid);
                }

                // The repair itself runs in the overload that takes both manifests; this method
                // only gathers the inputs and turns failures into zero.
                return await RepairGameProjectFolderManifestAsync(catalogUid, projectName, assetManifest, folderManifest);
            }
            catch (System.Exception _ex)
            {
                // The project name is only used in log text; when it is null the catalog id is
                // shown instead.
                string msg = "[CatalogSystem] Repair: Exception while repairing project '" + (projectName ?? catalogUid) + "': " + _ex.Message;
                DLogger.LogWarning(this,msg);
                return 0;
            }
        }
        #endregion
    }
}
