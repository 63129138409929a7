namespace DORROVAN.Shared.Preferences;

/// <summary>Column the projects list sorts by; Date (last modified) is the default.</summary>
public enum ProjectSortField
{
    Date,
    Name,
    CreatedDate
}
