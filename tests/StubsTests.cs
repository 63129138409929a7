using System.IO.Compression;
using lanrovel.client.CatalogsMgr;
using lanrovel.client.FSM;
using lanrovel.client.Network;
using lanrovel.shared.BGUI;
using lanrovel.shared.CatalogsMgr;
using lanrovel.shared.CatalogsMgr.Models;
using lanrovel.shared.ClientServer.Common;
using lanrovel.shared.ClientServer.Models;
using lanrovel.stubs;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging.Abstractions;
using Newtonsoft.Json.Linq;

namespace lanrovel.Tests;

/// <summary>The stand-ins of stubs/ on the `local` ports, serving stubs/data/users.json and a
/// folder of two projects.</summary>
public sealed class StandInsFixture : IAsyncLifetime
{
    public static readonly ServerConfigMode Local = ServerConfigMode.FromMode("local");
    public string Projects { get; } = Directory.CreateTempSubdirectory("stubs-projects").FullName;
    private WebApplication? _app;

    public async Task InitializeAsync()
    {
        var root = AppContext.BaseDirectory;
        while (!File.Exists(Path.Combine(root, "lanrovel.sln"))) root = Path.GetDirectoryName(root)!;
        WriteProject("demo", "Demo game", "designer", DateTime.UtcNow,
            ("playfields/pf1.playfield-definition.json", """{"CardName":"Demo","NumberOfPlayers":2}"""),
            ("envelopes/pf1.playfield.file", "pf1"));
        WriteProject("older", "Older game", "botrunner", DateTime.UtcNow.AddDays(-3), ("notes.txt", "old"));
        _app = StandIns.Create(new StandInOptions
        {
            UsersFile = Path.Combine(root, "stubs", "data", "users.json"),
            ProjectsFolder = Projects,
        });
        await _app.StartAsync();
    }

    private void WriteProject(string uid, string name, string owner, DateTime modified, params (string Path, string Text)[] files)
    {
        File.WriteAllText(Directory.CreateDirectory(Path.Combine(Projects, uid)).FullName + "/project.json",
            new JObject { ["name"] = name, ["owner"] = owner }.ToString());
        foreach (var (path, text) in files)
        {
            var file = Path.Combine(Projects, uid, path);
            Directory.CreateDirectory(Path.GetDirectoryName(file)!);
            File.WriteAllText(file, text);
            File.SetLastWriteTimeUtc(file, modified);
        }
    }

    /// <summary>A session signed in to the users stand-in, as the client signs in.</summary>
    public static async Task<(AuthenticationManager Manager, bool SignedIn)> SignInAsync(string username, string password)
    {
        var manager = new AuthenticationManager(UmConfig.FromUrls(Local.UsersMgrUrl, Local.UsersMgrUrl), NullLoggerFactory.Instance);
        using var authenticator = manager.GetAuthenticator(username);
        return (manager, await authenticator.PasswordAuthenticate(username, password));
    }

    public async Task DisposeAsync()
    {
        if (_app != null) await _app.DisposeAsync();
        Directory.Delete(Projects, true);
    }
}

[CollectionDefinition("stand-ins")]
public sealed class StandInsCollection : ICollectionFixture<StandInsFixture>;

[Collection("stand-ins")]
public class StubsTests(StandInsFixture stubs)
{
    [Fact]
    public async Task Signed_in_client_lists_the_projects_newest_first_and_exports_one_from_the_local_store()
    {
        var (_, refused) = await StandInsFixture.SignInAsync("botrunner", "not-the-password");
        Assert.False(refused);
        var (login, signedIn) = await StandInsFixture.SignInAsync("botrunner", "botrunner-pw");
        using var _ = login;
        Assert.True(signedIn);

        var config = new CatalogsMgrConfig { CatalogsMgrEndpoint = StandInsFixture.Local.CatalogsMgrUrl, AssetStoreType = "server-defined" };
        await CatalogConfigHelper.Instance.SetAssetConfigFromServer(config);
        using var api = CatalogsMgrApiFactory.Create(NullLoggerFactory.Instance, config, login);
        var projects = api.GetCatalog<GameProject>("projects");
        var listed = new List<GameProject>();
        await foreach (var p in projects.AllEntries(pageSize: 1)) listed.Add(p);

        Assert.Equal(["demo", "older"], listed.Select(p => p.Uid));
        Assert.Equal(["designer", "botrunner"], listed.Select(p => p.CreatedByUsername));
        using var zip = new MemoryStream();
        await projects.GetAssetsApi().ExportAssetsToZip("demo", zip);
        zip.Position = 0;
        using var archive = new ZipArchive(zip);
        Assert.Equal(["envelopes/pf1.playfield.file", "playfields/pf1.playfield-definition.json"],
            archive.Entries.Select(e => e.FullName).Order(StringComparer.Ordinal));
        Assert.Equal("pf1", new StreamReader(archive.GetEntry("envelopes/pf1.playfield.file")!.Open()).ReadToEnd());
        await Assert.ThrowsAsync<ApiException>(() => projects.GetByUid("no-such-project"));
    }

    [Fact]
    public async Task Table_played_through_the_lobby_is_stored_with_its_turns_and_ended()
    {
        var (login, signedIn) = await StandInsFixture.SignInAsync("botrunner", "botrunner-pw");
        using var _ = login;
        Assert.True(signedIn);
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
            { CreatorId = login.UserUid(), NbPlayers = 2, ClientActivated = true, GameUid = "demo", Seed = 7, PlayfieldUid = "pf1" });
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
