using DORROVAN.Shared.Models;

namespace DORROVAN.Shared.Data;

/// <summary>
/// The user's component templates: list, add from a project asset, update metadata, delete.
/// <see cref="Changed"/> is raised after any successful write.
/// </summary>
public interface IComponentTemplatesStore
{
    event Action Changed;

    Task<IReadOnlyList<ComponentTemplateInfo>> ListAsync();

    Task<TemplateWriteOutcome> AddAsync(TemplateCategory category, string sourceProjectUid,
        string sourceAssetPath, ComponentTemplateMetadata metadata);

    Task<TemplateWriteOutcome> UpdateMetadataAsync(string id, ComponentTemplateMetadata metadata);

    Task<TemplateWriteOutcome> DeleteAsync(string id);
}
