namespace DORROVAN.Shared.Data;

/// <summary>
/// Interface for models that support UID-based duplication with reference updates.
/// Models implementing this can remap their internal UID references when duplicated into a different catalog.
/// </summary>
public interface IDuplicatable
{
    /// <summary>
    /// Update all UID references in this model for duplication.
    /// Translates references from source catalog to target catalog using the provided mappings.
    /// </summary>
    /// <param name="guidTranslations">Dictionary mapping old UIDs to new UIDs</param>
    /// <param name="sourceCatalogUid">Source catalog UID</param>
    /// <param name="targetCatalogUid">Target catalog UID</param>
    /// <returns>True if any references were updated, false otherwise</returns>
    bool UpdateReferencesForDuplication(
        IDictionary<string, string> guidTranslations,
        string sourceCatalogUid,
        string targetCatalogUid);
}
