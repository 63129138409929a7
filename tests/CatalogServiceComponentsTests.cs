using DORROVAN.Shared.Data;
using DORROVAN.Shared.Models;
using DORROVAN.Shared.Services;
using lanrovel.client.CatalogsMgr;
using lanrovel.client.Network;
using lanrovel.examples.DesignerLibrary;
using lanrovel.shared.CatalogsMgr;
using lanrovel.shared.CatalogsMgr.Models;
using lanrovel.Tests;

/// <summary>
/// CatalogService's components, decks, templates and keywords, through the library data manager
/// and the catalogs client against the catalogs stand-in, each test on a project of its own.
/// </summary>
[Collection("stand-ins")]
public class CatalogServiceComponentsTests(StandInsFixture stubs)
{
    private const string Templates = "templates";

    /// <summary>A signed-in catalog service on a new project of its own.</summary>
    private sealed class Session : IDisposable
    {
        public string Project { get; }
        public ICatalogsMgrApi Catalogs { get; }
        private readonly LibraryDataManager _ldm;
        public CatalogService Catalog { get; }

        /// <summary>
        /// The catalog service gets its own host library manager, over the same catalogs client and
        /// login as the library data manager's.
        /// </summary>
        private Session(string project, ICatalogsMgrApi catalogs, LibraryDataManager ldm, ILogin login)
        {
            (Project, Catalogs, _ldm) = (project, catalogs, ldm);
            Catalog = new CatalogService(ldm, new HostLibraryManager(catalogs, login, CatalogTestHost.CatalogsUrl));
        }

        /// <summary>The project starts with an empty folder manifest and the files <paramref name="seed"/> puts in its folder.</summary>
        public static async Task<Session> StartAsync(ILogin login, Action<string>? seed = null)
        {
            var project = CatalogTestHost.NewProject("Components");
            CatalogTestHost.Write(project, "_folders.json", """{"version":1,"folders":[],"folderAssets":[]}""");
            seed?.Invoke(project);
            var catalogs = await CatalogTestHost.OpenCatalogsAsync(login);
            return new Session(project, catalogs, await CatalogTestHost.OpenLibraryAsync(catalogs, login), login);
        }

        public void Dispose()
        {
            // The library data manager goes first, then the catalogs client that its host library
            // manager reads through.
            _ldm.Dispose();
            Catalogs.Dispose();
        }
    }

    [Fact]
    public async Task GameComponent_AddedDiceAreListedInTheGameBoxUnderUniqueNames()
    {
        using var session = await Session.StartAsync(stubs.Designer);
        var (catalog, project) = (session.Catalog, session.Project);

        var first = await catalog.CreateDiceAsync(project, "Die", sides: 8);
        // Same name as the first die; the game box lists it as "Die (1)", and coinAlignment 1
        // loads back as CoinAlignment.Coin.
        var second = await catalog.CreateDiceAsync(project, "Die", sides: 2, coinAlignment: 1);
        Assert.NotNull(first);
        Assert.NotNull(second);

        var groups = await catalog.GetGameBoxInventoryAsync(project);
        // Both dice land in a single group of the game box, the dice group.
        var dice = Assert.Single(groups!);
        Assert.Equal(EnvelopeType.Dice, dice.EnvelopeType);
        Assert.Equal(["Die", "Die (1)"], dice.DisplayNames);

        var eight = await catalog.RequestDiceAsync(project, first!);
        Assert.True(eight.IsSuccess, eight.Error);
        Assert.Equal(8, eight.Value.Definition.Sides);
        var coin = await catalog.LoadDiceDefinitionAsync(project, second!);
        Assert.Equal(CoinAlignment.Coin, coin.CoinAlignment);
    }

    /// <summary>Seeds a deck-composer envelope; with a definition unless <paramref name="definition"/> is null.</summary>
    private string SeedDeck(string project, DeckDefinition? definition)
    {
        var id = Guid.NewGuid().ToString("N");
        var definitionPath = EnvelopePaths.ComposeDeckDefinitionPath(id);
        var envelope = EnvelopeUtility.CreateDeckComposerEnvelope(id, "Deck", definitionPath, 0, stubs.Designer.UserUid(), project);
        // Emptying the asset list leaves an envelope that names no definition, and no definition
        // file is written; such a deck loads as null.
        if (definition == null) envelope.assets = [];
        else CatalogTestHost.Write(project, definitionPath, Newtonsoft.Json.JsonConvert.SerializeObject(definition));
        var envelopePath = EnvelopePaths.ComposeDeckComposerEnvelopePath(id);
        CatalogTestHost.Write(project, envelopePath, EnvelopeUtility.Serialize(envelope, pretty: true));
        // Returns the envelope's path, which is what the load and save calls take.
        return envelopePath;
    }

