using DORROVAN.Shared.Exceptions;
using DORROVAN.Shared.Services;
using static DORROVAN.Shared.Data.EnvelopeUtility;
using static DORROVAN.Shared.Exceptions.DORROVANException;

namespace DORROVAN.Shared.Data;

// Catalog Service - handles downloading catalog data from Server
public partial class CatalogService : IDiagnosticProvider
{
    /// <summary>
    /// Returns one work item per asset whose role matches definitionRole ignoring case. Returns an
    /// empty array when either argument is null, the catalog is not ready, or nothing matches.
    /// </summary>
    public async Task<EnvelopeUtility.CatalogEnvelopeWorkItem[]> LoadEnvelopeBearingAssetsAsync(object dm, string catalogUid, string definitionRole)
    {
        if (catalogUid == null || definitionRole == null || !IsCatalogReady(dm, catalogUid))
            return [];

        var state = GetCatalogRegistryState(dm);
        if (!state.EnvelopeAssetsByCatalogUid.TryGetValue(catalogUid, out var assets))
            return [];

        // Assets with a null role never match.
        var selection = assets.Where(a => a.role?.Equals(definitionRole, StringComparison.OrdinalIgnoreCase) ?? false).ToArray();
        if (selection.Length == 0)
            return [];

        // Downloads run concurrently; if any one throws, the awaited WhenAll throws and no partial
        // results are returned.
        var tasks = selection.Select(asset => LoadEnvelopeWorkItemAsync(dm, catalogUid, asset));
        return await Task.WhenAll(tasks);
    }

    private async Task<EnvelopeUtility.CatalogEnvelopeWorkItem> LoadEnvelopeWorkItemAsync(
        object dm, string catalogUid, EnvelopeUtility.EnvelopeAsset definitionAsset)
    {
        // A null result from the download is turned into a diagnostic error, so a missing envelope
        // fails loudly instead of yielding an item without bytes.
        var definitionEnvelopeBytes = (byte[])await ((dynamic)dm).RequestBytesAndWaitAsync(catalogUid, definitionAsset.storagePath) ?? throw new DORROVANException(DORROVANException.CreateDiagnosticErrorMessage($"Required '{definitionAsset.role}' envelope returned no bytes from the server.", _diagnostic, dm));
        return new EnvelopeUtility.CatalogEnvelopeWorkItem
        {
            catalogEnvelopeKey = catalogUid,
            envelopeRelativePath = definitionAsset.role ?? Path.GetFileName(definitionAsset.storagePath),
            sourceEnvelopePath = CombineLocalCatalogPath(catalogUid, definitionAsset.storagePath),
            envelopeBytes = definitionEnvelopeBytes
        };
    }

    public async Task<byte[]?> LoadEnvelopeBearingAssetBytesAsync(object dm, CatalogService catalogService, string catalogUid, string preferredRole)
    {
        if (catalogService == null || catalogUid == null) return null;

        // Only the first matching asset is used, and its envelope is still downloaded before the
        // key package is requested.
        var item = (await catalogService.LoadEnvelopeBearingAssetsAsync(dm, catalogUid, preferredRole)).FirstOrDefault();
        if (item == null)
            return null;

        // The awaited result is discarded; the key bytes are read from CatalogFileDataMap under
        // the formatted location key afterwards.
        await ((dynamic)dm).RequestBytesAndWaitAsync(DataManager.EncryptionKeysCatalogUid, EncryptionKeyCatalogService.SecretsEnvelopeStoragePath);
        var secretsEnvelopeBytes = (byte[])(((dynamic)dm).CatalogFileDataMap[FormatFileLocationKey(DataManager.EncryptionKeysCatalogUid, EncryptionKeyCatalogService.SecretsEnvelopeStoragePath)] ?? throw new DORROVANException(DORROVANException.CreateDiagnosticErrorMessage("Required envelope encryption keys envelope returned no bytes.", _diagnostic, dm)));

        return SecureTransportHelpers.UnwrapSecureEnvelopeIfNeeded(item.envelopeBytes!, secretsEnvelopeBytes);
    }
}
