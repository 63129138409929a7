namespace DORROVAN.Shared.Data;

/// <summary>
/// Defines the two stored playfield-style ColorSet ownership scopes inside
/// ColorDefinitionManifest. The old ColorSet scope still serializes as value 1 for
/// compatibility, but new Color keywords live in manifest.Colors and templates keep
/// only keyword bindings.
/// </summary>
public enum ColorContainerType
{
    /// <summary>No specific scope selected</summary>
    None = 0,
    
    /// <summary>Obsolete. Standalone ColorSet definitions moved to KeywordManifest. Still serializes as 1.</summary>
    [Obsolete("ColorSets are now stored as Color keywords in KeywordManifest. Use KeywordId/KeywordValueId instead.")]
    ColorSet = 1,
    
    /// <summary>In ColorFolders collection for shared color sets with category uniqueness</summary>
    ColorFolder = 2,
    
    /// <summary>In Unsorted collection for unsorted color sets</summary>
    Unsorted = 3
}
