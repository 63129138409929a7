using lanrovel.shared.ClientServer.Common;
using lanrovel.shared.ClientServer.Users;
using Microsoft.Extensions.Logging;

namespace lanrovel.client.Network;

/// <inheritdoc cref="IGrantAccountsManager"/>
/// <param name="config">Server URLs; the UsersMgr port comes from <see cref="UmConfig.UsersMgrUrl"/>.</param>
/// <param name="login">Must be authenticated before any of the JWT-gated methods are called.</param>
/// <param name="loggerFactory">Used to wire a private <see cref="UsersMgrApiImpl"/>.</param>
public class GrantAccountsManager : IGrantAccountsManager, IDisposable
{
  private readonly IUsersMgrApi _api;
  private readonly ILogin _login;
  private readonly ILogger<GrantAccountsManager> _logger;

  /// <summary>The HttpClients THIS instance created and therefore disposes.</summary>
  private readonly HttpClient[]? _ownedHttpClients;
  private bool _disposed;

  /// <summary>
  /// Production path: a freshly-wired internal <see cref="UsersMgrApiImpl"/> the manager owns
  /// and disposes. Automation that already holds a logged-in api uses the second constructor.
  /// </summary>
  public GrantAccountsManager(UmConfig config, ILogin login, ILoggerFactory loggerFactory)
  {
    _login = login;
    HttpClient httpClient = config.CreateHttpClient(config.UsersMgrUrl);
    // The account traffic goes to UsersMgr; the second client talks to InteractionsMgr.
    var interactionsHttp = new HttpClient { BaseAddress = new Uri(config.InteractionsMgrUrl) };
    // Only clients created here are recorded, so Dispose releases these two; the internal
    // constructor leaves this null and disposes nothing.
    _ownedHttpClients = new[] { httpClient, interactionsHttp };
    _api = new UsersMgrApiImpl(loggerFactory.CreateLogger<UsersMgrApiImpl>(), httpClient,
      interactionsHttp);
    _logger = loggerFactory.CreateLogger<GrantAccountsManager>();
  }

  /// <summary>
  /// Automation-only composition seam: manager logic over ANY <see cref="IUsersMgrApi"/>
  /// and an already logged-in <see cref="ILogin"/>; the caller owns those.
  /// </summary>
  internal GrantAccountsManager(IUsersMgrApi api, ILogin login, ILogger<GrantAccountsManager> logger)
  {
    _api = api;
    _login = login;
    _logger = logger;
  }

  // the author-gated methods read the JWT at CALL time from the shared login, so a
  // re-login is picked up without re-wiring anything
  private string GetAuthorAccessToken()
  {
    if (!_login.IsAuthenticated())
      throw new InvalidOperationException("Not authenticated. Log in first.");
    return _login.AccessToken();
  }

  /// <inheritdoc/>
  public async Task<GrantAccount> CreateGrantAccountAsync(
    string grantType,
    string grantRef,
    int maxDurationInSecs,
    Dictionary<string, string> attributes)
  {
    var request = new CreateGrantAccountRequest
    {
      GrantType = grantType,
      GrantRef = grantRef,
      MaxDurationInSecs = maxDurationInSecs,
      Attributes = attributes ?? new Dictionary<string, string>()
    };
    GrantAccount grant = await _api.CreateGrantAccountAsync(request, GetAuthorAccessToken());
    _logger.LogInformation("Created grant {GrantId} (type={GrantType}, ref={GrantRef}, ttl={Ttl}s)",
      grant.GrantId, grantType, grantRef, grant.ExpiresAt - grant.CreatedAt);
    return grant;
  }

  /// <inheritdoc/>
  public async Task<bool> RevokeGrantAccountAsync(string grantId)
  {
    await _api.RevokeGrantAccountAsync(grantId, GetAuthorAccessToken());
    _logger.LogInformation("Revoked grant {GrantId}", grantId);
    // Always true once the call returns; a failed revoke surfaces as an exception from the api,
    // not as false.
    return true;
  }

  /// <inheritdoc/>
  public async Task<List<GrantAccount>> UpdateGrantAccountsMaxExpiry(
    List<string> grantIds,
    long maxExpiry)
  {
    var request = new UpdateGrantAccountsMaxExpiryRequest
    {
      GrantIds = grantIds ?? new List<string>(),
      MaxExpiry = maxExpiry
    };
    List<GrantAccount> updated =
      await _api.UpdateGrantAccountsMaxExpiryAsync(request, GetAuthorAccessToken());
    // Updated and requested counts are logged side by side, so a short list, e.g. 2/3, shows
    // grants the server did not change.
    _logger.LogInformation("Updated max-expiry of {Updated}/{Requested} grants to {MaxExpiry}",
      updated.Count, request.GrantIds.Count, maxExpiry);
    return updated;
  }

  /// <inheritdoc/>
  public Task<GrantAuthenticatedUserInfo> GrantAccountAuthenticateAsync(
    string grantId, string grantCode, string? displayName = null) =>
    // anonymous default — no JWT is attached
    _api.GrantAccountAuthenticateAsync(grantId, grantCode, displayName);

