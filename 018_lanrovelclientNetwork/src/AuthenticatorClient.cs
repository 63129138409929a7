/*
 * Drives a client's sign-ins and account links against the users API: password through a legacy
 * call or a signed challenge, emailed one-time codes, a browser session polled until it ends, and
 * a challenge the caller signs itself, plus link and unlink calls for a logged-in account.
 * Two-step flows keep their pending state in private fields. A Start method clears those fields
 * and fills them only once the server has answered; the matching Verify or Wait method reads them
 * and clears them on success. Each successful sign-in stores its AuthenticatedUserInfo for
 * GetResult and, on most paths, raises OnAuthenticationSuccess. Non-strict methods log failures
 * and return false, while Strict variants let the exception reach the caller.
 */
using lanrovel.shared.ClientServer.Users;
using lanrovel.shared.ClientServer.Users.UserPk;
using lanrovel.shared.InteractionsMgr;
using Microsoft.Extensions.Logging;

namespace lanrovel.client.Network;

/// <summary>
/// Implementation of IAuthenticatorClient for LibUsersMgrClient.
/// </summary>
internal class AuthenticatorClient : IAuthenticatorClient, IDisposable
{
    /// <summary>
    /// Every server call goes through this API object, and any exception it raises is the failure
    /// signal that the try/catch blocks below turn into false.
    /// </summary>
    private readonly IUsersMgrApi _api;
    private readonly ILogger _logger;
    /// <summary>
    /// Holds the result of the latest successful flow. No flow resets it when it starts, so a
    /// failed attempt leaves the previous value in place for GetResult.
    /// </summary>
    private AuthenticatedUserInfo? _authenticatedUserInfo;

    // Callback commun pour toutes les méthodes d'authentification réussie
    internal Action<AuthenticatedUserInfo>? OnAuthenticationSuccess;

    // Called when the server propagated a new username
    internal Func<UsernamePropagation, Task>? OnUsernamePropagation;
    
    /// <summary>
    /// Username du compte actuel (pour association UserPk)
    /// C# string → null is forbidden → use empty string.
    /// </summary>
    public string AccountUsername { get; set; } = "";

    /// <summary>
    /// The optional PBKDF2 provider is passed unchanged to every keypair derivation below: the
    /// login, email login, salt rotation and association paths.
    /// </summary>
    public AuthenticatorClient(IUsersMgrApi api, ILogger logger, Pbkdf2AsyncProvider? pbkdf2Provider = null)
    {
        _api = api;
        _logger = logger;
        _pbkdf2Provider = pbkdf2Provider;
    }

    /// <summary>
    /// Returns whatever the most recent successful flow stored, or null before any success.
    /// </summary>
    public AuthenticatedUserInfo? GetResult()
    {
        return _authenticatedUserInfo;
    }

    /// <summary>
    /// Maps each server entry one-to-one, in order, into a QualifiedAuthMethod. There is no
    /// try/catch here, so API failures reach the caller.
    /// </summary>
    public async Task<QualifiedAuthMethod[]> ListAuthMethods(string username, string accessToken = "")
    {
        var authMethodsResponse = await _api.GetAuthMethodsAsync(username, accessToken);
        return authMethodsResponse
            .Select(m => new QualifiedAuthMethod(m.AuthMethod, m.Hint, m.AccountUid))
            .ToArray();
    }

    /// <summary>
    /// Same mapping as ListAuthMethods, but the server looks the account up by email instead of
    /// username.
    /// </summary>
    public async Task<QualifiedAuthMethod[]> ListAuthMethodsForEmail(string email, string accessToken = "")
    {
        var authMethodsResponse = await _api.GetAuthMethodsByEmailAsync(email, accessToken);
        return authMethodsResponse
            .Select(m => new QualifiedAuthMethod(m.AuthMethod, m.Hint, m.AccountUid))
            .ToArray();
    }

