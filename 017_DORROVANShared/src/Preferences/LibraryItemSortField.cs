namespace DORROVAN.Shared.Preferences;

/// <summary>Column the library items sort by; folders always come first.</summary>
public enum LibraryItemSortField
{
    Name,
    Date,
    Type
}
