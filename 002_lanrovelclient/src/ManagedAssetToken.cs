/*
 * Pairs a CatalogAssetToken with its last error code and its last error and last access times in
 * Unix seconds, both starting at creation time.
 */
using lanrovel.shared.CatalogsMgr;

public class ManagedAssetToken
{
    public CatalogAssetToken Token { get; set; }
    public int LastErrorCode { get; set; }
    public long LastErrorTime { get; set; } = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
    public long LastAccessed { get; set; } = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
}
