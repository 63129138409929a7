namespace lanrovel.client.CommonServices;

using lanrovel.client.Network;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

/// <summary>
/// The sign-in of one server profile, kept in the keyfile between runs. The session itself is an
/// <see cref="AuthenticationManager"/>: its serialized state is what the keyfile holds under the
/// profile's name, written each time the manager reports a change.
/// </summary>
public sealed class LocalAuthManager : ILogin, AuthenticationChangeListener
{
    // Every profile of every factory shares the keyfile, so its read-modify-write is serialized.
    private static readonly object KeyfileLock = new();

    private readonly string _keyfile;
    private readonly string _profile;
    private readonly ILoggerFactory _loggerFactory;
    private readonly ILogger _logger;
    private AuthenticationManager? _manager;
    private string? _serverUrl;

    public LocalAuthManager(string keyfile, string profile, ILoggerFactory loggerFactory)
    {
        _keyfile = keyfile;
        _profile = profile;
        _loggerFactory = loggerFactory;
        _logger = loggerFactory.CreateLogger<LocalAuthManager>();
    }

    /// <summary>The users manager this profile signs in to. Changing it drops the session in memory
    /// (the keyfile keeps it).</summary>
    public string? ServerUrl
    {
        get => _serverUrl;
        set
        {
            if (value == _serverUrl) return;
            _serverUrl = value;
            Reset();
        }
    }

    /// <summary>
    /// Signed in, or the keyfile's session for this profile could be restored (refreshed against
    /// the users manager when it has a refresh token).
    /// </summary>
    public bool CheckAuthenticated()
    {
        var manager = Manager();
        if (manager.IsAuthenticated()) return true;
        // A profile that never signed in has no current user to restore.
        var state = ReadProfile();
        if (state == null || string.IsNullOrEmpty((string?)JObject.Parse(state)["current_username"])) return false;
        return manager.TryRestoreAuthentication().GetAwaiter().GetResult();
    }

    /// <summary>Sign in with a password through the users manager's authenticator; on success the
    /// session is written to the keyfile.</summary>
    public async Task<bool> Login(string username, string password)
    {
        // A fresh manager reports the sign-in as a change even when the same user was signed in,
        // so the new session always reaches the keyfile.
        Reset();
        using var authenticator = Manager().GetAuthenticator(username);
        return await authenticator.PasswordAuthenticate(username, password);
    }

    public string AccessToken() => Manager().AccessToken();
    public string UserUid() => Manager().UserUid();
    public string Username() => Manager().Username();
    public List<string> Roles() => Manager().Roles();
    public bool HasRole(string role) => Manager().HasRole(role);
    public bool IsAuthenticated() => Manager().IsAuthenticated();

    /// <summary>The manager's state after each sign-in, refresh or sign-out goes to the keyfile.</summary>
    void AuthenticationChangeListener.AuthenticationChanged(AuthChangeNotification notif)
    {
        lock (KeyfileLock)
        {
            var profiles = ReadKeyfile();
            profiles[_profile] = JObject.Parse(notif.SerializedState);
            var temp = _keyfile + ".tmp";
            File.WriteAllText(temp, profiles.ToString(Formatting.Indented));
            File.Move(temp, _keyfile, true);
        }
        _logger.LogDebug("Profile '{Profile}' written to {Keyfile} ({Change})", _profile, _keyfile, notif.AuthChangeType);
    }

    private AuthenticationManager Manager()
    {
        if (_manager != null) return _manager;
        var url = _serverUrl ?? throw new InvalidOperationException($"profile '{_profile}' has no users-manager URL.");
        _manager = new AuthenticationManager(UmConfig.FromUrls(url, url), _loggerFactory, ReadProfile());
        _manager.AddAuthenticationChangeListener(this, "keyfile");
        return _manager;
    }

    private void Reset()
    {
        _manager?.Dispose();
        _manager = null;
    }

    /// <summary>This profile's serialized state, or null when the keyfile has none.</summary>
    private string? ReadProfile()
    {
        lock (KeyfileLock)
            return ReadKeyfile()[_profile] is JObject state ? state.ToString(Formatting.None) : null;
    }

    /// <summary>The keyfile's profiles; a missing or unreadable keyfile holds none.</summary>
    private JObject ReadKeyfile()
    {
        if (!File.Exists(_keyfile)) return [];
        try { return JObject.Parse(File.ReadAllText(_keyfile)); }
        catch (JsonException ex)
        {
            _logger.LogWarning("Keyfile {Keyfile} is not readable ({Message}); it holds no sign-in", _keyfile, ex.Message);
            return [];
        }
    }
}
