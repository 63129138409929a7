using DORROVAN.Shared.Data;
using DORROVAN.Shared.Models;
using DORROVAN.Shared.Services;
using lanrovel.client.CatalogsMgr;
using lanrovel.shared.CatalogsMgr;
using lanrovel.shared.CatalogsMgr.Models;
using lanrovel.Tests;

/// <summary>
/// CatalogService's components, decks, templates and keywords, through the library data manager
/// and the catalogs client against a loopback catalogs server that keeps one project's manifest
/// in memory and its files in a local asset store.
/// </summary>
public class CatalogServiceComponentsTests
{
    private const string Project = LoopbackCatalogs.Project;

    /// <summary>A signed-in catalog service on the server's project.</summary>
    private sealed class Session : IDisposable
    {
        public LoopbackCatalogs Server { get; }
        private readonly ICatalogsMgrApi _catalogs;
        private readonly LibraryDataManager _ldm;
        public CatalogService Catalog { get; }

        private Session(LoopbackCatalogs server, ICatalogsMgrApi catalogs, LibraryDataManager ldm)
        {
            (Server, _catalogs, _ldm) = (server, catalogs, ldm);
            var host = new HostLibraryManager(catalogs);
            Catalog = new CatalogService(ldm, host);
        }

        public static async Task<Session> StartAsync(Action<LoopbackCatalogs>? seed = null)
        {
            var server = new LoopbackCatalogs();
            server.Seed(Project, "_folders.json", """{"version":1,"folders":[],"folderAssets":[]}""");
            seed?.Invoke(server);
            var catalogs = CatalogTestHost.SignIn(server.Endpoint, server.StoreRoot);
            return new Session(server, catalogs, await CatalogTestHost.OpenLibraryAsync(catalogs));
        }

        public void Dispose()
        {
            _ldm.Dispose();
            _catalogs.Dispose();
            Server.Dispose();
        }
    }

    [Fact]
    public async Task GameComponent_AddedDiceAreListedInTheGameBoxUnderUniqueNames()
    {
        using var session = await Session.StartAsync();
        var catalog = session.Catalog;

        var first = await catalog.CreateDiceAsync(Project, "Die", sides: 8);
        var second = await catalog.CreateDiceAsync(Project, "Die", sides: 2, coinAlignment: 1);
        Assert.NotNull(first);
        Assert.NotNull(second);

        var groups = await catalog.GetGameBoxInventoryAsync(Project);
        var dice = Assert.Single(groups!);
        Assert.Equal(EnvelopeType.Dice, dice.EnvelopeType);
        Assert.Equal(["Die", "Die (1)"], dice.DisplayNames);

        var eight = await catalog.RequestDiceAsync(Project, first!);
        Assert.True(eight.IsSuccess, eight.Error);
        Assert.Equal(8, eight.Value.Definition.Sides);
        var coin = await catalog.LoadDiceDefinitionAsync(Project, second!);
        Assert.Equal(CoinAlignment.Coin, coin.CoinAlignment);
    }

    /// <summary>Seeds a deck-composer envelope; with a definition unless <paramref name="definition"/> is null.</summary>
    private static string SeedDeck(LoopbackCatalogs server, DeckDefinition? definition)
    {
        var id = Guid.NewGuid().ToString("N");
        var definitionPath = EnvelopePaths.ComposeDeckDefinitionPath(id);
        var envelope = EnvelopeUtility.CreateDeckComposerEnvelope(id, "Deck", definitionPath, 0, "user-1", Project);
        if (definition == null) envelope.assets = [];
        else server.Seed(Project, definitionPath, Newtonsoft.Json.JsonConvert.SerializeObject(definition));
        var envelopePath = EnvelopePaths.ComposeDeckComposerEnvelopePath(id);
        server.Seed(Project, envelopePath, EnvelopeUtility.Serialize(envelope, pretty: true));
        return envelopePath;
    }

    [Fact]
    public async Task DeckDefinition_SavedToItsEnvelopeAndLoadedBack_UnchangedSaveIsNotUploaded()
    {
        string deck = "", bare = "";
        using (var session = await Session.StartAsync(server =>
        {
            deck = SeedDeck(server, new DeckDefinition { DeckName = "Deck", CardBackTemplateId = "back-1" });
            bare = SeedDeck(server, null);
        }))
        {
            var catalog = session.Catalog;
            var loaded = await catalog.LoadDeckDefinitionAsync(Project, deck);
            Assert.Equal("Deck", loaded.DeckName);
            // An envelope without a definition asset loads as null, not as an empty deck.
            Assert.Null(await catalog.LoadDeckDefinitionAsync(Project, bare));

            loaded.DeckName = "Renamed";
            Assert.True(await catalog.SaveDeckDefinitionAsync(Project, deck, loaded));
            int uploads = session.Server.Requests.Count(r => r.StartsWith("POST /manifest/v1/projects/" + Project + "/asset"));
            Assert.True(await catalog.SaveDeckDefinitionAsync(Project, deck, loaded));
            Assert.Equal(uploads, session.Server.Requests.Count(r => r.StartsWith("POST /manifest/v1/projects/" + Project + "/asset")));

            // The server holds the saved definition.
            var definitionPath = EnvelopePaths.ComposeDeckDefinitionPath(EnvelopePaths.ExtractEnvelopeId(deck));
            Assert.Contains("Renamed", session.Server.Read(Project, definitionPath));
        }
    }

