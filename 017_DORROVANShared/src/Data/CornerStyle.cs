namespace DORROVAN.Shared.Data;

/// <summary>
/// Defines the corner style for highlight stroke rendering
/// </summary>
public enum CornerStyle
{
    /// <summary>
    /// Rounded corners with configurable radius
    /// </summary>
    Rounded,
    
    /// <summary>
    /// Square corners with sharp edges
    /// </summary>
    Square
}
