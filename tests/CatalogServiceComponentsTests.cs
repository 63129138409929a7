using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Text;
using DORROVAN.Shared.Data;
using DORROVAN.Shared.Models;
using DORROVAN.Shared.Services;
using lanrovel.client.CatalogsMgr;
using lanrovel.client.Network;
using lanrovel.shared.CatalogsMgr;
using lanrovel.shared.CatalogsMgr.Models;
using lanrovel.shared.ClientServer;
using lanrovel.shared.ClientServer.Common;
using Microsoft.Extensions.Logging.Abstractions;

/// <summary>
/// CatalogService's components, decks, templates and keywords, through the library data manager
/// and the catalogs client against a loopback catalogs server that keeps one project's manifest
/// in memory and its files in a local asset store.
/// </summary>
public class CatalogServiceComponentsTests
{
    private const string Project = "proj1";

    /// <summary>
    /// The catalogs server: the project and the component-templates catalog, their manifests,
    /// asset tokens, asset info, allocate/save/delete of assets and the publish grant.
    /// </summary>
    private sealed class LoopbackCatalogs : IDisposable
    {
        public const string Templates = "DORROVAN-Tplcatalog0000000000";
        private readonly HttpListener _listener = new();
        // Keyed by "catalogUid|assetPath".
        private readonly Dictionary<string, AssetInfo> _assets = new();
        private readonly Dictionary<string, AssetInfo> _allocated = new();
        private int _manifestVersion = 1;
        public string StoreRoot { get; } = TempDir();
        public string Endpoint { get; }
        public ConcurrentQueue<string> Requests { get; } = new();

        public LoopbackCatalogs()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            Endpoint = $"http://127.0.0.1:{port}";
            _listener.Prefixes.Add(Endpoint + "/");
            _listener.Start();
            _ = Task.Run(ServeAsync);
        }

        /// <summary>Stores a file as the server would after an allocate and a save.</summary>
        public void Seed(string catalogUid, string assetPath, string text)
        {
            lock (_assets)
            {
                var info = Allocate(catalogUid, assetPath);
                File.WriteAllText(Path.Combine(StoreRoot, info.StorePath), text);
                _assets[catalogUid + "|" + assetPath] = info;
            }
        }

        public string? Read(string catalogUid, string assetPath)
        {
            lock (_assets)
                return _assets.TryGetValue(catalogUid + "|" + assetPath, out var info) ? File.ReadAllText(Path.Combine(StoreRoot, info.StorePath)) : null;
        }

        public List<string> Paths(string catalogUid)
        {
            lock (_assets)
                return _assets.Keys.Where(k => k.StartsWith(catalogUid + "|")).Select(k => k[(catalogUid.Length + 1)..]).Order(StringComparer.Ordinal).ToList();
        }

        private AssetInfo Allocate(string catalogUid, string assetPath)
        {
            Directory.CreateDirectory(Path.Combine(StoreRoot, catalogUid));
            return new AssetInfo
            {
                AssetPath = assetPath,
                StorePath = catalogUid + "/" + Guid.NewGuid().ToString("N"),
                Version = (_assets.TryGetValue(catalogUid + "|" + assetPath, out var old) ? old.Version : 0) + 1,
                LastModified = DateTimeOffset.UtcNow.ToUnixTimeSeconds(),
            };
        }

        private object? Answer(string path, string? assetPathQuery, string body)
        {
            var p = path.Trim('/').Split('/');
            if (p.Length == 4 && p[0] == "catalog" && p[3] == "search")
                return p[2] switch
                {
                    "projects" => new CursorPagedList<GameProject> { Items = [new GameProject { Uid = Project, Name = "Project One", StoreFolder = Project }] },
                    "appdata" => new CursorPagedList<AppData> { Items = [new AppData { Uid = Templates, Name = "Templates", DataType = CatalogService.ComponentTemplatesDataType, StoreFolder = Templates }] },
                    _ => new CursorPagedList<ImageCollection> { Items = [] },
                };
            if (p.Length == 4 && p[0] == "catalog" && p[3] == "tokens")
                return new CatalogAssetTokenBatchResponse
                {
                    Results = SnakeSerializer.Deserialize<CatalogAssetTokenBatchRequest>(body)!.Items.Select(i => new CatalogAssetTokenResult
                    {
                        Uid = i.Uid,
                        AccessLevel = i.AccessLevel,
                        Token = new CatalogAssetToken { AccessLevel = i.AccessLevel, StoreFolder = i.Uid, AssetToken = "tok", ValidUntil = 4102444800 },
                    }).ToList(),
                };
            if (p.Length == 5 && p[0] == "catalog" && p[4] == "widget-publish-grant")
                return new CatalogAccessGrant { CatalogType = p[2], CatalogUid = p[3], AccessLevel = "rw", GrantToken = "grant", ValidUntil = 4102444800 };
            if (p.Length != 5 || p[0] != "manifest") return null;
            string uid = p[3];
            switch (p[4])
            {
                case "collection":
                    return new CatalogManifest
                    {
                        Version = _manifestVersion,
                        OwnAssets = _assets.Where(a => a.Key.StartsWith(uid + "|")).Select(a => a.Value).OrderBy(a => a.AssetPath, StringComparer.Ordinal).ToList(),
                    };
                case "assetinfo":
                    return _assets.GetValueOrDefault(uid + "|" + assetPathQuery);
                case "asset":
                    var request = SnakeSerializer.Deserialize<AssetSaveRequest>(body)!;
                    var key = uid + "|" + request.AssetPath;
                    switch (request.Operation)
                    {
                        case "allocate":
                            return _allocated[key] = Allocate(uid, request.AssetPath);
                        case "save":
                            _manifestVersion++;
                            return _assets[key] = _allocated[key];
                        case "delete":
                            _manifestVersion++;
                            return _assets.Remove(key, out var gone) ? gone : new AssetInfo { AssetPath = request.AssetPath };
                    }
                    break;
            }
            return null;
        }