    [Fact]
    public async Task ComponentTemplate_UpsertedIntoTheTemplatesIndex_HeldPublishLockLeavesNoFiles()
    {
        using var session = await Session.StartAsync();
        var catalog = session.Catalog;
        var server = session.Server;
        var die = await catalog.CreateDiceAsync(Project, "Die", sides: 12);
        Assert.NotNull(die);

        var metadata = new ComponentTemplateMetadata("D12", "twelve sides", 0, TemplateVisibility.Public, null!);
        var (outcome, entry) = await catalog.AddComponentTemplateAsync(Project, die!, null, metadata, TemplateCategory.Dice);
        Assert.Equal(TemplateWriteOutcome.Done, outcome);
        Assert.NotNull(entry);
        var (second, _) = await catalog.AddComponentTemplateAsync(Project, die!, null, metadata with { Name = "D12 again" }, TemplateCategory.Dice);
        Assert.Equal(TemplateWriteOutcome.Done, second);

        var index = Newtonsoft.Json.Linq.JObject.Parse(server.Read(LoopbackCatalogs.Templates, "_templates.json")!);
        var rows = (Newtonsoft.Json.Linq.JArray)index["templates"]!;
        Assert.Equal(2, rows.Count);
        Assert.Equal(entry!.Id, (string?)rows[0]["id"]);
        Assert.Equal("dice", (string?)rows[0]["category"]);
        Assert.Equal(12, (int?)rows[0]["dice_sides"]);
        Assert.Equal([0, 1], rows.Select(r => (int)r["position"]!));
        Assert.Equal(["D12", "D12 again"], (await catalog.ListComponentTemplatesAsync()).Select(t => t.Name));
        // The template's files are in the templates catalog, under its folder.
        Assert.Contains(server.Paths(LoopbackCatalogs.Templates), p => p == "templates/" + entry.Id + "/" + die);

        // Another publisher's fresh lock: the add is refused as busy and its uploaded files are removed.
        server.Seed(LoopbackCatalogs.Templates, "_publish.lock",
            $$"""{"holderUid":"someone-else","token":"t","ts":{{DateTimeOffset.UtcNow.ToUnixTimeSeconds()}}}""");
        var before = server.Paths(LoopbackCatalogs.Templates);
        var (busy, none) = await catalog.AddComponentTemplateAsync(Project, die!, null, metadata, TemplateCategory.Dice);
        Assert.Equal(TemplateWriteOutcome.Busy, busy);
        Assert.Null(none);
        Assert.Equal(before, server.Paths(LoopbackCatalogs.Templates));
    }

    [Fact]
    public async Task KeywordManifest_ReadWithItsKeywords_MissingIsEmpty_UnreadableIsAFailure()
    {
        using (var session = await Session.StartAsync(server => server.Seed(Project, CatalogService.KeywordManifestFileName,
            """{"Keywords":[{"Id":"k1","Name":"Suit","Type":"Text","Values":[{"Id":"v1","Raw":"Hearts"},{"Id":"v2","Raw":"Spades"}]}]}""")))
        {
            var read = await session.Catalog.RequestKeywordManifestAsync(Project);
            Assert.True(read.IsSuccess, read.Error);
            var suit = Assert.Single(read.Value.Keywords);
            Assert.Equal("Suit", suit.Name);
            Assert.Equal(["Hearts", "Spades"], suit.Values.Select(v => v.Raw));
        }

        using (var session = await Session.StartAsync())
        {
            var empty = await session.Catalog.RequestKeywordManifestAsync(Project);
            Assert.True(empty.IsSuccess, empty.Error);
            Assert.Empty(empty.Value.Keywords);
        }

        // A manifest that exists but does not parse is never replaced by an empty one.
        using (var session = await Session.StartAsync(server => server.Seed(Project, CatalogService.KeywordManifestFileName, "{\"Keywords\": [")))
            Assert.False((await session.Catalog.RequestKeywordManifestAsync(Project)).IsSuccess);
    }

    [Fact]
    public async Task GameRules_FirstSaveCreatesTheRulesEnvelope_ReadBackWithItsVersion_StaleVersionRefused()
    {
        using var session = await Session.StartAsync();
        var catalog = session.Catalog;
        var none = await catalog.GetGameRulesAsync(Project);
        Assert.True(none.IsSuccess, none.Error);
        Assert.Null(none.Value);

        var saved = await catalog.SaveGameRulesAsync(Project, "# Rules", 0);
        Assert.True(saved.IsSuccess, saved.Error);
        Assert.NotNull(await catalog.FindRulesEnvelopePathAsync(Project));
        var read = await catalog.GetGameRulesAsync(Project);
        Assert.Equal(new MarkdownDocSnapshot("# Rules", saved.Value), read.Value);

        Assert.False((await catalog.SaveGameRulesAsync(Project, "# Other", saved.Value + 1)).IsSuccess);
        Assert.Equal("# Rules", (await catalog.GetGameRulesAsync(Project)).Value!.Markdown);
    }
}
