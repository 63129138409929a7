namespace lanrovel.client.Network;

using lanrovel.shared.ClientServer.Users;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using lanrovel.shared.ClientServer.Common;

/// <summary>
/// Multi-user authentication manager.
///
/// Callable from the UI thread and from worker threads, including
/// cross-thread fire-and-forget sign-out.
/// </summary>
public class AuthenticationManager : IAuthenticationManager, ILogin, IDisposable
{
    private readonly IUsersMgrApi _api;
    private readonly ILoggerFactory _loggerFactory;
    private readonly ILogger _logger;
    private readonly HttpClient[]? _ownedHttpClients;
    private readonly Pbkdf2AsyncProvider? _pbkdf2Provider;
    private readonly bool _bglwebGrant;
    private string? _currentUsername;
    private AuthenticatedUserInfo? _currentAuthInfo;
    private Timer? _refreshTimer;
    private bool _disposed;
    private const long RefreshMarginSeconds = 600L;
    private Task<bool>? _restoreInFlight;

    /// <summary>
    /// Construct everything from one <see cref="UmConfig"/>; the HttpClients
    /// built here are owned and disposed by this instance.
    /// </summary>
    public AuthenticationManager(UmConfig config, ILoggerFactory loggerFactory, string? serializedState = null,
            Pbkdf2AsyncProvider? pbkdf2Provider = null)
        : this(BuildClients(config), config.AppClientId, loggerFactory, serializedState, pbkdf2Provider)
    {
        _bglwebGrant = config.BglwebGrant;
    }

    /// <summary>
    /// The set of HttpClients this instance created and owns
    /// (<c>UsersMgr</c> == <c>UsersMgrAuth</c> when no separate auth
    /// gateway is configured; likewise <c>UsersMgrAdmin</c>).
    /// </summary>
    private readonly record struct UmHttpClients(
        HttpClient UsersMgr,
        HttpClient UsersMgrAuth,
        HttpClient UsersMgrAdmin,
        HttpClient InteractionsMgr);

    private static UmHttpClients BuildClients(UmConfig config)
    {
        var um = config.CreateHttpClient(config.UsersMgrUrl + "/", System.TimeSpan.FromSeconds(40));
        // Reusing the same client when URLs match avoids a second connection pool for one host.
        var auth = config.UsersMgrAuthUrl == config.UsersMgrUrl
            ? um : config.CreateHttpClient(config.UsersMgrAuthUrl + "/", System.TimeSpan.FromSeconds(40));
        var admin = config.UsersMgrAdminUrl == config.UsersMgrUrl
            ? um
            : config.UsersMgrAdminUrl == config.UsersMgrAuthUrl
                ? auth
                : config.CreateHttpClient(config.UsersMgrAdminUrl + "/", System.TimeSpan.FromSeconds(40));
        // Plain HttpClient for InteractionsMgr, with a longer timeout.
        var ism = new HttpClient { BaseAddress = new System.Uri(config.InteractionsMgrUrl + "/"), Timeout = System.TimeSpan.FromSeconds(60), };

        return new UmHttpClients(um, auth, admin, ism);
    }

    private AuthenticationManager(UmHttpClients clients, string appClientId, ILoggerFactory loggerFactory,
            string? serializedState, Pbkdf2AsyncProvider? pbkdf2Provider)
        : this(new UsersMgrApiImpl(loggerFactory.CreateLogger<UsersMgrApiImpl>(), clients.UsersMgr,
                clients.InteractionsMgr, clients.UsersMgrAuth, appClientId, clients.UsersMgrAdmin),
            loggerFactory, serializedState, pbkdf2Provider)
    {
        // When URLs coincide the same HttpClient fills several slots; Distinct keeps each disposed
        // exactly once.
        _ownedHttpClients = new[] { clients.UsersMgr, clients.UsersMgrAuth, clients.UsersMgrAdmin, clients.InteractionsMgr }
            .Distinct().ToArray();
    }

    private readonly object _lock = new();