    [Fact]
    public async Task DeckDefinition_SavedToItsEnvelopeAndLoadedBack_UnchangedSaveIsNotUploaded()
    {
        // Filled by the seed callback, which runs inside StartAsync before the session is
        // returned.
        string deck = "", bare = "";
        using (var session = await Session.StartAsync(stubs.Designer, project =>
        {
            deck = SeedDeck(project, new DeckDefinition { DeckName = "Deck", CardBackTemplateId = "back-1" });
            bare = SeedDeck(project, null);
        }))
        {
            var (catalog, project) = (session.Catalog, session.Project);
            var loaded = await catalog.LoadDeckDefinitionAsync(project, deck);
            Assert.Equal("Deck", loaded.DeckName);
            // An envelope without a definition asset loads as null, not as an empty deck.
            Assert.Null(await catalog.LoadDeckDefinitionAsync(project, bare));

            loaded.DeckName = "Renamed";
            Assert.True(await catalog.SaveDeckDefinitionAsync(project, deck, loaded));
            // The same path SeedDeck wrote the definition to, rebuilt from the envelope id in the
            // deck's path.
            var definitionPath = EnvelopePaths.ComposeDeckDefinitionPath(EnvelopePaths.ExtractEnvelopeId(deck));
            var assets = session.Catalogs.GetAssetsApi("projects");
            // Latest version after the first save; saving the same definition again must leave it
            // unchanged.
            int version = (await assets.GetLatestAssetInfo(project, definitionPath)).Version;
            Assert.True(await catalog.SaveDeckDefinitionAsync(project, deck, loaded));
            Assert.Equal(version, (await assets.GetLatestAssetInfo(project, definitionPath)).Version);

            // The server holds the saved definition.
            Assert.Contains("Renamed", CatalogTestHost.Read(project, definitionPath));
        }
    }

    [Fact]
    public async Task ComponentTemplate_UpsertedIntoTheTemplatesIndex_HeldPublishLockLeavesNoFiles()
    {
        using var session = await Session.StartAsync(stubs.Designer);
        var (catalog, project) = (session.Catalog, session.Project);
        var die = await catalog.CreateDiceAsync(project, "Die", sides: 12);
        Assert.NotNull(die);

        var metadata = new ComponentTemplateMetadata("D12", "twelve sides", 0, TemplateVisibility.Public, null!);
        var (outcome, entry) = await catalog.AddComponentTemplateAsync(project, die!, null, metadata, TemplateCategory.Dice);
        Assert.Equal(TemplateWriteOutcome.Done, outcome);
        Assert.NotNull(entry);
        // Same die added again under another name: a second index row, not a replacement of the
        // first.
        var (second, _) = await catalog.AddComponentTemplateAsync(project, die!, null, metadata with { Name = "D12 again" }, TemplateCategory.Dice);
        Assert.Equal(TemplateWriteOutcome.Done, second);

        // Read from the templates catalog's folder directly, not through the service.
        var index = Newtonsoft.Json.Linq.JObject.Parse(CatalogTestHost.Read(Templates, "_templates.json")!);
        var rows = (Newtonsoft.Json.Linq.JArray)index["templates"]!;
        Assert.Equal(2, rows.Count);
        Assert.Equal(entry!.Id, (string?)rows[0]["id"]);
        Assert.Equal("dice", (string?)rows[0]["category"]);
        Assert.Equal(12, (int?)rows[0]["dice_sides"]);
        // Positions follow the order of adding, from 0.
        Assert.Equal([0, 1], rows.Select(r => (int)r["position"]!));
        Assert.Equal(["D12", "D12 again"], (await catalog.ListComponentTemplatesAsync()).Select(t => t.Name));
        // The template's files are in the templates catalog, under its folder.
        Assert.NotNull(CatalogTestHost.Read(Templates, "templates/" + entry.Id + "/" + die));

        // Another publisher's fresh lock: the add is refused as busy and its uploaded files are removed.
        CatalogTestHost.Write(Templates, "_publish.lock",
            $$"""{"holderUid":"someone-else","token":"t","ts":{{DateTimeOffset.UtcNow.ToUnixTimeSeconds()}}}""");
        // Snapshot of the templates folder; the refused add may upload files but must leave the
        // folder exactly as it was.
        var before = TemplateFiles();
        var (busy, none) = await catalog.AddComponentTemplateAsync(project, die!, null, metadata, TemplateCategory.Dice);
        Assert.Equal(TemplateWriteOutcome.Busy, busy);
        Assert.Null(none);
        Assert.Equal(before, TemplateFiles());
    }

