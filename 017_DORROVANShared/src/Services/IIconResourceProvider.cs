namespace DORROVAN.Shared.Services;

/// <summary>
/// Platform-owned default icons per envelope type ("dice", "token", "playmat", "board"…),
/// used as a new component's thumbnail. The host registers it.
/// </summary>
public interface IIconResourceProvider
{
    /// <summary>PNG bytes of the type's icon, or null/empty when there is none.</summary>
    Task<byte[]?> GetIconBytesForTypeAsync(string iconType);
}
