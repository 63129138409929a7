/*
 * Adapts catalog service calls to the component template store interface by forwarding list, add,
 * metadata update and delete. Add and update turn the metadata's thumbnail data URL into bytes
 * with CatalogService.DataUrlBytes before the call. Each write outcome is returned unchanged, and
 * the Changed event fires only when that outcome is Success, so listening views refresh only after
 * a write that took effect.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using DORROVAN.Shared.Models;

namespace DORROVAN.Shared.Data;

// IComponentTemplatesStore backed by CatalogService.
public sealed class AppDataComponentTemplatesStore : IComponentTemplatesStore
{
    private readonly CatalogService _catalog;

    public AppDataComponentTemplatesStore(CatalogService catalog)
    {
        _catalog = catalog ?? throw new ArgumentNullException(nameof(catalog));
    }

    // Raised after any successful write.
    public event Action Changed;

    public Task<IReadOnlyList<ComponentTemplateInfo>> ListAsync() => _catalog.ListComponentTemplatesAsync();

    public async Task<TemplateWriteOutcome> AddAsync(TemplateCategory category, string sourceProjectUid,
        string sourceAssetPath, ComponentTemplateMetadata metadata)
    {
        // Only the outcome is kept; the second tuple value is discarded. metadata is dereferenced
        // for its thumbnail, so it must not be null.
        var (outcome, _) = await _catalog.AddComponentTemplateAsync(sourceProjectUid, sourceAssetPath,
            CatalogService.DataUrlBytes(metadata.ThumbnailDataUrl), metadata, category);
        return Notify(outcome);
    }

    public async Task<TemplateWriteOutcome> UpdateMetadataAsync(string id, ComponentTemplateMetadata metadata)
    {
        var outcome = await _catalog.UpdateComponentTemplateAsync(id, metadata,
            CatalogService.DataUrlBytes(metadata.ThumbnailDataUrl));
        return Notify(outcome);
    }

    public async Task<TemplateWriteOutcome> DeleteAsync(string id)
    {
        var outcome = await _catalog.DeleteComponentTemplateAsync(id);
        return Notify(outcome);
    }

    /// <summary>
    /// Shared by all three writes. Changed runs synchronously before the outcome is returned, and
    /// failed outcomes pass through without notifying.
    /// </summary>
    private TemplateWriteOutcome Notify(TemplateWriteOutcome outcome)
    {
        if (outcome == TemplateWriteOutcome.Success) Changed?.Invoke();
        return outcome;
    }
}
