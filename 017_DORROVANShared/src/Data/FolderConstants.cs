namespace DORROVAN.Shared.Data;

/// <summary>
/// Well-known library root folder names and helpers used to route catalog assets.
/// </summary>
public static class FolderConstants
{
    /// <summary>
    /// Library virtual root for the deleted catalog (not a FolderEntry UID).
    /// Tree roots use FolderEntry.UID values like __catalog_root__; this string is the
    /// canonical virtual path root for soft-deleted assets.
    /// </summary>
    public const string DELETED_FOLDER_UID = "__deleted__";
}