    [Fact]
    public async Task KeywordManifest_ReadWithItsKeywords_MissingIsEmpty_UnreadableIsAFailure()
    {
        // One keyword, Suit, with two text values.
        using (var session = await Session.StartAsync(stubs.Designer, project => CatalogTestHost.Write(project, CatalogService.KeywordManifestFileName,
            """{"Keywords":[{"Id":"k1","Name":"Suit","Type":"Text","Values":[{"Id":"v1","Raw":"Hearts"},{"Id":"v2","Raw":"Spades"}]}]}""")))
        {
            var read = await session.Catalog.RequestKeywordManifestAsync(session.Project);
            Assert.True(read.IsSuccess, read.Error);
            var suit = Assert.Single(read.Value.Keywords);
            Assert.Equal("Suit", suit.Name);
            Assert.Equal(["Hearts", "Spades"], suit.Values.Select(v => v.Raw));
        }

        // No manifest file at all: a success with no keywords, not a failure.
        using (var session = await Session.StartAsync(stubs.Designer))
        {
            var empty = await session.Catalog.RequestKeywordManifestAsync(session.Project);
            Assert.True(empty.IsSuccess, empty.Error);
            Assert.Empty(empty.Value.Keywords);
        }

        // A manifest that exists but does not parse is never replaced by an empty one.
        using (var session = await Session.StartAsync(stubs.Designer, project => CatalogTestHost.Write(project, CatalogService.KeywordManifestFileName, "{\"Keywords\": [")))
            Assert.False((await session.Catalog.RequestKeywordManifestAsync(session.Project)).IsSuccess);
    }

    [Fact]
    public async Task ColorManagerData_ThatDoesNotParseIsAFailure_AndIsNotReplacedByDefaults()
    {
        using var session = await Session.StartAsync(stubs.Designer, project => CatalogTestHost.Write(project, CatalogService.ColorManagerFileName, "{\"Folders\": ["));
        Assert.False((await session.Catalog.RequestColorManagerDataAsync(session.Project)).IsSuccess);
        // The unparseable file is left byte for byte, not overwritten with defaults.
        Assert.Equal("{\"Folders\": [", CatalogTestHost.Read(session.Project, CatalogService.ColorManagerFileName));
    }

    [Fact]
    public async Task GameRules_FirstSaveCreatesTheRulesEnvelope_ReadBackWithItsVersion_StaleVersionRefused()
    {
        using var session = await Session.StartAsync(stubs.Designer);
        var (catalog, project) = (session.Catalog, session.Project);
        var none = await catalog.GetGameRulesAsync(project);
        Assert.True(none.IsSuccess, none.Error);
        Assert.Null(none.Value);

        // Version 0 on the first save, when no rules envelope exists yet; the result holds the new
        // version.
        var saved = await catalog.SaveGameRulesAsync(project, "# Rules", 0);
        Assert.True(saved.IsSuccess, saved.Error);
        Assert.NotNull(await catalog.FindRulesEnvelopePathAsync(project));
        var read = await catalog.GetGameRulesAsync(project);
        // The read pairs the markdown with the version that save returned.
        Assert.Equal(new MarkdownDocSnapshot("# Rules", saved.Value), read.Value);

        // A save against any version other than the current one is refused, and the stored
        // markdown stays.
        Assert.False((await catalog.SaveGameRulesAsync(project, "# Other", saved.Value + 1)).IsSuccess);
        Assert.Equal("# Rules", (await catalog.GetGameRulesAsync(project)).Value!.Markdown);
    }

    /// <summary>The files in the templates catalog's folder, by ordinal path.</summary>
    private static List<string> TemplateFiles()
    {
        var folder = Path.Combine(StandInsFixture.Projects, Templates);
        // Ordinal order lets the before and after lists compare element by element, whatever order
        // the file system enumerates in.
        return Directory.EnumerateFiles(folder, "*", SearchOption.AllDirectories)
            .Select(f => Path.GetRelativePath(folder, f)).Order(StringComparer.Ordinal).ToList();
    }
}
