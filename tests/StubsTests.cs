using System.IO.Compression;
using lanrovel.client.CatalogsMgr;
using lanrovel.client.CommonServices;
using lanrovel.client.FSM;
using lanrovel.client.Network;
using lanrovel.shared.BGUI;
using lanrovel.shared.CatalogsMgr.Models;
using lanrovel.shared.ClientServer.Common;
using lanrovel.shared.ClientServer.Models;
using lanrovel.stubs;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging.Abstractions;
using Newtonsoft.Json.Linq;

namespace lanrovel.Tests;

/// <summary>The stand-ins of stubs/ on the `local` ports, serving stubs/data/users.json and the
/// projects of tests/data.</summary>
public sealed class StandInsFixture : IAsyncLifetime
{
    public static readonly ServerConfigMode Local = ServerConfigMode.FromMode("local");
    public static readonly string Projects = Path.Combine(AppContext.BaseDirectory, "data");
    private readonly string _keyfiles = Directory.CreateTempSubdirectory("stubs-keyfiles").FullName;
    private WebApplication? _app;

    public async Task InitializeAsync()
    {
        var root = AppContext.BaseDirectory;
        while (!File.Exists(Path.Combine(root, "lanrovel.sln"))) root = Path.GetDirectoryName(root)!;
        _app = StandIns.Create(new StandInOptions
        {
            UsersFile = Path.Combine(root, "stubs", "data", "users.json"),
            ProjectsFolder = Projects,
        });
        await _app.StartAsync();
    }

    /// <summary>The `local` profile of a keyfile, as botrun's auth-local keeps it.</summary>
    public LocalAuthManager Profile(string keyfile)
    {
        var profile = new AuthManagerFactory(NullLoggerFactory.Instance, Path.Combine(_keyfiles, keyfile)).Get("local");
        profile.ServerUrl = Local.UsersMgrUrl;
        return profile;
    }

    public async Task DisposeAsync()
    {
        if (_app != null) await _app.DisposeAsync();
        Directory.Delete(_keyfiles, true);
    }
}

[CollectionDefinition("stand-ins")]
public sealed class StandInsCollection : ICollectionFixture<StandInsFixture>;

[Collection("stand-ins")]
public class StubsTests(StandInsFixture stubs)
{
    [Fact]
    public async Task Auth_local_keeps_the_session_and_the_catalog_lists_and_exports_the_test_project()
    {
        Assert.False(await stubs.Profile("refused.key").Login("botrunner", "not-the-password"));
        Assert.True(await stubs.Profile("botrun.key").Login("botrunner", "botrunner-pw"));
        // A later run restores the kept session from the keyfile, refreshed by the users manager.
        var login = stubs.Profile("botrun.key");
        Assert.True(login.CheckAuthenticated());
        Assert.Equal("u-botrunner", login.UserUid());

        var config = new CatalogsMgrConfig { CatalogsMgrEndpoint = StandInsFixture.Local.CatalogsMgrUrl, AssetStoreType = "server-defined" };
        await CatalogConfigHelper.Instance.SetAssetConfigFromServer(config);
        using var api = CatalogsMgrApiFactory.Create(NullLoggerFactory.Instance, config, login);
        var projects = api.GetCatalog<GameProject>("projects");
        var listed = new List<GameProject>();
        await foreach (var p in projects.AllEntries()) listed.Add(p);
        using var zip = new MemoryStream();
        await projects.GetAssetsApi().ExportAssetsToZip("highcard", zip);
        zip.Position = 0;
        using var archive = new ZipArchive(zip);

        var project = Assert.Single(listed);
        Assert.Equal(("highcard", "High Card", "designer"), (project.Uid, project.Name, project.CreatedByUsername));
        var folder = Path.Combine(StandInsFixture.Projects, "highcard");
        var files = Directory.EnumerateFiles(folder, "*", SearchOption.AllDirectories)
            .Select(f => Path.GetRelativePath(folder, f).Replace('\\', '/')).Where(f => f != "project.json");
        Assert.Equal(files.Order(StringComparer.Ordinal), archive.Entries.Select(e => e.FullName).Order(StringComparer.Ordinal));
        Assert.All(archive.Entries, e => Assert.Equal(File.ReadAllText(Path.Combine(folder, e.FullName)), new StreamReader(e.Open()).ReadToEnd()));
        await Assert.ThrowsAsync<ApiException>(() => projects.GetByUid("no-such-project"));
    }

    [Fact]
    public async Task Table_played_through_the_lobby_is_stored_with_its_turns_and_ended()
    {
        var login = stubs.Profile("table.key");
        Assert.True(await login.Login("botrunner", "botrunner-pw"));
        await using var sp = new ServiceCollection().AddLogging().AddSingleton<ILogin>(login)
            .AddTablesMgrClient(StandInsFixture.Local.TablesMgrUrl).AddBgWebSocket().AddLobbyInGame().BuildServiceProvider();
        var lobby = sp.GetRequiredService<ILobbyInGame>();
        var tables = sp.GetRequiredService<ITablesMgrApi>();
        var joined = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        var activated = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        lobby.PlayersChanged += (_, after) => { if (after.Any(p => p.UserUid == login.UserUid())) joined.TrySetResult(); };
        lobby.TableActivation += (_, _, _) => { activated.TrySetResult(); return Task.CompletedTask; };
        using var cts = new CancellationTokenSource();
        var run = lobby.RunAsync(cts.Token);

        var created = await lobby.SendCreateTable(new TableInfo("stand-in table")
            { CreatorId = login.UserUid(), NbPlayers = 2, ClientActivated = true, GameUid = "highcard", Seed = 7, PlayfieldUid = "hc" });
        await joined.Task.WaitAsync(TimeSpan.FromSeconds(10));
        await lobby.SendActivateTable();
        await activated.Task.WaitAsync(TimeSpan.FromSeconds(10));
        var first = await lobby.SendPlay(0, "p1", JObject.Parse("""{"move":"a"}"""));
        var outOfTurn = await lobby.SendPlay(5, "p2", JObject.Parse("""{"move":"z"}"""));
        var second = await lobby.SendPlay(1, "p2", JObject.Parse("""{"move":"b"}"""));
        await lobby.SendEndTable([]);
        var stored = await tables.GetTable(created.Uid);
        var players = await tables.GetTablePlayers(created.Uid);
        await cts.CancelAsync();
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => run);

        Assert.True(first.IsValid && second.IsValid);
        Assert.False(outOfTurn.IsValid);
        Assert.Equal(1, outOfTurn.ExpectedTurnIndex);
        Assert.Equal("ended", stored.Status);
        Assert.Equal(7UL, stored.Seed);
        Assert.Equal(["a", "b"], stored.GameState.Turns.Select(t => (string)((JObject)t.Payload)["move"]!));
        var me = Assert.Single(players);
        Assert.Equal((login.UserUid(), 1), (me.UserUid, me.Index));
        Assert.All(stored.GameState.Turns, t => Assert.Equal(me.Uid, t.PlayerUid));
        Assert.Null(await tables.GetTable("table-none"));
    }
}
