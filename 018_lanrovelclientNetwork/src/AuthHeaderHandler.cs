using System.Net.Http.Headers;

namespace lanrovel.client.Network;

/// <summary>
/// Attaches the current JWT <c>Authorization: Bearer &lt;token&gt;</c> header to every outgoing
/// request. Reads the token lazily from the supplied login, so callers don't have to re-wrap
/// their clients whenever the token changes.
/// </summary>
public sealed class AuthHeaderHandler : DelegatingHandler
{
  private readonly ILogin _login;

  public AuthHeaderHandler(ILogin login)
  {
    _login = login;
  }

  protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request,
    CancellationToken ct)
  {
    // The token is read on every send, so a token refreshed on the shared login reaches the next
    // request with no re-wiring; nothing here checks that the login is authenticated.
    string token = _login.AccessToken();
    request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
    return await base.SendAsync(request, ct);
  }
}
