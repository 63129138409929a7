/*
 * Wraps the user-management and interactions HTTP services behind IUsersMgrApi, turning each call
 * into a JSON request on one of up to four injected HttpClient instances. Most methods build a
 * request object and hand it to one of four private helpers (POST or GET, with or without a bearer
 * token). Each helper serializes with SnakeSerializer and passes the reply to ReadApiResponse,
 * which unwraps an ApiResponse envelope and turns failure into ApiException. A few methods build
 * the HttpRequestMessage themselves because they need PUT or DELETE, a 204 or 404 special case, or
 * the raw response text instead of the envelope. Where a request has a client id field the caller
 * left empty, the configured application client id is filled in before sending.
 */
using System.Net.Http.Json;
using Microsoft.Extensions.Logging;
using lanrovel.shared.InteractionsMgr;
using lanrovel.shared.ClientServer;
using lanrovel.shared.ClientServer.Common;
using lanrovel.shared.ClientServer.Models;
using lanrovel.shared.ClientServer.Users;
using lanrovel.shared.ClientServer.Users.UserPk;

namespace lanrovel.client.Network;

/// <summary>
/// Implementation of IUsersMgrApi calling UsersMgr and IM via generic HTTP helpers.
/// </summary>
internal class UsersMgrApiImpl(
    ILogger<UsersMgrApiImpl> logger,
    HttpClient usersMgrClient,
    HttpClient interactionsMgrClient,
    HttpClient? usersMgrAuthClient = null,
    string appClientId = "",
    HttpClient? usersMgrAdminClient = null) : IUsersMgrApi
{
    private readonly ILogger<UsersMgrApiImpl> _logger = logger;
    private readonly HttpClient _usersMgrClient = usersMgrClient;
    /// <summary>
    /// Password login, token refresh, user-pk challenge and login, and the bglweb grant go through
    /// this client; when none is injected they share the general user-management client.
    /// </summary>
    private readonly HttpClient _usersMgrAuthClient = usersMgrAuthClient ?? usersMgrClient;
    private readonly HttpClient _usersMgrAdminClient = usersMgrAdminClient ?? usersMgrClient;
    private readonly HttpClient _interactionsMgrClient = interactionsMgrClient;
    /// <summary>
    /// The ?? turns an explicit null argument into an empty string, so the client-id fill-ins below
    /// never copy null into a request.
    /// </summary>
    private readonly string _appClientId = appClientId ?? "";

    #region IM Gis

    /// <summary>
    /// Session start is anonymous; the associate variant below sends the same request type to a
    /// different endpoint with the caller's bearer token.
    /// </summary>
    public async Task<GisStartSessionResponse> StartGisSessionAsync(GisStartSessionRequest request)
        => await PostApiAsync<GisStartSessionResponse>(_interactionsMgrClient, "gis/start-session", request);

    public async Task<GisStartSessionResponse> StartGisAssociateSessionAsync(GisStartSessionRequest request, string accessToken)
        => await PostApiWithAuthAsync<GisStartSessionResponse>(_interactionsMgrClient, "gis/start-associate-session", request, accessToken);

    public async Task<GisSessionStatusResponse> PollGisSessionAsync(GisPollSessionRequest request)
        => await PostApiAsync<GisSessionStatusResponse>(_interactionsMgrClient, "gis/poll-session", request);

    #endregion

    #region IM MailOtp

    public async Task<MailOtpStartResponse> MailOtpLoginStartAsync(MailOtpLoginRequest request)
    {
        // The id is filled only when the caller left it null or empty, and this writes into the
        // caller's request object, so a reused request keeps the id after the call.
        if (string.IsNullOrEmpty(request.AppClientId)) request.AppClientId = _appClientId;
        return await PostApiAsync<MailOtpStartResponse>(_interactionsMgrClient, "mailotp/login", request);
    }

    public async Task<AuthenticatedUserInfo> MailOtpLoginVerifyAsync(MailOtpVerifyLoginRequest request)
    {
        if (string.IsNullOrEmpty(request.AppClientId)) request.AppClientId = _appClientId;
        return await PostApiAsync<AuthenticatedUserInfo>(_interactionsMgrClient, "mailotp/verify-login", request);
    }

    public async Task<MailOtpStartResponse> MailOtpAssociateStartAsync(MailOtpAssociateRequest request, string accessToken)
    {
        if (string.IsNullOrEmpty(request.AppClientId)) request.AppClientId = _appClientId;
        return await PostApiWithAuthAsync<MailOtpStartResponse>(_interactionsMgrClient, "mailotp/associate-email", request, accessToken);
    }

    public async Task<AuthenticatedUserInfo> MailOtpAssociateVerifyAsync(MailOtpVerifyAssociateRequest request, string accessToken)
    {
        if (string.IsNullOrEmpty(request.AppClientId)) request.AppClientId = _appClientId;
        return await PostApiWithAuthAsync<AuthenticatedUserInfo>(_interactionsMgrClient, "mailotp/verify-associate", request, accessToken);
    }

    /// <summary>
    /// The result is discarded, but ReadApiResponse still throws if the envelope reports failure or
    /// carries no data, so callers see errors even here.
    /// </summary>
    public async Task MailOtpResendAsync(MailOtpResendRequest request)
        => await PostApiAsync<object>(_interactionsMgrClient, "mailotp/resend", request);

    #endregion

    #region UsersMgr

    public async Task<AuthenticatedUserInfo> UserPassLoginAsync(string username, string password, string clientId = "")
    {
        // An empty clientId argument falls back to the configured application id, so a caller can
        // override the id per login.
        var requestBody = new Dictionary<string, string>
        {
            ["username"] = username,
            ["password"] = password,
            ["client_id"] = string.IsNullOrEmpty(clientId) ? _appClientId : clientId
        };
        return await PostApiAsync<AuthenticatedUserInfo>(_usersMgrAuthClient, "userpass/login", requestBody);
    }

    public async Task<AuthenticatedUserInfo> RefreshTokenAsync(string userUid, string refreshToken, bool forceRefresh = false, bool bglwebGrant = false)
    {
        // ClientId always comes from the configured application id here; unlike
        // UserPassLoginAsync, there is no per-call override.
        var requestBody = new LanrovelRefreshTokenRequest
        {
            UserUid = userUid,
            RefreshToken = refreshToken,
            ForceRefresh = forceRefresh,
            BglwebGrant = bglwebGrant,
            ClientId = _appClientId
        };
        return await PostApiAsync<AuthenticatedUserInfo>(_usersMgrAuthClient, "oauth/refreshtoken", requestBody);
    }

    public async Task<string?> GetUserUidByNameAsync(string username, string accessToken)
    {
        // Escaping keeps spaces or '&' from breaking the query string: "a b&c" is sent as
        // "a%20b%26c".
        var url = $"user/byname?username={Uri.EscapeDataString(username)}";
        _logger.LogInformation("↑ GET {Url}", url);
        using var request = new HttpRequestMessage(HttpMethod.Get, url);
        request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", accessToken);
        // Sent directly rather than through GetApiWithAuthAsync because the reply is read as raw
        // text, not as an ApiResponse envelope.
        var response = await _usersMgrClient.SendAsync(request);
        // A 404 means no such user and becomes null; any other non-success status throws
        // HttpRequestException from EnsureSuccessStatusCode.
        if (response.StatusCode == System.Net.HttpStatusCode.NotFound)
            return null;
        response.EnsureSuccessStatusCode();
        // The whole body is returned as the uid, with no trimming or JSON parsing.
        return await response.Content.ReadAsStringAsync();
    }

    public async Task<UserLookupResponse> GetUsersByUidsAsync(List<string> uids, string accessToken)
    {
        // Null or empty input returns an empty response without any network call.
        if (uids == null || uids.Count == 0) return new UserLookupResponse();
        var request = new UserLookupRequest { Uids = uids };
        return await PostApiWithAuthAsync<UserLookupResponse>(_usersMgrClient, "user/lookup", request, accessToken);
    }

    public async Task<List<ServerAuthMethod>?> GetAuthMethodsAsync(string username, string accessToken = "")
    {
        var url = $"user/auth-methods?username={Uri.EscapeDataString(username)}";
        // An empty or null token sends the lookup anonymously; otherwise the same URL is sent with
        // a bearer header.
        if (string.IsNullOrEmpty(accessToken))
            return await GetApiAsync<List<ServerAuthMethod>>(_usersMgrClient, url);
        else
            return await GetApiWithAuthAsync<List<ServerAuthMethod>>(_usersMgrClient, url, accessToken);
    }

    public async Task<UserDataAttributes?> GetUserAttributesAsync(string accessToken)
        => await GetApiWithAuthAsync<UserDataAttributes>(_usersMgrClient, "user/attributes", accessToken);

    public async Task<List<ServerAuthMethod>?> GetAuthMethodsByEmailAsync(string email, string accessToken = "")
    {
        var url = $"user/auth-methods-by-email?email={Uri.EscapeDataString(email)}";
        if (string.IsNullOrEmpty(accessToken))
            return await GetApiAsync<List<ServerAuthMethod>>(_usersMgrClient, url);
        else
            return await GetApiWithAuthAsync<List<ServerAuthMethod>>(_usersMgrClient, url, accessToken);
    }

    public async Task<RenamedAuthenticatedUserInfo> SetUsernameAsync(SetUsernameRequest request, string accessToken)
    {
        // Same fill-in rule as the mail-OTP requests, but on the ClientId property.
        if (string.IsNullOrEmpty(request.ClientId)) request.ClientId = _appClientId;
        return await PostApiWithAuthAsync<RenamedAuthenticatedUserInfo>(_usersMgrClient, "user/set-username", request, accessToken);
    }

    /// <summary>
    /// Targets a user by uid under the pia path using the caller's token on the general client;
    /// AdminSetUsernameAsync instead targets by username on the admin client.
    /// </summary>
    public async Task<RenamedUser> PiaSetUsernameAsync(string userUid, string newUsername, string accessToken)
    {
        var req = new PiaSetUsernameRequest { UserUid = userUid, Username = newUsername };
        return await PostApiWithAuthAsync<RenamedUser>(_usersMgrClient, "pia/users/set-username", req, accessToken);
    }

    public async Task<User> PiaSetUsernameChangeAllowedAsync(string userUid, bool allowed, string accessToken)
    {
        var req = new PiaSetUsernameChangeAllowedRequest { UserUid = userUid, Allowed = allowed };
        return await PostApiWithAuthAsync<User>(_usersMgrClient, "pia/users/set-username-change-allowed", req, accessToken);
    }

    /// <summary>
    /// Anonymous lookup that, like GetUserUidByNameAsync, returns the raw body text and maps 404 to
    /// null.
    /// </summary>
    public async Task<string?> FindUsernameByEmailAsync(string email)
    {
        var url = $"user/by-email?email={Uri.EscapeDataString(email)}";
        _logger.LogInformation("↑ GET {Url}", url);
        var response = await _usersMgrClient.GetAsync(url);
        if (response.StatusCode == System.Net.HttpStatusCode.NotFound)
            return null;
        response.EnsureSuccessStatusCode();
        return await response.Content.ReadAsStringAsync();
    }

    /// <summary>
    /// Acts on the user identified by the token; AdminGisDissociateAsync names the user explicitly
    /// instead.
    /// </summary>
    public async Task GisDissociateAsync(string gisUid, string accessToken)
    {
        var dissociateRequest = new GisDissociateRequest { GisUid = gisUid };
        await PostApiWithAuthAsync<object>(_usersMgrClient, "user/gis-dissociate", dissociateRequest, accessToken);
    }

    public async Task MailOtpDissociateAsync(string email, string accessToken)
    {
        var dissociateRequest = new MailOtpDissociateRequest { Email = email };
        await PostApiWithAuthAsync<object>(_usersMgrClient, "user/mailotp-dissociate", dissociateRequest, accessToken);
    }

    /// <summary>
    /// The challenge is fetched anonymously from the auth client; the login and associate calls
    /// below fill in ClientId when the caller left it empty.
    /// </summary>
    public async Task<UserPkChallengeResponse> UserPkLoginChallengeAsync(UserPkChallengeRequest request)
        => await PostApiAsync<UserPkChallengeResponse>(_usersMgrAuthClient, "userpk/challenge", request);

    public async Task<AuthenticatedUserInfo> UserPkLoginVerifyAsync(UserPkLoginRequest request)
    {
        if (string.IsNullOrEmpty(request.ClientId)) request.ClientId = _appClientId;
        return await PostApiAsync<AuthenticatedUserInfo>(_usersMgrAuthClient, "userpk/login", request);
    }

    public async Task<AuthenticatedUserInfo> UserPkAssociateAsync(UserPkAssociateRequest request, string accessToken)
    {
        if (string.IsNullOrEmpty(request.ClientId)) request.ClientId = _appClientId;
        // Associating a key is an authenticated call on the general client, not the auth client.
        return await PostApiWithAuthAsync<AuthenticatedUserInfo>(_usersMgrClient, "userpk/associate", request, accessToken);
    }

    /// <summary>
    /// An empty anonymous object gives a POST whose body is an empty JSON object.
    /// </summary>
    public async Task UserPkDissociateAsync(string accessToken)
        => await PostApiWithAuthAsync<object>(_usersMgrClient, "user/userpk-dissociate", new { }, accessToken);

    public async Task<string> GetJwksAsync()
    {
        _logger.LogInformation("↑ GET auth/.well-known/jwks.json");
        // The key set is returned as raw JSON text, bypassing the envelope; any non-success status
        // throws.
        var response = await _usersMgrClient.GetAsync("auth/.well-known/jwks.json");
        response.EnsureSuccessStatusCode();
        return await response.Content.ReadAsStringAsync();
    }

    public async Task<CursorPagedList<AdminUserListResponse>?> ListTestUsersAsync(string? usernamePrefix, int pageSize, string? cursor, string accessToken)
    {
        // Filters are appended only when non-empty: pageSize 20, prefix "ab" and no cursor yield
        // "test/list-users?pageSize=20&usernamePrefix=ab".
        var url = $"test/list-users?pageSize={pageSize}";
        if (!string.IsNullOrEmpty(usernamePrefix)) url += $"&usernamePrefix={Uri.EscapeDataString(usernamePrefix)}";
        if (!string.IsNullOrEmpty(cursor)) url += $"&cursor={Uri.EscapeDataString(cursor)}";
        return await GetApiWithAuthAsync<CursorPagedList<AdminUserListResponse>>(_usersMgrClient, url, accessToken);
    }

    public async Task<CursorPagedList<AdminUserListResponse>?> ListUsersAsync(string? usernameFilter, int pageSize, string? cursor, string accessToken)
    {
        // Built the same way as the test listing, but the filter goes out as the username
        // parameter and the call uses the admin client.
        var url = $"admin/users/list?pageSize={pageSize}";
        if (!string.IsNullOrEmpty(usernameFilter)) url += $"&username={Uri.EscapeDataString(usernameFilter)}";
        if (!string.IsNullOrEmpty(cursor)) url += $"&cursor={Uri.EscapeDataString(cursor)}";
        return await GetApiWithAuthAsync<CursorPagedList<AdminUserListResponse>>(_usersMgrAdminClient, url, accessToken);
    }

    public async Task<TestUsersCreatedResponse?> CreateTestUsersAsync(List<string> usernames, string accessToken)
    {
        var request = new { Usernames = usernames };
        // Test-user creation, generation and cleanup all use the general client with the caller's
        // token.
        return await PostApiWithAuthAsync<TestUsersCreatedResponse>(_usersMgrClient, "test/create-users", request, accessToken);
    }

    public async Task<TestUsersCreatedResponse?> GenerateTestUsersAsync(string prefix, int count, string accessToken, List<string>? addedRoles = null)
    {
        var request = new { Prefix = prefix, Count = count, AddedRoles = addedRoles };
        return await PostApiWithAuthAsync<TestUsersCreatedResponse>(_usersMgrClient, "test/generate-users", request, accessToken);
    }

    public async Task<TestCleanupResponse?> CleanupGeneratedUsersAsync(string prefix, string accessToken)
    {
        var request = new { Prefix = prefix };
        return await PostApiWithAuthAsync<TestCleanupResponse>(_usersMgrClient, "test/cleanup-generated-users", request, accessToken);
    }

    public async Task<User?> CreateOrUpdateManagedUserAsync(string username, string? password, string? roles, string? category, string? uid, string accessToken)
    {
        // Built by hand so a 204 reply can return null before envelope parsing; uid, password,
        // roles and category are forwarded even when null.
        var body = SnakeSerializer.Serialize(new { Uid = uid, Username = username, Password = password, Roles = roles, Category = category });
        using var request = new HttpRequestMessage(HttpMethod.Post, "admin/create-users")
        {
            Content = new StringContent(body, System.Text.Encoding.UTF8, "application/json")
        };
        request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", accessToken);
        _logger.LogInformation("↑ POST admin/create-users (authenticated)");
        using var response = await _usersMgrAdminClient.SendAsync(request);
        // A 204 has no body, so returning here keeps an empty body away from ReadApiResponse;
        // every other status goes through the envelope check.
        if (response.StatusCode == System.Net.HttpStatusCode.NoContent)
            return null;
        return await ReadApiResponse<User>(response, "admin/create-users");
    }

    public async Task AdminAssociateMailOtpAsync(string username, string email, string accessToken)
    {
        var request = new AdminMailOtpRequest { Username = username, Email = email };
        await PostApiWithAuthAsync<object>(_usersMgrAdminClient, "admin/users/mailotp-associate", request, accessToken);
    }

    public async Task AdminDissociateMailOtpAsync(string username, string email, string accessToken)
    {
        var request = new AdminMailOtpRequest { Username = username, Email = email };
        await PostApiWithAuthAsync<object>(_usersMgrAdminClient, "admin/users/mailotp-dissociate", request, accessToken);
    }

    public async Task<AdminUserListResponse?> AdminGetUserByEmailAsync(string email, string accessToken)
    {
        var url = $"admin/users/by-email?email={Uri.EscapeDataString(email)}";
        using var request = new HttpRequestMessage(HttpMethod.Get, url);
        request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", accessToken);
        _logger.LogInformation("↑ GET {Url} (authenticated)", url);
        using var response = await _usersMgrAdminClient.SendAsync(request);
        // A 404 becomes null before EnsureSuccessStatusCode would throw for it.
        if (response.StatusCode == System.Net.HttpStatusCode.NotFound) return null;
        response.EnsureSuccessStatusCode();
        // This path reads the envelope but ignores its Success flag and error fields, returning
        // Data, which may be null.
        var apiResult = SnakeSerializer.Deserialize<ApiResponse<AdminUserListResponse>>(await response.Content.ReadAsStringAsync());
        return apiResult?.Data;
    }

    /// <summary>
    /// The admin setters below all identify the user by username and post to the admin client with
    /// the caller's token.
    /// </summary>
    public async Task<User> AdminSetPasswordAsync(string username, string password, string accessToken)
    {
        var request = new AdminSetPasswordRequest { Username = username, Password = password };
        return await PostApiWithAuthAsync<User>(_usersMgrAdminClient, "admin/users/set-password", request, accessToken);
    }

    public async Task<User> AdminSetRolesAsync(string username, List<string> roles, string accessToken)
    {
        var request = new AdminSetRolesRequest { Username = username, Roles = roles };
        return await PostApiWithAuthAsync<User>(_usersMgrAdminClient, "admin/users/set-roles", request, accessToken);
    }

    public async Task<RenamedUser> AdminSetUsernameAsync(string username, string newUsername, string accessToken)
    {
        var request = new AdminSetUsernameRequest { Username = username, NewUsername = newUsername };
        return await PostApiWithAuthAsync<RenamedUser>(_usersMgrAdminClient, "admin/users/set-username", request, accessToken);
    }

    public async Task<User> AdminSetUsernameChangeAllowedAsync(string username, bool allowed, string accessToken)
    {
        var request = new AdminSetUsernameChangeAllowedRequest { Username = username, Allowed = allowed };
        return await PostApiWithAuthAsync<User>(_usersMgrAdminClient, "admin/users/set-username-change-allowed", request, accessToken);
    }

    public async Task AdminGisDissociateAsync(string username, string gisUid, string accessToken)
    {
        var dissociateRequest = new AdminGisDissociateRequest { Username = username, GisUid = gisUid };
        await PostApiWithAuthAsync<object>(_usersMgrAdminClient, "admin/users/gis-dissociate", dissociateRequest, accessToken);
    }

    public async Task AdminUserPkDissociateAsync(string username, string accessToken)
    {
        var request = new AdminUsernameRequest { Username = username };
        await PostApiWithAuthAsync<object>(_usersMgrAdminClient, "admin/users/userpk-dissociate", request, accessToken);
    }

    public async Task<List<AdminTokenInfo>?> AdminGetUserTokensAsync(string username, string accessToken)
    {
        var url = $"admin/users/tokens?username={Uri.EscapeDataString(username)}";
        return await GetApiWithAuthAsync<List<AdminTokenInfo>>(_usersMgrAdminClient, url, accessToken);
    }

    public async Task AdminRevokeUserTokensAsync(string username, string? tokenFingerprint, string accessToken)
    {
        // The fingerprint is optional and forwarded unchanged, null included.
        var request = new AdminTokenRevokeRequest { Username = username, TokenFingerprint = tokenFingerprint };
        await PostApiWithAuthAsync<object>(_usersMgrAdminClient, "admin/users/tokens/revoke", request, accessToken);
    }

    public async Task<GrantAccount?> CreateGrantAccountAsync(CreateGrantAccountRequest request, string accessToken)
        => await PostApiWithAuthAsync<GrantAccount>(_usersMgrClient, "grants", request, accessToken);

    public async Task RevokeGrantAccountAsync(string grantId, string accessToken)
    {
        // The id is escaped because it becomes a path segment: "a/b" is sent as "a%2Fb" instead of
        // adding a segment.
        var url = $"grants/{Uri.EscapeDataString(grantId)}";
        using var request = new HttpRequestMessage(HttpMethod.Delete, url);
        request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", accessToken);
        _logger.LogInformation("↑ DELETE {Url} (authenticated)", url);
        using var response = await _usersMgrClient.SendAsync(request);
        // The data is discarded; this call only makes ReadApiResponse throw when the envelope
        // reports failure or carries no data.
        await ReadApiResponse<object>(response, url);
    }

    public async Task<List<GrantAccount>> ListMyGrantAccountsAsync(string accessToken)
        => await GetApiWithAuthAsync<List<GrantAccount>>(_usersMgrClient, "grants", accessToken);

    public async Task<List<GrantAccount>> UpdateGrantAccountsMaxExpiryAsync(UpdateGrantAccountsMaxExpiryRequest request, string accessToken)
    {
        // PUT is not covered by the helpers, so the request is built here with the same
        // serializer, content type and bearer header they use.
        var body = SnakeSerializer.Serialize(request);
        using var req = new HttpRequestMessage(HttpMethod.Put, "grants/maxexpiry")
        {
            Content = new StringContent(body, System.Text.Encoding.UTF8, "application/json")
        };
        req.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", accessToken);
        _logger.LogInformation("↑ PUT {Url} (authenticated)", "grants/maxexpiry");
        using var response = await _usersMgrClient.SendAsync(req);
        return await ReadApiResponse<List<GrantAccount>>(response, "grants/maxexpiry");
    }

    public async Task<GrantAccount?> GetGrantAccountAsync(string grantId)
    {
        try
        {
            // Any ApiException with code 404 becomes null, whether the 404 came from the
            // envelope's ErrorCode or from the HTTP status when ErrorCode was 0; other failures
            // still throw.
            return await GetApiAsync<GrantAccount>(_usersMgrClient, $"grants/{Uri.EscapeDataString(grantId)}");
        }
        catch (ApiException ex) when (ex.ErrorCode == 404)
        {
            return null;
        }
    }

    public async Task<GrantAuthenticatedUserInfo?> GrantAccountAuthenticateAsync(
        string grantId, string grantCode, string? displayName = null, string? realUserAccessToken = null)
    {
        // AsRealUser is true exactly when a token is passed, even an empty one, and the same test
        // below decides whether the request is authenticated.
        var request = new GrantAccountAuthenticateRequest
        {
            GrantId = grantId,
            GrantCode = grantCode,
            DisplayName = displayName,
            AsRealUser = realUserAccessToken != null
        };

        if (realUserAccessToken != null)
            return await PostApiWithAuthAsync<GrantAuthenticatedUserInfo>(_usersMgrClient, "grants/authenticate", request, realUserAccessToken);

        return await PostApiAsync<GrantAuthenticatedUserInfo>(_usersMgrClient, "grants/authenticate", request);
    }

    public async Task<GrantAccount?> GetOpenGrantAccountAsync(string code)
    {
        try
        {
            // The code is normalized before escaping, and RedeemOpenGrantCodeAsync normalizes the
            // same way, so lookup and redeem send it in one form.
            return await GetApiAsync<GrantAccount>(_usersMgrClient,
                $"grants/og/{Uri.EscapeDataString(OpenGrantCodes.Normalize(code))}");
        }
        catch (ApiException ex) when (ex.ErrorCode == 404)
        {
            return null;
        }
    }

    public async Task<GrantAuthenticatedUserInfo?> RedeemOpenGrantCodeAsync(
        string code, string? displayName = null, string? realUserAccessToken = null)
    {
        // As with grant authentication, AsRealUser and the choice of authenticated request both
        // follow whether a token is passed.
        var request = new OpenGrantRedeemRequest
        {
            Code = OpenGrantCodes.Normalize(code),
            DisplayName = displayName,
            AsRealUser = realUserAccessToken != null
        };

        if (realUserAccessToken != null)
            return await PostApiWithAuthAsync<GrantAuthenticatedUserInfo>(
                _usersMgrClient, "grants/og/redeem", request, realUserAccessToken);

        return await PostApiAsync<GrantAuthenticatedUserInfo>(
            _usersMgrClient, "grants/og/redeem", request);
    }

    public async Task<GrantAccount?> CloseGrantAccountAsync(string grantId, string accessToken)
    {
        var url = $"grants/{Uri.EscapeDataString(grantId)}/close";
        // The PUT carries an empty JSON object as body; the grant id is only in the path.
        using var request = new HttpRequestMessage(HttpMethod.Put, url)
        {
            Content = new StringContent("{}", System.Text.Encoding.UTF8, "application/json")
        };
        request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", accessToken);
        _logger.LogInformation("↑ PUT {Url} (authenticated)", url);
        using var response = await _usersMgrClient.SendAsync(request);
        return await ReadApiResponse<GrantAccount>(response, url);
    }

    public async Task<GrantAccount?> SetGrantMaxRedemptionsAsync(string grantId, int maxRedemptions, string accessToken)
    {
        // The new limit goes in the body and the grant id in the escaped path; the reply is the
        // grant as returned in the envelope.
        var url = $"grants/{Uri.EscapeDataString(grantId)}/max_redemptions";
        var req = new SetGrantMaxRedemptionsRequest { MaxRedemptions = maxRedemptions };
        using var request = new HttpRequestMessage(HttpMethod.Put, url)
        {
            Content = new StringContent(SnakeSerializer.Serialize(req), System.Text.Encoding.UTF8, "application/json")
        };
        request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", accessToken);
        _logger.LogInformation("↑ PUT {Url} (authenticated)", url);
        using var response = await _usersMgrClient.SendAsync(request);
        return await ReadApiResponse<GrantAccount>(response, url);
    }

    public async Task<bool> BglwebGrantAsync(string accessToken)
    {
        // An empty or null token returns false without any request.
        if (string.IsNullOrEmpty(accessToken)) return false;
        const string url = "oauth/bglweb-grant";
        using var request = new HttpRequestMessage(HttpMethod.Post, url)
        {
            Content = new StringContent("{}", System.Text.Encoding.UTF8, "application/json")
        };
        request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", accessToken);
        _logger.LogInformation("↑ POST {Url} (authenticated)", url);
        using var response = await _usersMgrAuthClient.SendAsync(request);
        // Only the status decides the result, and the body is never read: a 4xx or 5xx reply
        // returns false rather than throwing, while transport failures from SendAsync still
        // propagate.
        return response.IsSuccessStatusCode;
    }

    #endregion

    #region private

    /// <summary>
    /// Anonymous POST: serializes the body, posts it, and unwraps the envelope; the caller's choice
    /// of client decides which service receives it.
    /// </summary>
    private async Task<T?> PostApiAsync<T>(HttpClient client, string endpoint, object body) where T : class
    {
        var json = SnakeSerializer.Serialize(body);
        var content = new StringContent(json, System.Text.Encoding.UTF8, "application/json");
        _logger.LogInformation("↑ POST {Url}", endpoint);
        var response = await client.PostAsync(endpoint, content);
        return await ReadApiResponse<T>(response, endpoint);
    }

    /// <summary>
    /// SendAsync with a per-request message is used so the bearer token goes only on this call;
    /// setting it on the client's default headers would apply it to every call sharing that client.
    /// </summary>
    private async Task<T?> PostApiWithAuthAsync<T>(HttpClient client, string endpoint, object body, string accessToken) where T : class
    {
        var json = SnakeSerializer.Serialize(body);
        var request = new HttpRequestMessage(HttpMethod.Post, endpoint)
        {
            Content = new StringContent(json, System.Text.Encoding.UTF8, "application/json")
        };
        request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", accessToken);
        _logger.LogInformation("↑ POST {Url} (authenticated)", endpoint);
        var response = await client.SendAsync(request);
        return await ReadApiResponse<T>(response, endpoint);
    }

    /// <summary>
    /// Anonymous GET; the caller must escape any query values already placed in the URL.
    /// </summary>
    private async Task<T?> GetApiAsync<T>(HttpClient client, string url) where T : class
    {
        _logger.LogInformation("↑ GET {Url}", url);
        var response = await client.GetAsync(url);
        return await ReadApiResponse<T>(response, url);
    }

    /// <summary>
    /// Authenticated GET with the same per-request bearer header as PostApiWithAuthAsync.
    /// </summary>
    private async Task<T?> GetApiWithAuthAsync<T>(HttpClient client, string url, string accessToken) where T : class
    {
        var request = new HttpRequestMessage(HttpMethod.Get, url);
        request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", accessToken);
        _logger.LogInformation("↑ GET {Url} (authenticated)", url);
        var response = await client.SendAsync(request);
        return await ReadApiResponse<T>(response, url);
    }

    /// <summary>
    /// Success is decided by the envelope, not the HTTP status, so a 500 reply whose body reports
    /// success with data still returns that data. The method never returns null: every path either
    /// returns non-null Data or throws.
    /// </summary>
    private async Task<T?> ReadApiResponse<T>(HttpResponseMessage response, string endpoint) where T : class
    {
        var body = await response.Content.ReadAsStringAsync();
        var apiResult = SnakeSerializer.Deserialize<ApiResponse<T>>(body);
        if (apiResult == null)
            throw new ApiException((int)response.StatusCode, $"Null response from {endpoint}") { ServerVerdict = false };
        if (!apiResult.Success || apiResult.Data == null)
        {
            // The server's own ErrorCode wins and only 0 falls back to the HTTP status: ErrorCode
            // 409 on an HTTP 200 reply raises ApiException(409), while ErrorCode 0 on HTTP 401
            // raises ApiException(401).
            var statusCode = apiResult.ErrorCode != 0 ? (System.Net.HttpStatusCode)apiResult.ErrorCode : response.StatusCode;
            // A missing error message is replaced by one naming the endpoint, and ServerVerdict
            // true marks that the failure came from the envelope.
            throw new ApiException((int)statusCode, apiResult.ErrorMessage ?? $"Request to {endpoint} failed") { ServerVerdict = true };
        }
        return apiResult.Data;
    }

    #endregion
}