    /// <summary>
    /// Legacy path: a single login call carrying the password and the literal method tag
    /// "userpass". Any exception from that call or from the success handler yields false.
    /// </summary>
    public async Task<bool> PasswordAuthenticate(string username, string password, bool useLegacy = false)
    {
        if (useLegacy)
        {
            _logger.LogInformation("Authenticating user {Username} with legacy password", username);
            try
            {
                _authenticatedUserInfo = await _api.UserPassLoginAsync(username, password, "userpass");
                OnAuthenticationSuccess?.Invoke(_authenticatedUserInfo);
                return true;
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Legacy password authentication failed for user {Username}", username);
                return false;
            }
        }

        _logger.LogInformation("Authenticating user {Username} with UserPk", username);
        try
        {
            // One stopwatch spans the whole exchange, so each log line reports cumulative
            // milliseconds, not the time of that step alone.
            var sw = System.Diagnostics.Stopwatch.StartNew();
            var challengeRequest = new UserPkChallengeRequest { Username = username };
            var challengeResponse = await _api.UserPkLoginChallengeAsync(challengeRequest);
            _logger.LogInformation("UserPk challenge received: {ElapsedMs}ms", sw.ElapsedMilliseconds);

            // The challenge names the account's salt; a pre-0.35.0 server names
            // none and the keypair is derived with the username.
            using var firstKeypair = await DeriveKeypairWithChallengeSaltAsync(password, username, challengeResponse.PkSalt);
            _logger.LogInformation("UserPk DeriveKeypair: {ElapsedMs}ms", sw.ElapsedMilliseconds);

            // The server sends the nonce as base64. The raw decoded bytes are what get signed, and
            // a malformed value throws FormatException, which lands in the catch and returns
            // false.
            var nonceBytes = Convert.FromBase64String(challengeResponse.Nonce);
            var signature = firstKeypair.SignData(nonceBytes);
            _logger.LogInformation("UserPk sign nonce: {ElapsedMs}ms", sw.ElapsedMilliseconds);

            // The verify request echoes the challenge id and the original base64 nonce, so the
            // server can match the signature to the challenge it issued.
            var loginRequest = new UserPkLoginRequest
            {
                Username = username,
                ChallengeId = challengeResponse.ChallengeId,
                Nonce = challengeResponse.Nonce,
                UserSignature = Convert.ToBase64String(signature)
            };
            _authenticatedUserInfo = await _api.UserPkLoginVerifyAsync(loginRequest);
            _logger.LogInformation("UserPk login verified: {ElapsedMs}ms total", sw.ElapsedMilliseconds);
            // The success handler runs before the salt rotation, so listeners see the login even
            // if rotation fails later. An exception thrown by the handler is caught below and
            // makes this method return false, although _authenticatedUserInfo is already set.
            OnAuthenticationSuccess?.Invoke(_authenticatedUserInfo);

            // Enrol the caller silently under a random salt (0.35.x hardening).
            if (challengeResponse.RotateSalt
                && _authenticatedUserInfo is { TestAccount: false, Category: not "service" })
                await RotateUserPkSaltAsync(password, _authenticatedUserInfo.AccessToken);
            // RotateUserPkSaltAsync catches its own exceptions, so a failed rotation still leaves
            // this login returning true.
            return true;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "UserPk authentication failed for user {Username}", username);
            return false;
        }
    }

    /// <summary>Logs in by email with the UserPk keypair, derived with the salt
    /// named by the challenge.</summary>
    public async Task<bool> PasswordAuthenticateForEmail(string email, string password)
    {
        _logger.LogInformation("Authenticating by email with UserPk");
        try
        {
            var sw = System.Diagnostics.Stopwatch.StartNew();
            var challenge = await _api.UserPkLoginChallengeAsync(new UserPkChallengeRequest { Email = email });
            _logger.LogInformation("UserPk challenge received: {ElapsedMs}ms", sw.ElapsedMilliseconds);
            // Without a username there is nothing to derive a fallback salt from. An empty or null
            // pk_salt therefore ends the attempt with false before any derivation or verify call.
            if (string.IsNullOrEmpty(challenge.PkSalt))
            {
                _logger.LogWarning("UserPk authentication by email needs a UsersMgr 0.35.0 server (no pk_salt)");
                return false;
            }

            // No username on the by-email wire: the challenge's pk_salt is the one.
            using var keypair = await UserPkCrypto.DeriveKeypairWithSaltAsync(password, challenge.PkSalt,
                _pbkdf2Provider);
            // The decoded nonce is signed exactly as in the username path. This path never
            // triggers a salt rotation.
            var signature = keypair.SignData(Convert.FromBase64String(challenge.Nonce));
            _logger.LogInformation("UserPk derive + sign: {ElapsedMs}ms", sw.ElapsedMilliseconds);
            _authenticatedUserInfo = await _api.UserPkLoginVerifyAsync(new UserPkLoginRequest
            {
                Email = email,
                ChallengeId = challenge.ChallengeId,
                Nonce = challenge.Nonce,
                UserSignature = Convert.ToBase64String(signature),
            });
            _logger.LogInformation("UserPk login by email verified: {ElapsedMs}ms total", sw.ElapsedMilliseconds);
            OnAuthenticationSuccess?.Invoke(_authenticatedUserInfo);
            return true;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "UserPk authentication by email failed");
            return false;
        }
    }

    /// <summary>Best-effort re-association after a salt rotation: a rotation that does
    /// not land only leaves the user on the username derivation until the next login.</summary>
    private async Task RotateUserPkSaltAsync(string password, string accessToken)
    {
        // Derives a fresh keypair under a new random salt and registers its public key together
        // with that salt, using the access token from the login that just succeeded.
        try
        {
            var newSalt = UserPkCrypto.NewRandomSalt();
            using var keypair = await UserPkCrypto.DeriveKeypairWithSaltAsync(password, newSalt, _pbkdf2Provider);
            await _api.UserPkAssociateAsync(new UserPkAssociateRequest
            {
                PublicKey = Convert.ToBase64String(keypair.ExportSubjectPublicKeyInfo()),
                PkSalt = newSalt,
            }, accessToken);
            _logger.LogInformation("UserPk key re-associated under a random salt");
        }
        catch (Exception ex)
        {
            // Failures are only logged, so the caller's login result is unaffected.
            _logger.LogWarning(ex, "UserPk salt rotation failed; the key stays derived with the username until the next login");
        }
    }

    public async Task StartMailOTPAuthenticate(string username, string emailHint = "")
    {
        _logger.LogInformation("Starting MailOTP authentication for user {Username}", username);
        // The pending fields are cleared before the request is sent. If the start call throws,
        // they stay null and VerifyMailOTPAuthenticate refuses with false instead of verifying
        // against a stale session.
        _mailOtpValidationUid = null;
        _mailOtpCodeVerifier = null;

        // Only the PKCE challenge goes to the server now. The verifier stays in memory and is sent
        // with the code later, so the code alone does not complete the login.
        var (codeVerifier, codeChallenge) = PKCEHelper.GeneratePKCEPair();
        var request = new MailOtpLoginRequest
        {
            Username = username,
            Lang = "en",
            CodeChallenge = codeChallenge,
            EmailHint = emailHint,
        };
        var response = await _api.MailOtpLoginStartAsync(request);

        // The pending state is stored only after the server answered, which makes it always
        // describe the latest started session.
        _mailOtpValidationUid = response.ValidationUid;
        _mailOtpCodeVerifier = codeVerifier;
        _logger.LogInformation("MailOTP started for user {Username}, valid for {Minutes}min", username, response.ValidMinutes);
    }

    /// <summary>Starts a MailOTP login for an email alone.</summary>
    public async Task StartMailOTPAuthenticateForEmail(string email)
    {
        _logger.LogInformation("Starting MailOTP authentication by email");
        _mailOtpValidationUid = null;
        _mailOtpCodeVerifier = null;

        var (codeVerifier, codeChallenge) = PKCEHelper.GeneratePKCEPair();
        // The request carries an email instead of a username and no email hint. Pending state is
        // handled the same way as in StartMailOTPAuthenticate.
        var request = new MailOtpLoginRequest { Email = email, Lang = "en", CodeChallenge = codeChallenge };
        var response = await _api.MailOtpLoginStartAsync(request);

        _mailOtpValidationUid = response.ValidationUid;
        _mailOtpCodeVerifier = codeVerifier;
        _logger.LogInformation("MailOTP (by email) started, valid for {Minutes}min", response.ValidMinutes);
    }

    public async Task<bool> VerifyMailOTPAuthenticate(string validationCode)
    {
        // Both pieces must come from a completed Start call; either one missing means there is no
        // pending session.
        if (string.IsNullOrEmpty(_mailOtpValidationUid) || string.IsNullOrEmpty(_mailOtpCodeVerifier))
        {
            _logger.LogWarning("VerifyMailOTP called without a pending MailOTP session");
            return false;
        }

        _logger.LogInformation("Verifying MailOTP code");
        try
        {
            var request = new MailOtpVerifyLoginRequest
            {
                ValidationUid = _mailOtpValidationUid,
                ValidationCode = validationCode,
                CodeVerifier = _mailOtpCodeVerifier,
            };
            _authenticatedUserInfo = await _api.MailOtpLoginVerifyAsync(request);
            OnAuthenticationSuccess?.Invoke(_authenticatedUserInfo);
            // The pending state is cleared only after success. A wrong code throws into the catch,
            // leaving the session in place so the user can retry with another code.
            _mailOtpValidationUid = null;
            _mailOtpCodeVerifier = null;
            return true;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "MailOTP verification failed");
            return false;
        }
    }
    
    public async Task StartMailOTPAssociate(string userUid, string jwtToken, string email)
    {
        _logger.LogInformation("Starting MailOTP association for UserUid {UserUid}, email {Email}", userUid, email);
        // The token is kept until verify because the association verify call needs it as well.
        // userUid is used only in log messages.
        _mailOtpAssocValidationUid = null;
        _mailOtpAssocJwtToken = null;

        var request = new MailOtpAssociateRequest
        {
            Email = email,
            Lang = "en",
        };
        // On failure this throws to the caller, with the pending fields already cleared.
        var response = await _api.MailOtpAssociateStartAsync(request, jwtToken);

        _mailOtpAssocValidationUid = response.ValidationUid;
        _mailOtpAssocJwtToken = jwtToken;
        _logger.LogInformation("MailOTP association started for UserUid {UserUid}, valid for {Minutes}min", userUid, response.ValidMinutes);
    }
    
    /// <summary>Strict variant: the UI recap needs the delays, and a failed demand
    /// must reach it as an exception rather than as a bool.</summary>
    public async Task<MailOtpAssociateInfo> StartMailOTPAssociateStrict(
        string jwtToken, string email, string lang)
    {
        _logger.LogInformation("Starting MailOTP association (strict) for email {Email}", email);
        // The pending state is reset the same way as in StartMailOTPAssociate, but the language
        // comes from the caller.
        _mailOtpAssocValidationUid = null;
        _mailOtpAssocJwtToken = null;

        var request = new MailOtpAssociateRequest { Email = email, Lang = lang };
        var response = await _api.MailOtpAssociateStartAsync(request, jwtToken);

        _mailOtpAssocValidationUid = response.ValidationUid;
        _mailOtpAssocJwtToken = jwtToken;
        _logger.LogInformation("MailOTP association (strict) started, valid for {Minutes}min", response.ValidMinutes);
        // Passes the code's validity in minutes and the resend interval in seconds to the caller.
        return new MailOtpAssociateInfo(response.ValidMinutes, response.ResendIntervalSeconds);
    }

    public async Task<bool> VerifyMailOTPAssociate(string validationCode)
    {
        // The association verify call needs both the validation uid and the token captured at
        // start.
        if (string.IsNullOrEmpty(_mailOtpAssocValidationUid) || string.IsNullOrEmpty(_mailOtpAssocJwtToken))
        {
            _logger.LogWarning("VerifyMailOTPAssociate called without a pending association");
            return false;
        }

        _logger.LogInformation("Verifying MailOTP association code");
        try
        {
            var request = new MailOtpVerifyAssociateRequest
            {
                ValidationUid = _mailOtpAssocValidationUid,
                ValidationCode = validationCode,
            };
            // On success this updates the stored result but does not raise
            // OnAuthenticationSuccess, whereas the strict variant does.
            _authenticatedUserInfo = await _api.MailOtpAssociateVerifyAsync(request, _mailOtpAssocJwtToken);
            _mailOtpAssocValidationUid = null;
            _mailOtpAssocJwtToken = null;
            return true;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "MailOTP association verification failed");
            return false;
        }
    }

    /// <summary>Strict variant: a wrong code reaches the UI as an exception,
    /// with the pending session intact.</summary>
    public async Task VerifyMailOTPAssociateStrict(string validationCode)
    {
        // Throws instead of returning false, so the UI can tell a missing session apart from a
        // wrong code.
        if (string.IsNullOrEmpty(_mailOtpAssocValidationUid) || string.IsNullOrEmpty(_mailOtpAssocJwtToken))
            throw new InvalidOperationException("VerifyMailOTPAssociateStrict called without a pending association");

        _logger.LogInformation("Verifying MailOTP association code (strict)");
        var request = new MailOtpVerifyAssociateRequest
        {
            ValidationUid = _mailOtpAssocValidationUid,
            ValidationCode = validationCode,
        };
        // A rejected code throws here, before the two fields are cleared, which keeps the session
        // ready for another attempt or a resend.
        _authenticatedUserInfo = await _api.MailOtpAssociateVerifyAsync(request, _mailOtpAssocJwtToken);
        OnAuthenticationSuccess?.Invoke(_authenticatedUserInfo);
        _mailOtpAssocValidationUid = null;
        _mailOtpAssocJwtToken = null;
    }

    /// <summary>Re-sends the association code of the pending association.</summary>
    public async Task ResendMailOTPAssociate()
    {
        // Needs only the validation uid; no token is sent with the resend request.
        if (string.IsNullOrEmpty(_mailOtpAssocValidationUid))
            throw new InvalidOperationException("ResendMailOTPAssociate called without a pending association");

        _logger.LogInformation("Resending MailOTP association code");
        var request = new MailOtpResendRequest { ValidationUid = _mailOtpAssocValidationUid };
        await _api.MailOtpResendAsync(request);
        _logger.LogInformation("MailOTP association code resent");
    }
    
    /// <summary>
    /// Demande la dissociation de l'email MailOTP du compte connecté.
    /// </summary>
    public async Task<bool> StartMailOTPDissociate(string userUid, string email, string jwtToken)
    {
        // userUid only labels the log lines; the server call uses the email and the token.
        _logger.LogInformation("Dissociating MailOTP email {Email} from UserUid {UserUid}", email, userUid);
        try
        {
            await _api.MailOtpDissociateAsync(email, jwtToken);
            _logger.LogInformation("MailOTP email {Email} dissociated from UserUid {UserUid}", email, userUid);
            return true;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "MailOTP dissociation failed for email {Email}, UserUid {UserUid}", email, userUid);
            return false;
        }
    }

    /// <summary>Strict variant: a failed dissociation reaches the UI as an exception.</summary>
    public async Task StartMailOTPDissociateStrict(string email, string jwtToken)
    {
        // No try/catch, so any API exception reaches the caller unchanged.
        _logger.LogInformation("Dissociating MailOTP email {Email} (strict)", email);
        await _api.MailOtpDissociateAsync(email, jwtToken);
        _logger.LogInformation("MailOTP email {Email} dissociated (strict)", email);
    }

    public async Task<string> StartGISAuthenticate(string username)
    {
        _logger.LogInformation("Starting GIS authentication for user {Username}", username);
        // Cancels any earlier wait loop and drops its state before starting over, so an old poll
        // cannot keep running against a replaced session.
        CancelGisSession();

        // The PKCE verifier stays local and is sent with every poll; the server only gets the
        // challenge now.
        var (codeVerifier, codeChallenge) = PKCEHelper.GeneratePKCEPair();
        var request = new GisStartSessionRequest { Username = username, CodeChallenge = codeChallenge };
        var response = await _api.StartGisSessionAsync(request);
        _gisSessionId = response.SessionId;
        _gisCodeVerifier = codeVerifier;
        _gisIsAssociate = false;
        // A fresh token source is created only after the server answered. If the start call
        // throws, the state stays cleared and WaitGISAuthenticated returns false.
        _gisCts = new CancellationTokenSource();

        _logger.LogInformation("GIS session {SessionId} created for user {Username}, URL: {Url}", response.SessionId, username, response.Url);
        // The returned URL is where the user finishes the browser step that WaitGISAuthenticated
        // then polls for.
        return response.Url;
    }

    /// <summary>
    /// Starts a GIS login for an email alone.
    /// </summary>
    public async Task<string> StartGISAuthenticateForEmail(string email)
    {
        _logger.LogInformation("Starting GIS authentication by email");
        CancelGisSession();

        var (codeVerifier, codeChallenge) = PKCEHelper.GeneratePKCEPair();
        // Identical to StartGISAuthenticate, except the session is keyed by email.
        var request = new GisStartSessionRequest { Email = email, CodeChallenge = codeChallenge };
        var response = await _api.StartGisSessionAsync(request);
        _gisSessionId = response.SessionId;
        _gisCodeVerifier = codeVerifier;
        _gisIsAssociate = false;
        _gisCts = new CancellationTokenSource();

        _logger.LogInformation("GIS session {SessionId} created (by email), URL: {Url}", response.SessionId, response.Url);
        return response.Url;
    }
    
    public async Task<string> StartGISAssociate(string userUid, string jwtToken)
    {
        _logger.LogInformation("Starting GIS association for UserUid {UserUid}", userUid);
        CancelGisSession();

        var (codeVerifier, codeChallenge) = PKCEHelper.GeneratePKCEPair();
        // No username or email here: the token identifies the account, and _gisIsAssociate set
        // below stops the wait loop from raising the login callback.
        var request = new GisStartSessionRequest { CodeChallenge = codeChallenge };
        var response = await _api.StartGisAssociateSessionAsync(request, jwtToken);
        _gisSessionId = response.SessionId;
        _gisCodeVerifier = codeVerifier;
        _gisIsAssociate = true;
        _gisCts = new CancellationTokenSource();

        _logger.LogInformation("GIS associate session {SessionId} created for UserUid {UserUid}, URL: {Url}", response.SessionId, userUid, response.Url);
        return response.Url;
    }
    
    /// <summary>Polling interval while waiting for the browser-based GIS
    /// authentication.</summary>
    private static readonly TimeSpan GisPollInterval = TimeSpan.FromSeconds(2);

    /// <summary>
    /// Requires a session id, a verifier and a token source from one of the GIS Start methods;
    /// otherwise it returns false at once.
    /// </summary>
    public async Task<bool> WaitGISAuthenticated()
    {
        if (string.IsNullOrEmpty(_gisSessionId) || string.IsNullOrEmpty(_gisCodeVerifier) || _gisCts is null)
        {
            _logger.LogWarning("WaitGISAuthenticated called without a pending GIS session");
            return false;
        }

        // The session values are copied into locals, so the loop and its log lines keep using this
        // session even after ClearGisState or CancelGisSession nulls the fields.
        var sessionId = _gisSessionId;
        var codeVerifier = _gisCodeVerifier;
        var isLogin = !_gisIsAssociate;
        var ct = _gisCts.Token;

        _logger.LogInformation("Polling GIS session {SessionId}", sessionId);
        try
        {
            // Polls until a final status arrives or the session is cancelled. At 2-second
            // intervals, a browser step finished about 5 s in is seen on roughly the fourth poll,
            // around 6 s plus request time.
            while (!ct.IsCancellationRequested)
            {
                var request = new GisPollSessionRequest { SessionId = sessionId, CodeVerifier = codeVerifier };
                var status = await _api.PollGisSessionAsync(request);

                switch (status.Status)
                {
                    case "completed":
                        _authenticatedUserInfo = status.Data;
                        ClearGisState();
                        _logger.LogInformation("GIS authentication completed for session {SessionId}", sessionId);
                        // Only a login raises OnAuthenticationSuccess. An association completion,
                        // or a completed status with null Data, just stores the value and returns
                        // true.
                        if (isLogin && _authenticatedUserInfo is not null)
                            OnAuthenticationSuccess?.Invoke(_authenticatedUserInfo);
                        return true;
                    case "failed":
                        _logger.LogWarning("GIS authentication failed for session {SessionId}: {Error}", sessionId, status.ErrorMessage);
                        ClearGisState();
                        return false;
                    case "expired":
                        _logger.LogWarning("GIS session {SessionId} expired", sessionId);
                        ClearGisState();
                        return false;
                    // "pending" : continue polling
                }

                // Any other status, including "pending", falls through to this delay. Cancelling
                // the token ends the delay early with OperationCanceledException.
                await Task.Delay(GisPollInterval, ct);
            }

            // Reached when cancellation is observed at the loop check rather than inside the
            // delay. CancelGisSession has already cleared the state in that case.
            _logger.LogInformation("GIS polling cancelled for session {SessionId}", sessionId);
            return false;
        }
        catch (OperationCanceledException)
        {
            // Cancellation comes from CancelGisSession, which has already cleared the state, so
            // nothing is cleared here.
            _logger.LogInformation("GIS polling cancelled for session {SessionId}", sessionId);
            return false;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error polling GIS session {SessionId}", sessionId);
            // Network or API errors end the session. A new Start call is needed before polling
            // again.
            ClearGisState();
            return false;
        }
    }
    
    // ------------------------------------------------------------------
    // UserPk associate / dissociate (logged-in account)
    // ------------------------------------------------------------------

    /// <summary>
    /// Associates a UserPk keypair derived from <paramref name="password"/> to the
    /// authenticated account (via JWT). After this call, the user can log in with
    /// UserPk.
    /// </summary>
    public async Task<bool> StartUserPkAssociate(string password, string jwtToken)
    {
        _logger.LogInformation("Associating UserPk for logged-in user");
        try
        {
            // The request building may itself call the challenge endpoint; any failure there is
            // caught below like an association failure.
            var request = await BuildAssociateRequestAsync(password);
            _authenticatedUserInfo = await _api.UserPkAssociateAsync(request, jwtToken);
            // The association response replaces the stored result and is announced like a login.
            OnAuthenticationSuccess?.Invoke(_authenticatedUserInfo);
            return true;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "UserPk association failed");
            return false;
        }
    }

    /// <summary>Strict variant: a failed association reaches the UI as an exception
    /// instead of a logged bool.</summary>
    public async Task StartUserPkAssociateStrict(string password, string jwtToken)
    {
        _logger.LogInformation("Associating UserPk for logged-in user (strict)");
        // Same steps as StartUserPkAssociate, without the catch.
        var request = await BuildAssociateRequestAsync(password);
        _authenticatedUserInfo = await _api.UserPkAssociateAsync(request, jwtToken);
        OnAuthenticationSuccess?.Invoke(_authenticatedUserInfo);
    }

    /// <summary>Enrolls a fresh random salt and derives the keypair under it; a
    /// pre-0.35.0 server gets the keypair derived with the username.</summary>
    private async Task<UserPkAssociateRequest> BuildAssociateRequestAsync(string password)
    {
        // Prefers AccountUsername and falls back to the username of the stored result. When
        // neither is set, username is "".
        var username = string.IsNullOrEmpty(AccountUsername)
            ? _authenticatedUserInfo?.Username ?? ""
            : AccountUsername;

        // The random salt is both the derivation input and the value sent as PkSalt, unless the
        // probe below finds a server that names no salt.
        var salt = UserPkCrypto.NewRandomSalt();
        var pkSalt = salt;  // field "" only for a pre-0.35.0 server, learned via the empty challenge salt
        // With no username known, no probe is made and the random salt is kept.
        if (!string.IsNullOrEmpty(username))
        {
            // A login challenge is requested here only to learn whether the server names a salt;
            // its challenge id and nonce are not used.
            var challenge = await _api.UserPkLoginChallengeAsync(new UserPkChallengeRequest { Username = username });
            if (string.IsNullOrEmpty(challenge.PkSalt))
            {
                _logger.LogWarning("UserPk association: the server names no pk_salt (pre-0.35.0); deriving with the username");
                // For example, with username "player1" and an empty PkSalt in the challenge, the
                // keypair is derived from SaltForUsername("player1") and PkSalt is sent as "".
                // With a non-empty PkSalt, the random salt is derived with and sent instead.
                salt = UserPkCrypto.SaltForUsername(username);
                pkSalt = "";
            }
        }

        // The keypair is disposed when this method returns; only the exported public key leaves
        // it, as base64.
        using var keypair = await UserPkCrypto.DeriveKeypairWithSaltAsync(password, salt, _pbkdf2Provider);
        return new UserPkAssociateRequest
        {
            PublicKey = Convert.ToBase64String(keypair.ExportSubjectPublicKeyInfo()),
            PkSalt = pkSalt,
        };
    }

    /// <summary>Removes the UserPk key of the logged-in account.</summary>
    public async Task<bool> StartUserPkDissociate(string jwtToken)
    {
        _logger.LogInformation("Dissociating UserPk for logged-in user");
        try
        {
            // Only the token is sent. The stored result and the callbacks are left untouched.
            await _api.UserPkDissociateAsync(jwtToken);
            return true;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "UserPk dissociation failed");
            return false;
        }
    }

    // ------------------------------------------------------------------
    // UserPk authentication flow
    // ------------------------------------------------------------------

    public async Task<UserPkChallengeInfo> StartUserPkAuthenticate(string username)
    {
        _logger.LogInformation("Starting UserPk authentication for user {Username}", username);
        // The three fields are cleared before the request, so a failed challenge call leaves
        // nothing for VerifyUserPkAuthenticate to act on.
        _userPkUsername = null;
        _userPkChallengeId = null;
        _userPkNonce = null;

        var challengeRequest = new UserPkChallengeRequest { Username = username };
        var response = await _api.UserPkLoginChallengeAsync(challengeRequest);
        _userPkUsername = username;
        _userPkChallengeId = response.ChallengeId;
        _userPkNonce = response.Nonce;

        _logger.LogInformation("UserPk challenge received for user {Username}, expires at {ExpiresAt}", username, response.ExpiresAt);
        // Tells the caller which salt to derive with: the challenge's PkSalt, or, when that is
        // empty or null, SaltForUsername(username). Signing happens outside this class.
        var clientSalt = string.IsNullOrEmpty(response.PkSalt) ? UserPkCrypto.SaltForUsername(username) : response.PkSalt;
        return new UserPkChallengeInfo(response.Nonce, response.ServerSignature, response.Kid, response.ExpiresAt,
            clientSalt, response.RotateSalt);
    }

    public async Task<bool> VerifyUserPkAuthenticate(string userSignatureBase64)
    {
        // All three values must come from the last StartUserPkAuthenticate call.
        if (string.IsNullOrEmpty(_userPkUsername) || string.IsNullOrEmpty(_userPkChallengeId) || string.IsNullOrEmpty(_userPkNonce))
        {
            _logger.LogWarning("VerifyUserPkAuthenticate called without a pending challenge");
            return false;
        }

        _logger.LogInformation("Verifying UserPk signature for user {Username}", _userPkUsername);
        try
        {
            // The caller's base64 signature is sent as given; the username, challenge id and nonce
            // come from the pending challenge.
            var request = new UserPkLoginRequest
            {
                Username = _userPkUsername,
                ChallengeId = _userPkChallengeId,
                Nonce = _userPkNonce,
                UserSignature = userSignatureBase64,
            };
            _authenticatedUserInfo = await _api.UserPkLoginVerifyAsync(request);
            OnAuthenticationSuccess?.Invoke(_authenticatedUserInfo);
            // Cleared only on success, so a rejected signature can be retried against the same
            // challenge until the server refuses it.
            _userPkUsername = null;
            _userPkChallengeId = null;
            _userPkNonce = null;
            return true;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "UserPk verification failed for user {Username}", _userPkUsername);
            return false;
        }
    }

    /// <summary>
    /// Demande la dissociation du compte GIS du compte connecté.
    /// </summary>
    public async Task<bool> StartGISDissociate(string userUid, string gisUid, string jwtToken)
    {
        // userUid only labels the logs; the server call uses gisUid and the token.
        _logger.LogInformation("Dissociating GIS account {GisUid} from UserUid {UserUid}", gisUid, userUid);
        try
        {
            await _api.GisDissociateAsync(gisUid, jwtToken);
            _logger.LogInformation("GIS account {GisUid} dissociated from UserUid {UserUid}", gisUid, userUid);
            return true;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "GIS dissociation failed for GisUid {GisUid}, UserUid {UserUid}", gisUid, userUid);
            return false;
        }
    }

    /// <summary>Strict variant: a failed dissociation reaches the UI as an exception.</summary>
    public async Task StartGISDissociateStrict(string gisUid, string jwtToken)
    {
        _logger.LogInformation("Dissociating GIS account {GisUid} (strict)", gisUid);
        // No try/catch, so API exceptions reach the caller.
        await _api.GisDissociateAsync(gisUid, jwtToken);
        _logger.LogInformation("GIS account {GisUid} dissociated (strict)", gisUid);
    }

    /// <summary>Changes the username of the logged-in account. The server returns a
    /// refreshed AuthenticatedUserInfo and optionally a username propagation, handed
    /// to <see cref="OnUsernamePropagation"/> and awaited.</summary>
    public async Task<RenamedAuthenticatedUserInfo> ChangeUsername(string newUsername, string jwtToken)
    {
        _logger.LogInformation("Changing the username of the logged-in user");
        var request = new SetUsernameRequest { Username = newUsername };
        // No try/catch: a refused rename throws before the stored result changes.
        var renamed = await _api.SetUsernameAsync(request, jwtToken);
        _authenticatedUserInfo = renamed;
        // The renamed result is stored and announced before the propagation handler runs.
        OnAuthenticationSuccess?.Invoke(renamed);
        _logger.LogInformation("Username changed to {Username}", renamed.Username);
        var propagation = renamed.UsernamePropagation;
        // The propagation handler is awaited only when both the server's propagation and a handler
        // are present; otherwise the rename ends here.
        if (propagation is not null && OnUsernamePropagation is not null)
            await OnUsernamePropagation(propagation);
        return renamed;
    }

    /// <summary>Batch display-name lookup on UsersMgr.
    /// Empty input: empty answer, no call. Requires a jwtToken — the endpoint
    /// requires an authenticated caller.</summary>
    public async Task<UserLookupResponse> GetUsersByUids(List<string> uids, string jwtToken)
    {
        // A null or empty list short-circuits to an empty response without a network call or a
        // token check.
        if (uids == null || uids.Count == 0)
            return new UserLookupResponse();
        // The token is checked only after the empty-input case, so an empty list never throws.
        if (string.IsNullOrEmpty(jwtToken))
            throw new InvalidOperationException("GetUsersByUids requires a jwtToken — the endpoint requires an authenticated caller");
        return await _api.GetUsersByUidsAsync(uids, jwtToken);
    }

    public void Dispose()
    {
        // The flag makes repeated Dispose calls harmless; the only cleanup is the GIS token
        // source.
        if (_disposed) return;
        _disposed = true;
        CancelGisSession();
    }

    /// <summary>
    /// Null when the constructor got no provider; stored as given and passed to every derivation.
    /// </summary>
    private readonly Pbkdf2AsyncProvider? _pbkdf2Provider;

    /// <summary>UserPk keypair from the challenge salt; for a pre-0.35.0 server
    /// ("" or absent salt), the keypair is derived with the username.</summary>
    private Task<UserPkKeyPair> DeriveKeypairWithChallengeSaltAsync(string password, string username, string pkSalt) =>
        UserPkCrypto.DeriveKeypairWithSaltAsync(password,
            string.IsNullOrEmpty(pkSalt) ? UserPkCrypto.SaltForUsername(username) : pkSalt, _pbkdf2Provider);
    
    /// <summary>
    /// Cancel runs before Dispose so that a WaitGISAuthenticated loop holding this token wakes from
    /// its delay and exits.
    /// </summary>
    private void CancelGisSession()
    {
        if (_gisCts is not null)
        {
            _gisCts.Cancel();
            _gisCts.Dispose();
            _gisCts = null;
        }
        ClearGisState();
    }
    
    /// <summary>
    /// Leaves _gisCts alone: after a terminal status the token source stays until the next
    /// CancelGisSession. WaitGISAuthenticated still returns false then, because the session id is
    /// null.
    /// </summary>
    private void ClearGisState()
    {
        _gisSessionId = null;
        _gisCodeVerifier = null;
        _gisIsAssociate = false;
    }
    
    // ------------------------------------------------------------------
    // État des sessions MailOTP / UserPk / GIS
    // ------------------------------------------------------------------
    
    private string? _mailOtpValidationUid;
    private string? _mailOtpCodeVerifier;      // code_verifier PKCE en attente de validation
    /// <summary>
    /// Set by both association Start methods and cleared once an association verify succeeds;
    /// ResendMailOTPAssociate also needs it.
    /// </summary>
    private string? _mailOtpAssocValidationUid;
    /// <summary>
    /// The token captured at association start, reused by the verify call.
    /// </summary>
    private string? _mailOtpAssocJwtToken;
    /// <summary>
    /// These three hold the pending challenge of StartUserPkAuthenticate and are all set or all
    /// cleared together.
    /// </summary>
    private string? _userPkUsername;
    private string? _userPkChallengeId;
    private string? _userPkNonce;
    /// <summary>
    /// Set by the GIS Start methods and cleared by ClearGisState. Together with _gisCodeVerifier
    /// and _gisCts, it marks a pending GIS session.
    /// </summary>
    private string? _gisSessionId;
    private string? _gisCodeVerifier;          // code_verifier PKCE en attente de validation
    private bool _gisIsAssociate;              // vrai si GIS associate, faux si GIS login
    /// <summary>
    /// Owned by this class: created by each GIS Start method, and cancelled and disposed only
    /// through CancelGisSession.
    /// </summary>
    private CancellationTokenSource? _gisCts;
    /// <summary>
    /// Set once by Dispose.
    /// </summary>
    private bool _disposed;
}
