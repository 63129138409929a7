namespace DORROVAN.Shared.Services;

/// <summary>
/// Bundle-resident default card-back image plus its file name and
/// intrinsic dimensions.
/// </summary>
public class DefaultCardBackResult
{
    /// <summary>
    /// Every member is required, so a result cannot be built without bytes, name and size.
    /// </summary>
    public required byte[] Bytes { get; init; }
    public required string FileName { get; init; }
    public required float AspectRatio { get; init; }
    public required int WidthPixels { get; init; }
    public required int HeightPixels { get; init; }
}
