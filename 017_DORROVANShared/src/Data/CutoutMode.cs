namespace DORROVAN.Shared.Data;

/// <summary>
/// Defines how counters cross a cutout defined on a surface.
/// </summary>
public enum CutoutMode
{
    /// <summary>
    /// None is 0, the default.
    /// </summary>
    None,
    FullDepthOnly
}
