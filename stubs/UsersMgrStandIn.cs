// Stand-in for the users manager (UsersMgr), not the real server: the UserPk sign-in
// (userpk/challenge, userpk/login) and the token refresh (oauth/refreshtoken) as 018's
// UsersMgrApiImpl and AuthenticatorClient call them, for the users of a users file. It issues the
// access tokens that the catalogs and tables stand-ins accept as Bearer.
using System.Collections.Concurrent;
using System.Security.Cryptography;
using lanrovel.shared.ClientServer;
using lanrovel.shared.ClientServer.Users;
using lanrovel.shared.ClientServer.Users.UserPk;

namespace lanrovel.stubs;

/// <summary>One user of the users file (a JSON array, snake_case keys).</summary>
public sealed class StandInUser
{
    public string Uid { get; set; } = "";
    public string Username { get; set; } = "";
    public string Email { get; set; } = "";
    public string Password { get; set; } = "";
    /// <summary>The salt the user's key is derived under; empty means the username's salt.</summary>
    public string PkSalt { get; set; } = "";
    public string[] Roles { get; set; } = [];

    public string Salt => PkSalt != "" ? PkSalt : UserPkCrypto.SaltForUsername(Username);
}

/// <summary>The access and refresh tokens issued, shared by the three stand-ins.</summary>
public sealed class Sessions
{
    public const int AccessTokenSeconds = 3600;
    public const int RefreshTokenSeconds = 30 * 24 * 3600;

    private readonly ConcurrentDictionary<string, (StandInUser User, long ExpiresAt)> _access = new();
    private readonly ConcurrentDictionary<string, (StandInUser User, long ExpiresAt)> _refresh = new();

    public AuthenticatedUserInfo SignIn(StandInUser user)
    {
        var refreshToken = NewToken();
        var refreshExpiresAt = Now() + RefreshTokenSeconds;
        _refresh[refreshToken] = (user, refreshExpiresAt);
        return Issue(user, refreshToken, refreshExpiresAt);
    }

    /// <summary>A new access token under a live refresh token of that user; null otherwise.</summary>
    public AuthenticatedUserInfo? Refresh(string userUid, string refreshToken)
    {
        if (!_refresh.TryGetValue(refreshToken, out var held) || held.User.Uid != userUid || held.ExpiresAt <= Now())
            return null;
        return Issue(held.User, refreshToken, held.ExpiresAt);
    }

    /// <summary>The user a live access token was issued to; null for an unknown or expired one.</summary>
    public StandInUser? UserOf(string? accessToken) =>
        accessToken != null && _access.TryGetValue(accessToken, out var held) && held.ExpiresAt > Now() ? held.User : null;

    /// <summary>The user of the request's <c>Authorization: Bearer</c> token.</summary>
    public StandInUser? UserOf(HttpRequest request)
    {
        var header = request.Headers.Authorization.ToString();
        return header.StartsWith("Bearer ", StringComparison.Ordinal) ? UserOf(header["Bearer ".Length..].Trim()) : null;
    }

    private AuthenticatedUserInfo Issue(StandInUser user, string refreshToken, long refreshExpiresAt)
    {
        var accessToken = NewToken();
        var expiresAt = Now() + AccessTokenSeconds;
        _access[accessToken] = (user, expiresAt);
        return new AuthenticatedUserInfo
        {
            UserUid = user.Uid,
            Username = user.Username,
            AccessToken = accessToken,
            ExpiresIn = AccessTokenSeconds,
            ExpiresAt = expiresAt,
            RefreshToken = refreshToken,
            RefreshExpiresAt = refreshExpiresAt,
            Roles = user.Roles,
        };
    }

    internal static string NewToken() => Convert.ToHexString(RandomNumberGenerator.GetBytes(32)).ToLowerInvariant();

    internal static long Now() => DateTimeOffset.UtcNow.ToUnixTimeSeconds();
}

internal static class UsersMgrStandIn
{
    private const int ChallengeSeconds = 60;

    public static IReadOnlyList<StandInUser> LoadUsers(string usersFile)
    {
        var users = SnakeSerializer.Deserialize<List<StandInUser>>(File.ReadAllText(usersFile)) ?? [];
        if (users.Any(u => u.Uid == "" || u.Username == "" || u.Password == ""))
            throw new InvalidDataException($"{usersFile}: every user needs a uid, a username and a password.");
        return users;
    }

    public static void Map(RouteGroupBuilder server, IReadOnlyList<StandInUser> users, Sessions sessions)
    {
        // Pending challenges by id; each is used once.
        var challenges = new ConcurrentDictionary<string, (StandInUser User, string Nonce, long ExpiresAt)>();
        // The public key of each user, derived once from the password and salt as the client derives it.
        var publicKeys = new ConcurrentDictionary<string, Lazy<Task<byte[]>>>();

        StandInUser? Find(string username, string email) => users.FirstOrDefault(u =>
            (username != "" && u.Username.Equals(username, StringComparison.OrdinalIgnoreCase))
            || (username == "" && email != "" && u.Email.Equals(email, StringComparison.OrdinalIgnoreCase)));

        Task<byte[]> PublicKey(StandInUser user) => publicKeys.GetOrAdd(user.Uid, _ => new(async () =>
        {
            using var pair = await UserPkCrypto.DeriveKeypairWithSaltAsync(user.Password, user.Salt);
            return pair.ExportSubjectPublicKeyInfo();
        })).Value;

        server.MapPost("userpk/challenge", async (HttpRequest request) =>
        {
            var body = await StandIns.ReadBody<UserPkChallengeRequest>(request);
            var user = body == null ? null : Find(body.Username, body.Email);
            if (user == null) return StandIns.Error(404, "unknown user");
            var challenge = new UserPkChallengeResponse
            {
                PkSalt = user.Salt,
                ChallengeId = Sessions.NewToken(),
                Nonce = Convert.ToBase64String(RandomNumberGenerator.GetBytes(32)),
                ExpiresAt = Sessions.Now() + ChallengeSeconds,
            };
            challenges[challenge.ChallengeId] = (user, challenge.Nonce, challenge.ExpiresAt);
            return StandIns.Reply(challenge);
        });

        server.MapPost("userpk/login", async (HttpRequest request) =>
        {
            var body = await StandIns.ReadBody<UserPkLoginRequest>(request);
            if (body == null || !challenges.TryRemove(body.ChallengeId, out var challenge))
                return StandIns.Error(401, "unknown challenge");
            if (challenge.ExpiresAt <= Sessions.Now() || challenge.Nonce != body.Nonce || Find(body.Username, body.Email) != challenge.User)
                return StandIns.Error(401, "challenge expired or not this user's");
            using var key = ECDsa.Create();
            key.ImportSubjectPublicKeyInfo(await PublicKey(challenge.User), out _);
            byte[] signature;
            try { signature = Convert.FromBase64String(body.UserSignature); }
            catch (FormatException) { return StandIns.Error(400, "user_signature is not base64"); }
            if (!key.VerifyData(Convert.FromBase64String(challenge.Nonce), signature, HashAlgorithmName.SHA256))
                return StandIns.Error(401, "wrong username or password");
            return StandIns.Reply(sessions.SignIn(challenge.User));
        });

        server.MapPost("oauth/refreshtoken", async (HttpRequest request) =>
        {
            var body = await StandIns.ReadBody<LanrovelRefreshTokenRequest>(request);
            var refreshed = body == null ? null : sessions.Refresh(body.UserUid, body.RefreshToken);
            return refreshed != null ? StandIns.Reply(refreshed) : StandIns.Error(401, "refresh token unknown or expired");
        });
    }
}
