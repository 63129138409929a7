namespace DORROVAN.Shared.Models;

/// <summary>
/// Where a component template appears: only to its author, or to everyone.
/// </summary>
public enum TemplateVisibility
{
    Private,
    Public
}