    private readonly Dictionary<string, UserSession> _sessions = [];
    private readonly Dictionary<string, AuthenticationChangeListener> _listeners = [];

#pragma warning disable CS1591
    internal class UserSession
    {
        /// <summary>
        /// Time (unix seconds) this session was last used/created — drives
        /// <see cref="ListRecentUsernames"/>'s most-recently-used ordering.
        /// </summary>
        [JsonProperty("last_used_at")]
        public long LastUsedAt { get; set; }

        [JsonProperty("info")]
        public AuthenticatedUserInfo Info { get; set; } = new();
    }

    internal class PersistedState
    {
        [JsonProperty("current_username")]
        public string? CurrentUsername { get; set; }

        [JsonProperty("sessions")]
        public Dictionary<string, UserSession> Sessions { get; set; } = [];
    }
#pragma warning restore CS1591

    internal AuthenticationManager(
        IUsersMgrApi api,
        ILoggerFactory loggerFactory,
        string? serializedState = null,
        Pbkdf2AsyncProvider? pbkdf2Provider = null)
    {
        _api = api;
        _loggerFactory = loggerFactory;
        _logger = loggerFactory.CreateLogger<AuthenticationManager>();
        _pbkdf2Provider = pbkdf2Provider;
        if (!string.IsNullOrEmpty(serializedState)) RestoreState(serializedState);
    }

    // ------------------------------------------------------------- auth

    public bool IsAuthenticated()
    {
        lock (_lock) return _currentAuthInfo != null;
    }

    public string AccessToken()
    {
        // An empty string, never null, is returned when unauthenticated; callers test for
        // emptiness.
        lock (_lock) return _currentAuthInfo?.AccessToken ?? "";
    }

    public string UserUid()
    {
        lock (_lock) return _currentAuthInfo?.UserUid ?? "";
    }

    public string Username()
    {
        lock (_lock) return _currentAuthInfo?.Username ?? "";
    }

    // -------------------------------------------------------- roles/cat
    // Empty, not null, for an unauthenticated manager.

    public List<string> Roles()
    {
        lock (_lock)
            return _currentAuthInfo?.Roles is { } r ? new List<string>(r) : [];
    }

    public bool HasRole(string role)
    {
        lock (_lock)
            return _currentAuthInfo?.Roles?.Contains(role) ?? false;
    }

    public string Category()
    {
        lock (_lock) return _currentAuthInfo?.Category ?? "";
    }

    public bool IsTestAccount()
    {
        lock (_lock) return _currentAuthInfo?.TestAccount ?? false;
    }

    /// <summary>
    /// Switch to another user. Stops any live refresh timer bound to the
    /// previous user so it cannot keep refreshing the replaced identity.
    /// </summary>
    public void SetCurrentUser(string username)
    {
        lock (_lock)
        {
            // The timer is stopped under the same lock as the switch, so a refresh already running
            // sees the new username and drops its result.
            StopRefreshTimer();
            _currentUsername = username;
            _currentAuthInfo = null;
        }
    }

    // ------------------------------------------------------ restore

    /// <summary>
    /// Restore the current user's stored session. Non-refreshable sessions
    /// accept the stored token while unexpired; refreshable sessions refresh
    /// against the server. Concurrent callers join the restore in flight.
    /// </summary>
    public async Task<bool> TryRestoreAuthentication()
    {
        // Gate is created before taking the lock so it can be published as the in-flight task;
        // continuations run asynchronously so joiners do not resume inside SetResult on this
        // thread.
        var gate = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        Task<bool>? inFlight;
        lock (_lock)
        {
            // A completed restore is not reused: each call after the previous one finishes starts
            // a fresh attempt, and only overlapping callers share one refresh.
            inFlight = _restoreInFlight is { IsCompleted: false } ? _restoreInFlight : null;
            if (inFlight == null) _restoreInFlight = gate.Task;
        }
        if (inFlight != null)
        {
            _logger.LogInformation("Restore already in flight — joining it instead of issuing a second refresh");
            return await inFlight;
        }
        try
        {
            var result = await RestoreAuthenticationCoreAsync();
            gate.SetResult(result);
            return result;
        }
        catch (Exception ex)
        {
            gate.SetException(ex);
            // If no one joined the gate, reading .Exception here marks this
            // observed so the TCS does not surface as an unobserved error.
            _ = gate.Task.Exception;
            throw;
        }
        finally
        {
            // Clear the slot only if it still holds this gate, so a later restore that already
            // replaced it is not wiped.
            lock (_lock) if (ReferenceEquals(_restoreInFlight, gate.Task)) _restoreInFlight = null;
        }
    }

