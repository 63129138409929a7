/*
 * Declares the result types for sign-in and account-association calls, and the interface a client
 * implements for them. Many operations are split into a start call and a later verify or wait
 * call. The later calls take only a code, a signature or nothing at all, so an implementation has
 * to keep whatever its matching start call set up. Several operations also come in pairs that
 * differ only in return type: one returns bool, the other, named with "Strict", returns Task or
 * data.
 */
using lanrovel.shared.ClientServer.Users;

namespace lanrovel.client.Network;

/// <summary>An authentication method an account can sign in with.</summary>
public class QualifiedAuthMethod
{
  public string authMethod;
  public string hint;
  /// <summary>
  /// The only one of the three fields that may be null.
  /// </summary>
  public string? accountUid;

  public QualifiedAuthMethod(string authMethod, string hint, string? accountUid)
  {
    this.authMethod = authMethod;
    this.hint = hint;
    this.accountUid = accountUid;
  }
}

/// <summary>The server's challenge for a user-key sign-in.</summary>
public class UserPkChallengeInfo
{
  public string Nonce;
  public string ServerSignature;
  public string Kid;
  public long ExpiresAt;
  public string PkSalt;
  public bool RotateSalt;

  /// <summary>
  /// rotateSalt is optional and defaults to false, so challenges built without it carry RotateSalt
  /// false.
  /// </summary>
  public UserPkChallengeInfo(string nonce, string serverSignature, string kid, long expiresAt,
    string pkSalt, bool rotateSalt = false)
  {
    Nonce = nonce;
    ServerSignature = serverSignature;
    Kid = kid;
    ExpiresAt = expiresAt;
    PkSalt = pkSalt;
    RotateSalt = rotateSalt;
  }
}

/// <summary>How long an e-mailed association code stays valid and how soon it may be resent.</summary>
public class MailOtpAssociateInfo
{
  public int ValidMinutes;
  public int ResendIntervalSeconds;

  public MailOtpAssociateInfo(int validMinutes, int resendIntervalSeconds)
  {
    ValidMinutes = validMinutes;
    ResendIntervalSeconds = resendIntervalSeconds;
  }
}

/// <summary>
/// Client side of the account sign-in and authentication-method association flows.
/// </summary>
public interface IAuthenticatorClient : IDisposable
{
  /// <summary>
  /// accessToken defaults to the empty string, so callers may list methods without passing a token.
  /// </summary>
  Task<QualifiedAuthMethod[]> ListAuthMethods(string username, string accessToken = "");

  Task<bool> PasswordAuthenticate(string username, string password, bool useLegacy = false);

  Task StartMailOTPAuthenticate(string username, string emailHint = "");

  Task<bool> VerifyMailOTPAuthenticate(string validationCode);

  Task<string> StartGISAuthenticate(string username);

  Task<string> StartGISAssociate(string userUid, string jwtToken);

  /// <summary>
  /// Takes no arguments, so it can only act on state left by an earlier GIS start call on the same
  /// client.
  /// </summary>
  Task<bool> WaitGISAuthenticated();

  Task<bool> StartGISDissociate(string userUid, string gisUid, string jwtToken);

  Task StartGISDissociateStrict(string gisUid, string jwtToken);

  Task StartMailOTPAssociate(string userUid, string jwtToken, string email);

  Task<MailOtpAssociateInfo> StartMailOTPAssociateStrict(string jwtToken, string email, string lang);

  /// <summary>
  /// Needs an earlier StartMailOTPAssociate call, since only the code is passed here.
  /// </summary>
  Task<bool> VerifyMailOTPAssociate(string validationCode);

  Task VerifyMailOTPAssociateStrict(string validationCode);

  Task ResendMailOTPAssociate();

  Task<bool> StartMailOTPDissociate(string userUid, string email, string jwtToken);

  Task StartMailOTPDissociateStrict(string email, string jwtToken);

  Task<bool> StartUserPkAssociate(string password, string jwtToken);

  Task StartUserPkAssociateStrict(string password, string jwtToken);

  Task<bool> StartUserPkDissociate(string jwtToken);

  Task<UserPkChallengeInfo> StartUserPkAuthenticate(string username);

  /// <summary>
  /// Takes only the base64 signature, so it pairs with the challenge from the preceding
  /// StartUserPkAuthenticate call.
  /// </summary>
  Task<bool> VerifyUserPkAuthenticate(string userSignatureBase64);

  Task<UserLookupResponse> GetUsersByUids(List<string> uids, string jwtToken);

  /// <summary>
  /// This member and the four below it have default bodies, so an implementer need not define them;
  /// calling one that isn't overridden throws NotSupportedException at call time rather than
  /// failing to compile.
  /// </summary>
  Task<QualifiedAuthMethod[]> ListAuthMethodsForEmail(string email, string accessToken = "") =>
    throw new NotSupportedException("ListAuthMethodsForEmail is not implemented by this IAuthenticatorClient");

  Task<bool> PasswordAuthenticateForEmail(string email, string password) =>
    throw new NotSupportedException("PasswordAuthenticateForEmail is not implemented by this IAuthenticatorClient");

  Task StartMailOTPAuthenticateForEmail(string email) =>
    throw new NotSupportedException("StartMailOTPAuthenticateForEmail is not implemented by this IAuthenticatorClient");

  Task<string> StartGISAuthenticateForEmail(string email) =>
    throw new NotSupportedException("StartGISAuthenticateForEmail is not implemented by this IAuthenticatorClient");

  Task<RenamedAuthenticatedUserInfo> ChangeUsername(string newUsername, string jwtToken) =>
    throw new NotSupportedException("ChangeUsername is not implemented by this IAuthenticatorClient");
}
