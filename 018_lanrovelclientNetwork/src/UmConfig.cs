namespace lanrovel.client.Network;

/// <summary>
/// Where the users services live and how this app names itself to them. The auth and admin URLs
/// fall back to <see cref="UsersMgrUrl"/> when no separate gateway is configured.
/// </summary>
public class UmConfig
{
    public string UsersMgrUrl { get; init; } = "";
    public string UsersMgrAuthUrl { get; init; } = "";
    public string UsersMgrAdminUrl { get; init; } = "";
    public string InteractionsMgrUrl { get; init; } = "";

    /// <summary>Sent as client_id on sign-in and refresh; empty lets the server pick its default.</summary>
    public string AppClientId { get; init; } = "";

    /// <summary>Ask for the bglweb grant on every token refresh.</summary>
    public bool BglwebGrant { get; init; }

    /// <summary>One users manager serving sign-in, refresh and admin calls alike.</summary>
    public static UmConfig FromUrls(string usersMgrUrl, string interactionsMgrUrl) => new()
    {
        UsersMgrUrl = usersMgrUrl,
        UsersMgrAuthUrl = usersMgrUrl,
        UsersMgrAdminUrl = usersMgrUrl,
        InteractionsMgrUrl = interactionsMgrUrl,
    };

    /// <summary>
    /// A client rooted at <paramref name="url"/>; the caller owns and disposes it. Without a
    /// timeout the HttpClient default applies.
    /// </summary>
    public HttpClient CreateHttpClient(string url, TimeSpan? timeout = null)
    {
        var client = new HttpClient { BaseAddress = new Uri(url) };
        if (timeout is { } t) client.Timeout = t;
        return client;
    }
}