    private async Task<bool> RestoreAuthenticationCoreAsync()
    {
        string username;
        UserSession? session;
        lock (_lock)
        {
            username = _currentUsername ?? throw new InvalidOperationException(
                    "SetCurrentUser must be called before TryRestoreAuthentication.");
            _sessions.TryGetValue(username, out session);
        }

        if (session == null)
        {
            _logger.LogInformation("No stored session for user {Username}", username);
            return false;
        }

        var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();

        if (string.IsNullOrEmpty(session.Info.RefreshToken))
        {
            // Non-refreshable token: no server-side refresh possible. Accept
            // the stored token while its expiry has not passed; if the server
            // rejects it, the next API call fails and the UI handles re-auth.
            if (session.Info.ExpiresAt <= now)
            {
                _logger.LogInformation(
                        "Non-refreshable session expired for user {Username}", username);
                // The removal is not guarded by a user-switch check; the expired session is
                // dropped whoever is current by now.
                lock (_lock) _sessions.Remove(username);
                return false;
            }
            lock (_lock)
            {
                // The user may have been switched while this ran; adopting the stored token then
                // would sign in the wrong identity.
                if (_currentUsername != username) return false;
                _currentAuthInfo = session.Info;
                session.LastUsedAt = now;
            }
            _logger.LogInformation(
                    "Restored non-refreshable session for user {Username} (access token expires in {Secs}s)",
                    username, session.Info.ExpiresAt - now);
            NotifyListeners(AuthChangeType.ToAuthenticated);
            return true;
        }

        if (session.Info.RefreshExpiresAt <= now)
        {
            _logger.LogInformation("Refresh token expired for user {Username}", username);
            lock (_lock) _sessions.Remove(username);
            return false;
        }

        try
        {
            _logger.LogInformation("Restoring authentication for user {Username} via refresh token", username);
            var refreshedInfo = await RefreshTokenWithEdgeRetryAsync(session);
            lock (_lock)
            {
                // Same switch check after the network round trip, which is the long window for
                // SetCurrentUser or Delog to run.
                if (_currentUsername != username) return false;
                session.Info = refreshedInfo;
                session.LastUsedAt = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
                _currentAuthInfo = refreshedInfo;
                ScheduleRefreshTimer(refreshedInfo);
            }
            NotifyListeners(AuthChangeType.ToAuthenticated);
            return true;
        }
        catch (Exception ex)
        {
            var outcome = HandleRefreshFailure(ex, username, session);
            // A transient failure with a still-usable access token counts as a successful restore;
            // HandleRefreshFailure has already made it current and rearmed the timer.
            if (outcome == RefreshOutcome.Reused)
            {
                NotifyListeners(AuthChangeType.ToAuthenticated);
                return true;
            }
            return false;
        }
    }

    // ------------------------------------------------------ just-in-time

    /// <summary>
    /// Just-in-time freshness check. No-op when the current access token is
    /// comfortably inside its lifetime; otherwise a guarded refresh via
    /// <see cref="TryRestoreAuthentication"/>.
    /// </summary>
    public Task<bool> EnsureFreshAuthenticationAsync()
    {
        lock (_lock)
        {
            var info = _currentAuthInfo;
            // Example: with the 600 s margin, a token expiring in 900 s passes without a network
            // call, while one expiring in 300 s goes through a guarded refresh.
            if (info != null
                && info.ExpiresAt - DateTimeOffset.UtcNow.ToUnixTimeSeconds() > RefreshMarginSeconds)
            {
                // Keep the proactive timer armed on every passing check.
                ScheduleRefreshTimer(info);
                return Task.FromResult(true);
            }
        }
        return TryRestoreAuthentication();
    }

    // ----------------------------------------------------- authenticator

