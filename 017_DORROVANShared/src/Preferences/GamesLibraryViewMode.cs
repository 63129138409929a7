namespace DORROVAN.Shared.Preferences;

/// <summary>The Games Library tab: Cards, Folders or Teams.</summary>
public enum GamesLibraryViewMode
{
    Cards,
    Folders,
    Teams
}
