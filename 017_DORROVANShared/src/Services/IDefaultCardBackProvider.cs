namespace DORROVAN.Shared.Services;

/// <summary>
/// Platform-owned default card-back images. The host registers it.
/// </summary>
public interface IDefaultCardBackProvider
{
    /// <summary>The default back that fits a card of width/height <paramref name="aspectRatio"/>, or null.</summary>
    Task<DefaultCardBackResult?> GetDefaultBackForAspectRatioAsync(float aspectRatio);
}