    /// <summary>
    /// Create an AuthenticatorClient whose successful completion adopts the
    /// session into this manager.
    /// </summary>
    public IAuthenticatorClient GetAuthenticator(string username)
    {
        var pbkdf2 = _loggerFactory.CreateLogger<AuthenticatorClient>();
        return new AuthenticatorClient(_api, pbkdf2, _pbkdf2Provider)
        {
            AccountUsername = username,
            OnAuthenticationSuccess = info => HandleAuthenticatorSuccess(info),
            OnUsernamePropagation = DeliverUsernamePropagationAsync,
        };
    }

    /// <summary>
    /// Receiver for username propagation requests raised by authenticators.
    /// Null when none is wired: the propagation is skipped.
    /// </summary>
    public Func<UsernamePropagation, Task>? UsernamePropagationSink { get; set; }

    private Task DeliverUsernamePropagationAsync(
        UsernamePropagation propagation)
        =>
        UsernamePropagationDelivery.DeliverAsync(UsernamePropagationSink,
                propagation, _logger);

    /// <summary>
    /// Fold a server-issued replacement session into the manager if it is
    /// for the logged-in account. Returns false (manager untouched) for
    /// null, an empty token, or a different user than the one logged in.
    /// A renamed account has its session moved to the new username.
    /// </summary>
    public bool AdoptRenewedSession(AuthenticatedUserInfo? info)
    {
        if (info == null || string.IsNullOrEmpty(info.AccessToken)) return false;
        lock (_lock)
        {
            // Matching is by uid, not username, so a renewal carrying a new username for the same
            // account is still accepted.
            if (_currentAuthInfo == null || _currentAuthInfo.UserUid != info.UserUid) return false;
            // A renamed account: the entry under the old name is dropped so ListRecentUsernames
            // does not offer a name that no longer exists.
            if (!string.IsNullOrEmpty(_currentUsername) && _currentUsername != info.Username)
                _sessions.Remove(_currentUsername);
            _sessions[info.Username] = new UserSession { Info = info, LastUsedAt = DateTimeOffset.UtcNow.ToUnixTimeSeconds() };
            _currentUsername = info.Username;
            _currentAuthInfo = info;
        }
        NotifyListeners(AuthChangeType.ToAuthenticated);
        return true;
    }

