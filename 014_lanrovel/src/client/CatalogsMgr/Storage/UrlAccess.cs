namespace lanrovel.client.CatalogsMgr.Storage;

/// <summary>
/// A temporary-use URL to an asset, with the token granting access to it.
/// </summary>
public class UrlAccess
{
    /// <summary>
    /// Empty rather than null when unset, so callers can test for an empty string.
    /// </summary>
    public string Url { get; set; } = "";

    /// <summary>
    /// Sent with Url to gain access; the two belong together.
    /// </summary>
    public string AssetToken { get; set; } = "";
}
