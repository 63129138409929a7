namespace lanrovel.client.CommonServices;

using Microsoft.Extensions.Logging;

/// <summary>
/// Hands out one <see cref="LocalAuthManager"/> per server profile; every profile is kept in the
/// same keyfile, under the server's name.
/// </summary>
public sealed class AuthManagerFactory(ILoggerFactory loggerFactory, string keyfile)
{
    private readonly Dictionary<string, LocalAuthManager> _managers = [];

    /// <summary>The file the profiles are kept in.</summary>
    public string Keyfile { get; } = keyfile;

    /// <summary>The profile of <paramref name="server"/>: the same manager on every call.</summary>
    public LocalAuthManager Get(string server)
    {
        lock (_managers)
        {
            if (!_managers.TryGetValue(server, out var manager))
                _managers[server] = manager = new LocalAuthManager(Keyfile, server, loggerFactory);
            return manager;
        }
    }
}