    /// <summary>
    /// Proactive bglwebGrant renewal. Returns false when unauthenticated or
    /// on any failure.
    /// </summary>
    public async Task<bool> RenewBglwebGrantAsync()
    {
        if (!IsAuthenticated()) return false;
        try { return await _api.BglwebGrantAsync(AccessToken()); }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "BglwebGrant renewal failed");
            return false;
        }
    }

    /// <summary>
    /// Grant-accounts manager bound to this manager as its login.
    /// </summary>
    public IGrantAccountsManager GetGrantAccountsManager() =>
        new GrantAccountsManager(_api, this, _loggerFactory.CreateLogger<GrantAccountsManager>());

    // ----------------------------------------------------------- related

    /// <summary>Attributes of the signed-in user. Null when unauthenticated
    /// or on failure.</summary>
    public async Task<UserDataAttributes?> GetMyAttributes()
    {
        var token = AccessToken();
        if (string.IsNullOrEmpty(token))
        {
            _logger.LogDebug("GetMyAttributes: no authenticated session");
            return null;
        }
        try { return await _api.GetUserAttributesAsync(token); }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "GetMyAttributes failed for {Username}", Username());
            return null;
        }
    }

    /// <summary>
    /// Look up the username registered for an e-mail address. Null on failure.
    /// </summary>
    public async Task<string?> FindUsernameByEmail(string email)
    {
        try { return await _api.FindUsernameByEmailAsync(email); }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "FindUsernameByEmail failed for {Email}", email);
            return null;
        }
    }

    /// <summary>Look up a user's uid by username. Null on failure.</summary>
    public async Task<string?> GetUserUidByName(string username)
    {
        // With no signed-in user the lookup is still sent, carrying an empty token.
        try { return await _api.GetUserUidByNameAsync(username, AccessToken()); }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "GetUserUidByName failed for {Username}", username);
            return null;
        }
    }

    /// <summary>
    /// Most-recently-used usernames with a session that can still
    /// authenticate.
    /// </summary>
    public Task<string[]> ListRecentUsernames()
    {
        lock (_lock)
        {
            var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            return Task.FromResult(_sessions
                .Where(kvp => IsSessionRestorable(kvp.Value, now))
                .OrderByDescending(kvp => kvp.Value.LastUsedAt)
                .Select(kvp => kvp.Key)
                .ToArray());
        }
    }

    // ------------------------------------------------------------ logout

    /// <summary>
    /// Mark the session unauthenticated and stop its refresh timer. No server
    /// request is made; completion is immediate. With
    /// <paramref name="clearLocalData"/> the current user's stored session is
    /// removed as well.
    /// </summary>
    public Task Delog(bool clearLocalData)
    {
        var wasAuthenticated = false;
        lock (_lock)
        {
            // Listeners hear of sign-out only if a user was actually authenticated, so repeated
            // Delog calls do not notify twice.
            wasAuthenticated = _currentAuthInfo != null;
            StopRefreshTimer();
            _currentAuthInfo = null;
            if (clearLocalData && _currentUsername != null)
            {
                _sessions.Remove(_currentUsername);
            }
        }

        if (wasAuthenticated)
            NotifyListeners(AuthChangeType.ToUnauthenticated);
        return Task.CompletedTask;
    }

    // --------------------------------------------------------- listeners

    /// <summary>Register or replace the listener under <paramref name="listenerId"/>.</summary>
    public void AddAuthenticationChangeListener(AuthenticationChangeListener listener, string listenerId)
    {
        lock (_lock) _listeners[listenerId] = listener;
    }

    /// <summary>Remove the listener registered under <paramref name="listenerId"/>.</summary>
    public void RemoveAuthenticationChangeListener(string listenerId)
    {
        lock (_lock) _listeners.Remove(listenerId);
    }

    // ---------------------------------------------------------- lifecycle

    /// <summary>
    /// Stop the refresh timer and dispose, once each, the HttpClients this
    /// instance created via <see cref="BuildClients"/>. An injected
    /// <c>IUsersMgrApi</c> is never disposed here.
    /// </summary>
    public void Dispose()
    {
        // This check is outside the lock, so two threads disposing at once can both get past it.
        if (_disposed) return;
        _disposed = true;
        lock (_lock) StopRefreshTimer();
        if (_ownedHttpClients != null)
            foreach (var client in _ownedHttpClients)
                client.Dispose();
    }

    // -------------------------------------------------------------- impl

    private void HandleAuthenticatorSuccess(AuthenticatedUserInfo info)
    {
        bool isNewUser;
        string username = info.Username;
        lock (_lock)
        {
            var wasAuthenticated = _currentAuthInfo != null;
            var wasCurrent = _currentUsername == username;
            // The session is stored before listeners are notified, so the serialized state they
            // receive already contains it.
            _sessions[username] = new UserSession { Info = info, LastUsedAt = DateTimeOffset.UtcNow.ToUnixTimeSeconds() };
            StopRefreshTimer();
            _currentUsername = username;
            _currentAuthInfo = info;
            ScheduleRefreshTimer(info);
            // Re-authenticating the same signed-in user refreshes the token silently; listeners
            // only hear of a new or returning identity.
            isNewUser = !wasAuthenticated || !wasCurrent;
        }

        if (isNewUser)
            NotifyListeners(AuthChangeType.ToAuthenticated);
    }

#pragma warning disable CA1031 // one bad listener callback must not abort
    // the remaining listeners or the mutation that triggered them.
    private void NotifyListeners(string changeType)
    {
        // State is serialized under the lock, but listeners are called outside it so a listener
        // calling back into this manager cannot deadlock.
        var instance = SerializeCurrentState();
        var notification = new AuthChangeNotification(changeType, instance);
        AuthenticationChangeListener[] listeners;
        // Listeners are copied so one can add or remove listeners during notification without
        // breaking the loop.
        lock (_lock) listeners = [.. _listeners.Values];
        foreach (var listener in listeners)
        {
            try { listener.AuthenticationChanged(notification); }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Error in AuthenticationChangeListener");
            }
        }
    }