        private async Task ServeAsync()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext ctx;
                try { ctx = await _listener.GetContextAsync(); } catch { return; }
                string body;
                using (var reader = new StreamReader(ctx.Request.InputStream)) body = await reader.ReadToEndAsync();
                var url = ctx.Request.Url!;
                Requests.Enqueue(ctx.Request.HttpMethod + " " + url.PathAndQuery);
                object? data;
                lock (_assets) data = Answer(url.AbsolutePath, ctx.Request.QueryString["assetpath"], body);
                var reply = data == null
                    ? SnakeSerializer.Serialize(ApiResponse<object>.CreateError(404, "not found"))
                    : SnakeSerializer.Serialize(new ApiResponse<object> { Success = true, Data = data });
                var bytes = Encoding.UTF8.GetBytes(reply);
                ctx.Response.ContentType = "application/json";
                await ctx.Response.OutputStream.WriteAsync(bytes);
                ctx.Response.Close();
            }
        }

        public void Dispose() => _listener.Stop();
    }

    private sealed class HostLibraryManager(ICatalogsMgrApi catalogs) : ILibraryManagerService
    {
        public bool IsCatalogSystemAvailable => true;
        public string CurrentUserUid => "user-1";
        public string CurrentServerUrl => "http://catalogs";
        public ICatalogApi<T> GetCatalogApi<T>(string catalogType) where T : class, ICatalogEntry => catalogs.GetCatalog<T>(catalogType);
        public ICatalogApi<ImageCollection> GetImageCollectionsCatalogApi() => catalogs.GetCatalog<ImageCollection>("imagecollections");
        public void ApplyGrants(string serializedGrants) => catalogs.ApplyGrants(serializedGrants);
        public Task<bool> RenameCatalogEntryAsync(string catalogUid, string catalogType, string newName) => throw new NotSupportedException();
        public Task<bool> RenameFolderAsync(string catalogUid, string catalogType, string folderId, string newName) => throw new NotSupportedException();
        public Task<bool> MoveAssetToFolderAsync(string catalogUid, string catalogType, List<string> assetPaths, string targetFolderUid) => throw new NotSupportedException();
        public Task<bool> MoveFolderAsync(string catalogUid, string catalogType, string folderId, string targetParentFolderId) => throw new NotSupportedException();
        public Task<string?> GetCatalogTypeForFolderAsync(string folderId, string catalogUid) => throw new NotSupportedException();
        public Task<bool> HasWriteAccessInCatalog(string catalogUid) => Task.FromResult(true);
        public Task<bool> SaveFolderManifestAsync(string catalogUid, LibraryFolderManifest folderManifest, string catalogType) => throw new NotSupportedException();
        public string ComposeImageEnvelopePath(string envelopeId) => throw new NotSupportedException();
        public string CreateAndSerializeImageEnvelope(string envelopeId, string fileName, string originalAssetPath, long byteSize, string createdBy, string catalogUid) => throw new NotSupportedException();
        public Task AddImageEnvelopeToFolderManifestAsync(string catalogUid, string envelopeAssetPath, string targetFolderId, string displayName) => throw new NotSupportedException();
        public Task<string> UploadSvgToProjectEnvelopeAsync(string projectId, byte[]? svgBytes, string fileName, string? targetFolderId, string? catalogType = null) => throw new NotSupportedException();
        public Task<string> UploadFileToCatalogAsync(string catalogUid, string catalogType, byte[] fileBytes, string fileName, string assetType, List<string> existingAssetNames) => throw new NotSupportedException();
    }

    private sealed class InlineDispatcher : IMainThreadDispatcher
    {
        public void Enqueue(Action action) => action();
    }

    private static string TempDir()
    {
        var dir = Path.Combine(Path.GetTempPath(), "lanrovel-cs-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        return dir;
    }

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
            ILoginWrite login = new LoginImpl();
            login.SetAuthenticateResult(new AuthenticateResult("access-1", "alice", "user-1"));
            var catalogs = CatalogsMgrApiFactory.Create(NullLoggerFactory.Instance, new CatalogsMgrConfig
            {
                CatalogsMgrEndpoint = server.Endpoint,
                AssetStoreRootFolder = server.StoreRoot,
            }, login);
            var ldm = new LibraryDataManager(new HostLibraryManager(catalogs), new InlineDispatcher(), TempDir());
            await ldm.InitializeAsync();
            return new Session(server, catalogs, ldm);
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
