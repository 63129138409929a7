using lanrovel.shared.InteractionsMgr;
using lanrovel.shared.ClientServer.Common;
using lanrovel.shared.ClientServer.Models;
using lanrovel.shared.ClientServer.Users;
using lanrovel.shared.ClientServer.Users.UserPk;

namespace lanrovel.client.Network;

/// <summary>
/// The UsersMgr and InteractionsMgr REST calls the client makes, one method per endpoint (see UsersMgrApiImpl).
/// Calls that take an access token send it as a bearer header on that request only.
/// </summary>
public interface IUsersMgrApi
{
    // IM Gis
    Task<GisStartSessionResponse> StartGisSessionAsync(GisStartSessionRequest request);
    /// <summary>
    /// The associate calls carry the signed-in caller's access token; the login and poll calls take
    /// none, so they can run before any sign-in.
    /// </summary>
    Task<GisStartSessionResponse> StartGisAssociateSessionAsync(GisStartSessionRequest request, string accessToken);
    Task<GisSessionStatusResponse> PollGisSessionAsync(GisPollSessionRequest request);

    // IM MailOtp
    Task<MailOtpStartResponse> MailOtpLoginStartAsync(MailOtpLoginRequest request);
    /// <summary>
    /// Only the verify step returns an AuthenticatedUserInfo; the start step's response is not a
    /// session.
    /// </summary>
    Task<AuthenticatedUserInfo> MailOtpLoginVerifyAsync(MailOtpVerifyLoginRequest request);
    Task<MailOtpStartResponse> MailOtpAssociateStartAsync(MailOtpAssociateRequest request, string accessToken);
    Task<AuthenticatedUserInfo> MailOtpAssociateVerifyAsync(MailOtpVerifyAssociateRequest request, string accessToken);
    /// <summary>
    /// Resend takes no access token and returns nothing.
    /// </summary>
    Task MailOtpResendAsync(MailOtpResendRequest request);

    // UsersMgr
    Task<AuthenticatedUserInfo> UserPassLoginAsync(string username, string password, string clientId = "");
    /// <summary>
    /// bglwebGrant is the per-call form of UmConfig.BglwebGrant, which asks for that grant on every
    /// refresh.
    /// </summary>
    Task<AuthenticatedUserInfo> RefreshTokenAsync(string userUid, string refreshToken, bool forceRefresh = false, bool bglwebGrant = false);
    Task<string?> GetUserUidByNameAsync(string username, string accessToken);
    Task<UserLookupResponse> GetUsersByUidsAsync(List<string> uids, string accessToken);
    Task<List<ServerAuthMethod>?> GetAuthMethodsAsync(string username, string accessToken = "");
    Task<UserDataAttributes?> GetUserAttributesAsync(string accessToken);
    Task<List<ServerAuthMethod>?> GetAuthMethodsByEmailAsync(string email, string accessToken = "");
    Task<RenamedAuthenticatedUserInfo> SetUsernameAsync(SetUsernameRequest request, string accessToken);
    Task<RenamedUser> PiaSetUsernameAsync(string userUid, string newUsername, string accessToken);
    Task<User> PiaSetUsernameChangeAllowedAsync(string userUid, bool allowed, string accessToken);
    /// <summary>
    /// One of the few calls that take no access token, like GetGrantAccountAsync and the open-grant
    /// calls below.
    /// </summary>
    Task<string?> FindUsernameByEmailAsync(string email);
    Task GisDissociateAsync(string gisUid, string accessToken);
    Task MailOtpDissociateAsync(string email, string accessToken);
    Task<UserPkChallengeResponse> UserPkLoginChallengeAsync(UserPkChallengeRequest request);
    Task<AuthenticatedUserInfo> UserPkLoginVerifyAsync(UserPkLoginRequest request);
    Task<AuthenticatedUserInfo> UserPkAssociateAsync(UserPkAssociateRequest request, string accessToken);
    Task UserPkDissociateAsync(string accessToken);
    /// <summary>
    /// Both listings are cursor paged: pass the cursor from the returned page to get the next page.
    /// </summary>
    Task<CursorPagedList<AdminUserListResponse>?> ListTestUsersAsync(string? usernamePrefix, int pageSize, string? cursor, string accessToken);
    Task<CursorPagedList<AdminUserListResponse>?> ListUsersAsync(string? usernameFilter, int pageSize, string? cursor, string accessToken);
    Task<TestUsersCreatedResponse?> CreateTestUsersAsync(List<string> usernames, string accessToken);
    Task<TestUsersCreatedResponse?> GenerateTestUsersAsync(string prefix, int count, string accessToken, List<string>? addedRoles = null);
    Task<TestCleanupResponse?> CleanupGeneratedUsersAsync(string prefix, string accessToken);
    Task<User?> CreateOrUpdateManagedUserAsync(string username, string? password, string? roles, string? category, string? uid, string accessToken);
    Task<GrantAccount?> CreateGrantAccountAsync(CreateGrantAccountRequest request, string accessToken);
    Task RevokeGrantAccountAsync(string grantId, string accessToken);
    Task<List<GrantAccount>> ListMyGrantAccountsAsync(string accessToken);
    Task<List<GrantAccount>> UpdateGrantAccountsMaxExpiryAsync(UpdateGrantAccountsMaxExpiryRequest request, string accessToken);
    Task<GrantAccount?> GetGrantAccountAsync(string grantId);
    /// <summary>
    /// A grant sign-in needs no access token; realUserAccessToken may carry a signed-in user's
    /// token as well.
    /// </summary>
    Task<GrantAuthenticatedUserInfo?> GrantAccountAuthenticateAsync(string grantId, string grantCode, string? displayName = null, string? realUserAccessToken = null);
    Task<GrantAccount?> GetOpenGrantAccountAsync(string code);
    Task<GrantAuthenticatedUserInfo?> RedeemOpenGrantCodeAsync(string code, string? displayName = null, string? realUserAccessToken = null);
    Task<GrantAccount?> CloseGrantAccountAsync(string grantId, string accessToken);
    Task<GrantAccount?> SetGrantMaxRedemptionsAsync(string grantId, int maxRedemptions, string accessToken);
    Task<bool> BglwebGrantAsync(string accessToken);
}
