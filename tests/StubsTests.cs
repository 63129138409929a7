using System.Text.RegularExpressions;
using lanrovel.client.Network;
using lanrovel.shared.ClientServer.Common;
using lanrovel.stubs;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.Logging.Abstractions;

namespace lanrovel.Tests;

/// <summary>The stand-ins of stubs/ on the `local` ports, serving stubs/data/users.json and a copy of
/// the projects of tests/data; designer signed in to them; a home folder of its own for botrun's keyfile.</summary>
public sealed class StandInsFixture : IAsyncLifetime
{
    /// <summary>
    /// This folder is static so tests can read the copied projects through the type, and every
    /// fixture shares one folder for the process.
    /// </summary>
    public static readonly string Projects = Directory.CreateTempSubdirectory("stubs-projects").FullName;
    public string Home { get; } = Directory.CreateTempSubdirectory("stubs-home").FullName;
    public AuthenticationManager Designer { get; } = new(UmConfig.FromUrls(
        ServerConfigMode.FromMode("local").UsersMgrUrl, ServerConfigMode.FromMode("local").UsersMgrUrl), NullLoggerFactory.Instance);
    private WebApplication? _app;

    public async Task InitializeAsync()
    {
        // Walks up from the build output until it finds the solution file, to locate
        // stubs/data/users.json.
        var root = AppContext.BaseDirectory;
        while (!File.Exists(Path.Combine(root, "lanrovel.sln"))) root = Path.GetDirectoryName(root)!;
        // The server works on a copy in a temporary folder, so tests/data under the build output
        // is never changed.
        var data = Path.Combine(AppContext.BaseDirectory, "data");
        foreach (var file in Directory.EnumerateFiles(data, "*", SearchOption.AllDirectories))
        {
            var copy = Path.Combine(Projects, Path.GetRelativePath(data, file));
            Directory.CreateDirectory(Path.GetDirectoryName(copy)!);
            File.Copy(file, copy);
        }
        _app = StandIns.Create(new StandInOptions
        {
            UsersFile = Path.Combine(root, "stubs", "data", "users.json"),
            ProjectsFolder = Projects,
        });
        await _app.StartAsync();
        Assert.True(await Designer.GetAuthenticator("designer").PasswordAuthenticate("designer", "designer-pw"));
    }

    public async Task DisposeAsync()
    {
        Designer.Dispose();
        if (_app != null) await _app.DisposeAsync();
        Directory.Delete(Home, true);
        Directory.Delete(Projects, true);
    }
}

/// <summary>Console output and the home folder are process-wide: these run alone.</summary>
[CollectionDefinition("stand-ins", DisableParallelization = true)]
public sealed class StandInsCollection : ICollectionFixture<StandInsFixture>;

/// <summary>botrun's jobs against the servers of `--server local`, through Program's command tree.</summary>
[Collection("stand-ins")]
public class StubsTests(StandInsFixture stubs)
{
    /// <summary>Runs botrun as BotRunTests does, with the fixture's home folder (so its own keyfile).</summary>
    private async Task<(int Code, string Report, string Errors)> Botrun(params string[] args)
    {
        var home = Environment.GetEnvironmentVariable("HOME");
        // HOME points botrun at the fixture's keyfile, and the finally puts it back even when the
        // run throws.
        Environment.SetEnvironmentVariable("HOME", stubs.Home);
        try { return await BotRunTests.Botrun(args); }
        finally { Environment.SetEnvironmentVariable("HOME", home); }
    }

    private async Task SignInAsync() =>
        Assert.Equal(0, (await Botrun("auth-local", "--username", "botrunner", "--password", "botrunner-pw")).Code);

    [Fact]
    public async Task AuthLocalThenListExportAndRunFromTheCatalog()
    {
        // Home is shared with the other test, so the keyfile is deleted to start signed out
        // whatever ran before.
        File.Delete(Path.Combine(stubs.Home, ".lanrovel", "botrun.key"));
        var unsigned = await Botrun("list", "--server", "local");
        Assert.Equal(1, unsigned.Code);
        Assert.Contains("run `botrun auth-local`", unsigned.Errors);
        var refused = await Botrun("auth-local", "--username", "botrunner", "--password", "not-the-password");
        Assert.Equal(1, refused.Code);
        Assert.Contains("Sign-in to " + ServerConfigMode.FromMode("local").UsersMgrUrl + " failed for botrunner.", refused.Errors);
        await SignInAsync();

        // The owner filter DESIGN is expected to list the designer's project.
        var listed = await Botrun("list", "--server", "local", "--owner", "DESIGN");
        Assert.Equal(0, listed.Code);
        Assert.Matches(@"highcard .* designer +High Card", listed.Report);
        Assert.Contains("0 project(s).", (await Botrun("list", "--server", "local", "--name", "no such game")).Report);

        var folder = Path.Combine(stubs.Home, "export");
        Assert.Equal(0, (await Botrun("export", "--server", "local", "--project", "highcard", "--to", folder)).Code);
        var project = Path.Combine(StandInsFixture.Projects, "highcard");
        var files = Directory.EnumerateFiles(project, "*", SearchOption.AllDirectories)
            .Select(f => Path.GetRelativePath(project, f)).Where(f => f != ProjectStore.MetadataFile).Order();
        Assert.Equal(files, Directory.EnumerateFiles(folder, "*", SearchOption.AllDirectories).Select(f => Path.GetRelativePath(folder, f)).Order());
        Assert.All(files, f => Assert.Equal(File.ReadAllText(Path.Combine(project, f)), File.ReadAllText(Path.Combine(folder, f))));

        var fromFolder = await Botrun("run", "--folder", folder, "--games", "2");
        var fromServer = await Botrun("run", "--server", "local", "--project", "highcard", "--games", "2");
        Assert.Equal((0, 0), (fromFolder.Code, fromServer.Code));
        Assert.Contains("2/2 game(s) finished.", fromServer.Report);
        // The same project and game count give the same report tail whether run from a folder or
        // from the server.
        Assert.EndsWith(fromFolder.Report, fromServer.Report);
    }

    [Fact]
    public async Task TableStoresOneGameThatReplayPlaysBackToTheSameOutcome()
    {
        await SignInAsync();

        var table = await Botrun("table", "--server", "local", "--project", "highcard", "--seed", "3");
        Assert.Equal(0, table.Code);
        // The table uid and turn count are read from the report and reused below.
        var uid = Regex.Match(table.Report, @"Created table (\S+)").Groups[1].Value;
        var turns = Regex.Match(table.Report, @"(\d+) turn\(s\) played").Groups[1].Value;
        Assert.Contains($"status ended, {turns} turn(s) stored, {turns}/{turns} payloads identical", table.Report);

        var replay = await Botrun("replay", uid, "--server", "local");
        Assert.Equal(0, replay.Code);
        var outcome = Regex.Match(table.Report, @"\(seed 3\): (.+), \d+ actions").Groups[1].Value;
        Assert.Contains($"Replayed {turns}/{turns} turn(s): {outcome}", replay.Report);
        // An unknown uid ends with code 1.
        var missing = await Botrun("replay", "table-none", "--server", "local");
        Assert.Equal(1, missing.Code);
        Assert.Contains("table table-none not found on local.", missing.Errors);
    }
}
