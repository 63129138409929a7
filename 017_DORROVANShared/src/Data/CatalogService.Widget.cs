using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using DORROVAN.Shared.Data;
using DORROVAN.Shared.Logging;
using lanrovel.client.CatalogsMgr;
using lanrovel.shared.CatalogsMgr.Models;
using Newtonsoft.Json;

namespace DORROVAN.Shared.Data;

/// <summary>
/// Widget-envelope discovery and definition reading for default property
/// seeding (LIB-00-PRP-04 §8.2/§8.3).
/// </summary>
public partial class CatalogService
{
    // ============================================================
    // Widget discovery and property inheritance
    // Per POSITION_WIDGET_LIB_PRP_02
    // ============================================================

    /// <summary>
    /// Downloads an asset's bytes through the client assets API. Falls back
    /// to the data manager when no API is given. Returns null when the asset
    /// can't be found or the API download fails.
    /// </summary>
    private async Task<byte[]> DownloadAssetBytesViaApi(IAssetsApi assetsApi, string catalogUid, string assetPath)
    {
        // Without an API the data manager is used, and a missing manager yields null rather than
        // an exception.
        if (assetsApi == null)
        {
            var ldm = GetLibraryDataManager();
            return ldm != null ? await ldm.RequestBytesAndWaitAsync(catalogUid, assetPath, RequestPriority.Medium) : null;
        }

        try
        {
            var assetInfo = await assetsApi.GetLatestAssetInfo(catalogUid, assetPath).ConfigureAwait(false);
            if (assetInfo == null)
                return null;
            return await assetsApi.GetAsBytesAsync(catalogUid, assetInfo).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            DLogger.LogError(this, $"[CatalogService] DownloadAssetBytesViaApi failed for {assetPath}: {ex.Message}");
            return null;
        }
    }

    /// <summary>
    /// Retrieves widget definition data from an envelope path.
    /// </summary>
    /// <param name="catalogUid">Catalog UID containing the widget.</param>
    /// <param name="widgetEnvelopePath">Path to the widget's JSON envelope.</param>
    /// <returns>The widget definition, or null if the widget is not found or invalid.</returns>
    public async Task<WidgetDefinitionData> GetWidgetDefinitionAsync(
        string catalogUid,
        string widgetEnvelopePath)
    {
        // Only the definition is returned; the thumbnail path is dropped for this public call.
        return (await GetWidgetDefinitionInternalAsync(
            catalogUid,
            widgetEnvelopePath,
            null)).Item1;
    }

    private async Task<(WidgetDefinitionData Definition, string ThumbnailPath)> GetWidgetDefinitionInternalAsync(
        string catalogUid,
        string widgetEnvelopePath,
        IAssetsApi assetsApi = null)
    {
        try
        {
            // Download the widget envelope (JSON metadata)
            var envelopeBytes = await DownloadAssetBytesViaApi(assetsApi, catalogUid, widgetEnvelopePath);

            if (envelopeBytes == null || envelopeBytes.Length == 0)
            {
                DLogger.LogWarning(this, $"[CatalogService] Failed to load widget envelope: {widgetEnvelopePath}");
                return (null, null);
            }

            string envelopeJson = Encoding.UTF8.GetString(envelopeBytes);
            var envelope = JsonConvert.DeserializeObject<EnvelopeUtility.GenericEnvelope>(envelopeJson);

            if (envelope == null)
            {
                DLogger.LogWarning(this, $"[CatalogService] Failed to parse widget envelope: {widgetEnvelopePath}");
                return (null, null);
            }

            // Get widget definition asset path (LIB-00-PRP-10 Phase 2):
            // look up the asset entry by its widgetDefinition role string.
            string definitionPath = null;
            string thumbnailPath = LibraryThumbnailResolver.ResolveThumbnailPathFromEnvelope(
                envelopeJson, widgetEnvelopePath);
            if (envelope.assets != null)
            {
                foreach (var asset in envelope.assets)
                {
                    // The first asset with the WidgetDefinition role wins; later ones are ignored.
                    if (asset.role == EnvelopeRoleExtensions.ToRoleString(EnvelopeRole.WidgetDefinition))
                    {
                        definitionPath = asset.storagePath;
                        break;
                    }
                }
            }

            // With no declared definition, the path is composed from the envelope id, so older
            // envelopes without the role still resolve.
            if (string.IsNullOrEmpty(definitionPath))
            {
                // Fallback to computed path from widget ID
                string widgetId = EnvelopePaths.ExtractEnvelopeId(widgetEnvelopePath);
                definitionPath = EnvelopePaths.ComposeWidgetDefinitionPath(widgetId);
            }

            // Download the widget definition (asset folder content)
            var definitionBytes = await DownloadAssetBytesViaApi(assetsApi, catalogUid, definitionPath);

            if (definitionBytes == null || definitionBytes.Length == 0)
            {
                DLogger.LogWarning(this, $"[CatalogService] Failed to load widget definition: {definitionPath}");
                return (null, null);
            }

            string definitionJson = Encoding.UTF8.GetString(definitionBytes);
            // Deserialization may return null for content such as "null"; that null is returned as
            // is, with the thumbnail path still set.
            var widgetDefinition = JsonConvert.DeserializeObject<WidgetDefinitionData>(definitionJson);

            return (widgetDefinition, thumbnailPath);
        }
        catch (Exception ex)
        {
            // Every failure, including malformed JSON, is logged and turned into (null, null), so
            // callers only need a null check.
            DLogger.LogError(this, $"[CatalogService] GetWidgetDefinitionAsync error: {ex.Message}");
            return (null, null);
        }
    }

    /// <summary>
    /// Discovers widget envelopes in a single catalog. Thin wrapper over the
    /// multi-catalog overload; use that one when the widget libraries live in
    /// dependency catalogs.
    /// </summary>
    public async Task<List<SharedWidgetEntry>> DiscoverWidgetsAsync(string catalogUid)
    {
        return await DiscoverWidgetsAsync(new[] { catalogUid });
    }

}