  /// <inheritdoc/>
  public Task<GrantAuthenticatedUserInfo> GrantAccountAuthenticateAsync(
    string grantId, string grantCode, bool asRealUser, string? displayName = null)
  {
    if (!asRealUser)
    {
      return _api.GrantAccountAuthenticateAsync(grantId, grantCode, displayName);
    }

    // the shared login is the authenticating principal this time
    if (!_login.IsAuthenticated())
      throw new InvalidOperationException(
        "asRealUser requires this manager to be created with the real user's authenticated ILogin.");
    // With asRealUser the JWT is attached and the signed-in account authenticates; without it the
    // call stays anonymous.
    return _api.GrantAccountAuthenticateAsync(grantId, grantCode, displayName,
      _login.AccessToken());
  }

  /// <inheritdoc/>
  public async Task<GrantAccount?> GetGrantAccountAsync(string grantId)
  {
    try
    {
      return await _api.GetGrantAccountAsync(grantId);
    }
    catch (ApiException ex) when (ex.ErrorCode == 404)
    {
      return null;
    }
  }

  /// <inheritdoc/>
  public Task<List<GrantAccount>> ListMyGrantAccounts() =>
    _api.ListMyGrantAccountsAsync(GetAuthorAccessToken());

  // Open-grant surface

  /// <summary>
  /// exp is computed on the server from now; the code is a bearer credential.
  /// On a server that does not mint open grants the plain grant it created is revoked
  /// before the throw (the revoke is best-effort: a failure there is only logged).
  /// </summary>
  public async Task<GrantAccount> CreateOpenGrantAccountAsync(
    string grantType,
    string grantRef,
    int maxDurationInSecs,
    int maxRedemptions,
    Dictionary<string, string> attributes)
  {
    // The caller's attributes are copied before max_redemptions is written, so the passed
    // dictionary is never modified and a caller-supplied max_redemptions is overwritten.
    var sealed_ = new Dictionary<string, string>(attributes ?? new Dictionary<string, string>());
    sealed_["max_redemptions"] = maxRedemptions.ToString();
    var request = new CreateGrantAccountRequest
    {
      GrantType = grantType,
      GrantRef = grantRef,
      MaxDurationInSecs = maxDurationInSecs,
      Attributes = sealed_,
      Open = true
    };
    GrantAccount grant = await _api.CreateGrantAccountAsync(request, GetAuthorAccessToken());
    // an open grant must come back with is_open and an open_code
    if (!grant.IsOpen || string.IsNullOrEmpty(grant.OpenCode))
    {
      try
      {
        // The revoke runs before the throw so the unwanted plain grant is not left live; a revoke
        // failure is logged and the InvalidOperationException is still thrown.
        await _api.RevokeGrantAccountAsync(grant.GrantId, GetAuthorAccessToken());
      }
      catch (Exception revokeFail)
      {
        _logger.LogWarning(revokeFail,
          "Could not revoke the plain grant {GrantId} an older server minted",
          grant.GrantId);
      }
      throw new InvalidOperationException(
        "This server does not mint open seat grants (UsersMgr 0.37.0 or later is required).");
    }
    _logger.LogInformation(
      "Created open grant {GrantId} (type={GrantType}, ref={GrantRef}, seats={Seats}, window={Ttl}s)",
      grant.GrantId, grantType, grantRef, maxRedemptions, grant.ExpiresAt - grant.CreatedAt);
    return grant;
  }

  /// <inheritdoc/>
  public async Task<GrantAccount> CloseGrantAccountAsync(string grantId)
  {
    GrantAccount grant = await _api.CloseGrantAccountAsync(grantId, GetAuthorAccessToken());
    _logger.LogInformation("Closed open grant {GrantId} after {Count} redemption(s)",
      grantId, grant.RedemptionCount);
    return grant;
  }

  /// <inheritdoc/>
  public async Task<GrantAccount> SetGrantMaxRedemptionsAsync(string grantId, int maxRedemptions)
  {
    GrantAccount grant =
      await _api.SetGrantMaxRedemptionsAsync(grantId, maxRedemptions, GetAuthorAccessToken());
    // A missing key leaves stored null, which is logged as is rather than throwing.
    grant.Attributes.TryGetValue("max_redemptions", out string? stored);
    // the SERVER's stored value is authoritative, so the caller hears a clamp (present count)
    _logger.LogInformation(
      "Open grant {GrantId} cap set to {Stored} (asked {Asked}, {Count} redeemed)",
      grantId, stored, maxRedemptions, grant.RedemptionCount);
    return grant;
  }

  /// <inheritdoc/>
  public Task<GrantAccount> GetOpenGrantAccountAsync(string code) =>
    _api.GetOpenGrantAccountAsync(code);

  /// <inheritdoc/>
  public Task<GrantAuthenticatedUserInfo> RedeemOpenGrantCodeAsync(
    string code, string? displayName = null, bool asRealUser = false)
  {
    // Without asRealUser the redemption is anonymous and needs no signed-in login.
    if (!asRealUser)
      return _api.RedeemOpenGrantCodeAsync(code, displayName);
    // the signed-in account is the redeeming principal
    if (!_login.IsAuthenticated())
      throw new InvalidOperationException(
        "asRealUser requires this manager to be created with the real user's authenticated ILogin.");
    return _api.RedeemOpenGrantCodeAsync(code, displayName, _login.AccessToken());
  }

  /// <inheritdoc/>
  public void Dispose()
  {
    if (_disposed)
      return;
    // The flag is set before disposing, so a repeated Dispose call returns at once and never
    // disposes the clients twice.
    _disposed = true;
    if (_ownedHttpClients != null)
    {
      foreach (HttpClient httpClient in _ownedHttpClients)
        httpClient.Dispose();
    }
  }
}
