namespace DORROVAN.Shared.Data;

/// <summary>
/// Where a shared widget was found: in the project itself or in the global widgets catalog.
/// </summary>
public enum WidgetSource
{
    Project,
    GlobalCatalog
}
