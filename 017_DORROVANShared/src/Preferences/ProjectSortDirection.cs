namespace DORROVAN.Shared.Preferences;

/// <summary>Sort direction of the projects list and of the library items.</summary>
public enum ProjectSortDirection
{
    Asc,
    Desc
}