#pragma warning restore CA1031

    private void ScheduleRefreshTimer(AuthenticatedUserInfo info)
    {
        // Only one timer is ever live; scheduling always replaces the previous one.
        StopRefreshTimer();

        var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        // Example: token expiring 3600 s from now fires the refresh at 3000 s; at or inside the
        // 600 s margin the refresh fires at half the remaining life, and at once once expired.
        var secondsUntilRefresh = info.ExpiresAt - now - RefreshMarginSeconds;
        if (secondsUntilRefresh <= 0) secondsUntilRefresh = (info.ExpiresAt - now) / 2;

        if (secondsUntilRefresh <= 0)
        {
            // Run off the caller's thread because callers hold _lock, and RefreshCurrentUser takes
            // that lock itself.
            _ = Task.Run(RefreshCurrentUser);
            return;
        }

        // One-shot timer; each successful refresh or reused session schedules the next one.
        _refreshTimer = new Timer(_ => _ = Task.Run(RefreshCurrentUser),
                null,
                TimeSpan.FromSeconds(secondsUntilRefresh),
                Timeout.InfiniteTimeSpan);
    }

    private void StopRefreshTimer()
    {
        _refreshTimer?.Dispose();
        _refreshTimer = null;
    }

    // Retry exactly once, and only for faults without a server verdict; a
    // refresh token the server refused is never retried.
    private async Task<AuthenticatedUserInfo> RefreshTokenWithEdgeRetryAsync(UserSession session)
    {
        try
        {
            return await _api.RefreshTokenAsync(
                session.Info.UserUid, session.Info.RefreshToken,
                forceRefresh: false, bglwebGrant: _bglwebGrant);
        }
        catch (ApiException ex) when (!ex.ServerVerdict)
        {
            _logger.LogWarning(ex, "Token refresh failed without a server verdict (auth-edge artifact) — retrying once");
            await Task.Delay(TimeSpan.FromSeconds(2));
            return await _api.RefreshTokenAsync(
                session.Info.UserUid, session.Info.RefreshToken,
                forceRefresh: false, bglwebGrant: _bglwebGrant);
        }
    }

    // Refresh the token for the captured current user via refresh token
    private async Task RefreshCurrentUser()
    {
        string username;
        UserSession? session;
        lock (_lock)
        {
            // A timer firing after Delog or SetCurrentUser finds no current auth info and does
            // nothing.
            if (_currentUsername == null || _currentAuthInfo == null) return;
            username = _currentUsername;
            _sessions.TryGetValue(username, out session);
        }

        if (session == null) return;

        try
        {
            _logger.LogInformation("Auto-refreshing access token for user {Username}", username);
            var refreshedInfo = await RefreshTokenWithEdgeRetryAsync(session);

            lock (_lock)
            {
                // Result is discarded if the user changed during the refresh, leaving the other
                // user's state untouched.
                if (_currentUsername != username) return; // user switched
                session.Info = refreshedInfo;
                _currentAuthInfo = refreshedInfo;
                ScheduleRefreshTimer(refreshedInfo);
            }

            NotifyListeners(AuthChangeType.DataRefreshed);
        }
        catch (Exception ex)
        {
            var outcome = HandleRefreshFailure(ex, username, session);
            // Only outcomes that end the authenticated state raise SessionExpired; Reused keeps
            // the user signed in and UserSwitched concerns someone no longer current.
            if (outcome is RefreshOutcome.Rejected or RefreshOutcome.Expired)
                NotifyListeners(AuthChangeType.SessionExpired);
        }
    }

    // Rejected = server verdict, UserSwitched = user changed meanwhile,
    // Expired = transient failure with invalid or near-expiry access token,
    // Reused = transient failure with usable access token left.
    private enum RefreshOutcome { Rejected, Reused, Expired, UserSwitched }

    // Apply the token-drop policy after a refresh failure and report what
    // happened. A transient failure (no server verdict — network error,
    // timeout, 5xx) while the access token is still usable must not sign the
    // user out; retain the session and retry on the next refresh timer.
    private RefreshOutcome HandleRefreshFailure(Exception ex, string username, UserSession session)
    {
        // Only a 4xx that genuinely came back from the server is a verdict
        // that drops the session; everything else is transient.
        if (ex is ApiException { ErrorCode: >= 400 and < 500, ServerVerdict: true } apiEx)
        {
            _logger.LogWarning(ex, "Server rejected refresh for user {Username} (HTTP {Code}) — removing session",
                    username, apiEx.ErrorCode);
            lock (_lock)
            {
                if (_currentUsername != username) return RefreshOutcome.UserSwitched;
                _currentAuthInfo = null;
                _sessions.Remove(username);
            }
            return RefreshOutcome.Rejected;
        }

        var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        var secondsRemaining = session.Info.ExpiresAt - now;
        // Reuse demands more than the margin of life left; otherwise the rescheduled timer would
        // fire immediately and loop on a failing endpoint.
        if (secondsRemaining > RefreshMarginSeconds)
        {
            _logger.LogWarning(ex, "Transient failure for user {Username} — reusing stored session " +
                    "(access token still valid for {Secs}s)", username, secondsRemaining);
            lock (_lock)
            {
                if (_currentUsername != username) return RefreshOutcome.UserSwitched;
                _currentAuthInfo = session.Info;
                ScheduleRefreshTimer(session.Info);
            }
            return RefreshOutcome.Reused;
        }

        // Auth is dropped either way, but the session is kept while the refresh token can still be
        // used, so a later TryRestoreAuthentication can recover it.
        var refreshStillUsable = !string.IsNullOrEmpty(session.Info.RefreshToken)
                && session.Info.RefreshExpiresAt > now;
        _logger.LogWarning(ex, refreshStillUsable
                ? "Transient failure for user {Username} — access token expired or too close to expiry; " +
                  "keeping session (refresh token valid for {Secs}s) so a later attempt can recover"
                : "Transient failure for user {Username} — access token expired or too close to expiry and no " +
                  "usable refresh token ({Secs}s), removing session",
                username, session.Info.RefreshExpiresAt - now);
        lock (_lock)
        {
            if (_currentUsername != username) return RefreshOutcome.UserSwitched;
            _currentAuthInfo = null;
            if (!refreshStillUsable) _sessions.Remove(username);
        }
        return RefreshOutcome.Expired;
    }

    /// <summary>
    /// Whether a persisted session can still authenticate: with a usable
    /// refresh token the refresh expiry decides; without one only the
    /// access-token expiry is meaningful.
    /// </summary>
    internal static bool IsSessionRestorable(UserSession session, long now)
    {
        var info = session.Info;
        // Example: a refresh token expiring tomorrow keeps a session with an expired access token
        // restorable; with no refresh token only ExpiresAt counts.
        return !string.IsNullOrEmpty(info.RefreshToken)
            ? info.RefreshExpiresAt > now
            : info.ExpiresAt > now;
    }

    // ------------------------------------------------ state serialization
    // JSON shape: current_username and sessions, with a per-session
    // last_used_at stamp for recency ordering.

    private string SerializeCurrentState()
    {
        lock (_lock)
        {
            var state = new PersistedState
            {
                CurrentUsername = _currentUsername,
                Sessions = new Dictionary<string, UserSession>(_sessions),
            };
            return JsonConvert.SerializeObject(state);
        }
    }

    /// <summary>Load persisted state, keeping only restorable sessions.</summary>
    private void RestoreState(string json)
    {
        try
        {
            var state = JsonConvert.DeserializeObject<PersistedState>(json);
            if (state == null) return;

            // Keep only session data that can still authenticate.
            var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            // Called only from the constructor, before the instance is shared, so _sessions is
            // filled without taking the lock.
            foreach (var (name, session) in state.Sessions)
            {
                if (IsSessionRestorable(session, now))
                {
                    _sessions[name] = session;
                }
                else
                {
                    _logger.LogInformation("Pruned expired session for user {Username}", name);
                }
            }

            // The current username is restored even when its session was pruned;
            // TryRestoreAuthentication then reports no stored session.
            _currentUsername = state.CurrentUsername;
        }
        catch (Exception ex)
        {
            // Malformed state is logged and ignored, leaving the manager empty instead of failing
            // construction.
            _logger.LogWarning(ex, "Failed to restore AuthenticationManager state");
        }
    }
}
