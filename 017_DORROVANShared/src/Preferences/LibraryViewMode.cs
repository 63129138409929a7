namespace DORROVAN.Shared.Preferences;

/// <summary>Layout of the asset library items.</summary>
public enum LibraryViewMode
{
    Grid,
    List
}
