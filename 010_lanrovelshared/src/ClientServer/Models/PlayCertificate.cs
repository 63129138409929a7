namespace lanrovel.shared.ClientServer.Models;

/**
 * PlayCertificate -- the signed token identifying a table, its issue time and the key that signed it.
 */
public sealed class PlayCertificate
{
    public string TableUid { get; set; } = "";
    public string TableName { get; set; } = "";
    public long IssuedAt { get; set; }
    public string KeyId { get; set; } = "";

    /// <summary>
    /// Covers the fields above, produced with the key named by KeyId.
    /// </summary>
    public string Signature { get; set; } = "";
}
