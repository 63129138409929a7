using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using static DORROVAN.Shared.Data.EnvelopeUtility;
using DORROVAN.Shared.Logging;
using Newtonsoft.Json;
using static DORROVAN.Shared.Data.EnvelopeUtility.EnvelopeBase;

namespace DORROVAN.Shared.Data
{
    public partial class CatalogService
    {
        /// <summary>
        /// Retrieve the list of "top-level components" in the GameBox for the given catalog,
        /// grouped by <see cref="CatalogService.GameBoxComponentGroup.EnvelopeType"/>.
        /// Returns <c>null</c> on hard failure (manifest unavailable, exceptions); returns an empty
        /// list when the catalog has no exportable components.
        /// </summary>
        public async Task<List<GameBoxComponentGroup>> GetGameBoxInventoryAsync(string catalogUid)
        {
            if (string.IsNullOrEmpty(catalogUid))
            {
                DLogger.LogError(this, "[CatalogService] GetGameBoxInventoryAsync: catalogUid is null/empty");
                return null;
            }
            if (m_DataManager == null)
            {
                DLogger.LogError(this, "[CatalogService] GetGameBoxInventoryAsync: LibraryDataManager not available");
                return null;
            }

            try
            {
                var folderManifest = await m_DataManager.RequestFolderManifestAndWaitAsync(catalogUid);
                var byType = new Dictionary<EnvelopeType, List<string>>();

                if (folderManifest?.folderAssets != null)
                {
                    foreach (var fa in folderManifest.folderAssets)
                    {
                        if (fa == null) continue;
                        if (string.IsNullOrEmpty(fa.assetPath)) continue;
                        // Uses an ordinal, case-insensitive comparison, like the repair code, so
                        // "__DELETED__" entries are skipped here too.
                        if (string.Equals(fa.folderUid, "__deleted__", StringComparison.OrdinalIgnoreCase)) continue;

                        // Only count entries that look like top-level components.
                        var envType = EnvelopePaths.GetEnvelopeType(fa.assetPath);
                        if (envType == null) continue;
                        // Only envelope types listed in s_gameBoxTypes are counted; everything
                        // else in the folder manifest is ignored.
                        if (Array.IndexOf(s_gameBoxTypes, envType.Value) < 0) continue;

                        if (!byType.TryGetValue(envType.Value, out var list))
                        {
                            list = new List<string>();
                            byType[envType.Value] = list;
                        }
                        // Entries with a null display name are kept as empty strings, so they
                        // still count toward their group.
                        list.Add(fa.displayName ?? string.Empty);
                    }
                }

                var result = new List<GameBoxComponentGroup>();
                // Groups follow the order of s_gameBoxTypes, not manifest order, and types with no
                // entries are left out.
                foreach (var t in s_gameBoxTypes)
                {
                    if (byType.TryGetValue(t, out var list) && list.Count > 0)
                    {
                        result.Add(new GameBoxComponentGroup(t, list));
                    }
                }
                // A null folder manifest gives an empty list here, not null.
                return result;
            }
            catch (Exception ex)
            {
                DLogger.LogError(this, $"[CatalogService] GetGameBoxInventoryAsync error: {ex.Message}");
                return null;
            }
        }

        /// <summary>
        /// Find the path of the catalog's rulebook envelope.
        /// Returns <c>null</c> when the catalog has no rulebook.
        /// </summary>
        public async Task<string> FindRulesEnvelopePathAsync(string catalogUid)
        {
            // Returns null both for bad input and when no rulebook exists; callers cannot tell the
            // two cases apart.
            if (string.IsNullOrEmpty(catalogUid) || m_DataManager == null) return null;
            var folderManifest = await m_DataManager.RequestFolderManifestAndWaitAsync(catalogUid);
            return FindRulesEnvelopePathInManifest(folderManifest);
        }
    }
}
