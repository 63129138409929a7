namespace DORROVAN.Shared.Data;

/// <summary>
/// Common interface for all library items (assets and folders)
/// Provides unified treatment for tree display, selection, and data management
/// </summary>
public interface ILibraryItem
{
    /// <summary>
    /// Unique identifier (OriginalFileGUID for assets, FolderGuid for folders)
    /// </summary>
    string Id { get; }
    
    /// <summary>
    /// Display name for tree and UI
    /// </summary>
    string Name { get; }
    
    /// <summary>
    /// Whether this is a folder (true) or asset (false)
    /// </summary>
    bool IsFolder { get; }

    /// <summary>
    /// Creation date for display (folders may return null)
    /// </summary>
    DateTime? CreatedDate { get; }
}
