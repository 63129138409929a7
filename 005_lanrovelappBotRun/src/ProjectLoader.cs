/*
 * Loads a saved project for the bot runner, either from a local folder or from a server's project
 * catalog, and lists projects and playfields from that catalog. Every server path first goes
 * through Login, which rejects names outside Servers and points the cached auth manager at that
 * server's users service. The catalog load and listing methods each open a catalog from the
 * sign-in, use it, and dispose of it before returning. LoadAsync chooses the path, and a folder
 * load needs no sign-in.
 */
using DORROVAN.Shared.Data;
using lanrovel.client.CommonServices;
using lanrovel.client.Network;
using lanrovel.lib.BotRunner;
using lanrovel.plugins.models;
using lanrovel.shared.ClientServer.Common;
using lanrovel.shared.CatalogsMgr.Models;
using Microsoft.Extensions.Logging;
using System.Net.Http;

namespace lanrovel.app.BotRun;

/// <summary>
/// Reads a project out of a server's project catalog and hands it to the
/// runner, or reads one straight off a folder.
/// </summary>
internal sealed class ProjectLoader
{
    // local for a local server.
    public static readonly string[] Servers = ["prod", "local"];

    private readonly AuthManagerFactory auth;
    private readonly ILoggerFactory loggerFactory;
    private readonly TextWriter log;

    public ProjectLoader(AuthManagerFactory auth, ILoggerFactory loggerFactory, TextWriter log)
    {
        this.auth = auth;
        this.loggerFactory = loggerFactory;
        this.log = log;
    }

    // prod has no suffix.
    public static string AuthCommand(string server) => server == "prod" ? "auth" : "auth-" + server;

    // The exceptions a load can throw that are reported as a load failure.
    public static bool IsLoadFailure(Exception ex) =>
        ex is BundleAssemblyException or ApiException or HttpRequestException
            or InvalidOperationException or IOException;

    /// <summary>
    /// Returns the username only when the cached sign-in still passes CheckAuthenticated, and null
    /// otherwise. An unknown server name throws from Login.
    /// </summary>
    public string? SignedInAs(string server) { var a = Login(server); return a.CheckAuthenticated() ? a.Username() : null; }
    public Task<bool> SignInAsync(string server, string username, string password) => Login(server).Login(username, password);

    // Fails with a hint to run the auth command when not signed in.
    public ILogin KeyfileSignIn(string server)
    {
        var a = Login(server);
        // The message names the exact command to run, for example "botrun auth-local" for the
        // local server.
        return a.CheckAuthenticated() ? a
            : throw new InvalidOperationException($"not signed in to the {server} servers (or the sign-in expired): run `botrun {AuthCommand(server)}`.");
    }

    // The caller owns the returned catalog.
    public async Task<ProjectCatalog> OpenCatalogAsync(string server, ILogin login)
    {
        // This check also covers logins that did not come through KeyfileSignIn.
        if (!login.IsAuthenticated()) throw new InvalidOperationException($"not signed in to the {server} servers.");
        log.WriteLine("Signed in to " + server + " as " + login.Username());
        var config = ServerConfigMode.FromMode(server);
        return await ProjectCatalog.OpenAsync(config.CatalogsMgrUrl, login, loggerFactory);
    }

    public async Task<List<GameProject>> ListProjectsAsync(string server, ILogin login, string? nameFilter, string? ownerFilter)
    {
        using var catalog = await OpenCatalogAsync(server, login);
        var found = new List<GameProject>();
        // A null or empty filter matches every project. Otherwise both filters must match as
        // case-insensitive substrings, so "bot" matches "MyBot".
        await foreach (var p in catalog.ListAsync())
            if (Contains(p.Name, nameFilter) && Contains(p.CreatedByUsername, ownerFilter)) found.Add(p);
        // Newest modified projects come first.
        return [.. found.OrderByDescending(p => p.LastModifiedAt)];
    }

    public async Task<(string Name, IReadOnlyList<ProjectPlayfield> Playfields)> ListPlayfieldsAsync(string server, ILogin login, string project)
    {
        using var catalog = await OpenCatalogAsync(server, login);
        var p = await catalog.OpenProjectAsync(project);
        // The playfield list is awaited before the using block ends, so it is read while the
        // catalog is still open.
        return (p.Name, await BundleAssembler.ListPlayfieldsAsync(p.Source));
    }

    // A folder wins over a server; the server defaults to prod.
    public async Task<SavedProjectRunner> LoadAsync(string? server, string? folder, string? project, string? playfield)
    {
        if (folder != null) return await LoadFolderAsync(folder, project, playfield);
        // The project uid is required only on the server path. A folder load may pass a null name.
        var s = server ?? "prod";
        var uid = project ?? throw new InvalidOperationException("a project uid is required to read from a server.");
        return await LoadFromCatalogAsync(s, KeyfileSignIn(s), uid, playfield);
    }

    public static async Task<SavedProjectRunner> LoadFolderAsync(string folder, string? name, string? playfield) =>
        await SavedProjectRunner.LoadAsync(new DirectoryProjectAssetSource(folder),
            name ?? Path.GetFileName(Path.TrimEndingDirectorySeparator(folder)), playfield);

    public async Task<SavedProjectRunner> LoadFromCatalogAsync(string server, ILogin login, string project, string? playfield)
    {
        using var catalog = await OpenCatalogAsync(server, login);
        log.WriteLine("Reading project " + project + " from " + server);
        var p = await catalog.OpenProjectAsync(project);
        return await SavedProjectRunner.LoadAsync(p.Source, p.Name, playfield);
    }

    public AuthenticationManager SignInFromState(string serializedState)
    {
        // The prod users service URL is used for both UmConfig addresses, whatever server the
        // state came from.
        var usersMgr = ServerConfigMode.FromMode("prod").UsersMgrUrl;
        return new AuthenticationManager(UmConfig.FromUrls(usersMgr, usersMgr), loggerFactory, serializedState);
    }

    private LocalAuthManager Login(string server)
    {
        // For example, "staging" fails with "unknown server 'staging': use prod or local."
        if (!Servers.Contains(server)) throw new InvalidOperationException($"unknown server '{server}': use {string.Join(" or ", Servers)}.");
        // Authenticates against the server's own users service.
        var a = auth.Get(server);
        // The URL is set again on every call, on the instance that the factory returns.
        a.ServerUrl = ServerConfigMode.FromMode(server).UsersMgrUrl;
        return a;
    }

    /// <summary>
    /// A null value is treated as empty, so it matches only when the filter is itself null or
    /// empty.
    /// </summary>
    internal static bool Contains(string value, string? filter) => string.IsNullOrEmpty(filter) || (value ?? "").Contains(filter, StringComparison.OrdinalIgnoreCase);
}
