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

    /// <summary>The catalogs server: search, manifest, asset tokens and allocate/save/delete of assets.</summary>
    private sealed class LoopbackCatalogs : IDisposable
    {
        private readonly HttpListener _listener = new();
        private readonly ConcurrentDictionary<string, AssetInfo> _assets = new();
        private int _manifestVersion = 1;
        public string StoreRoot { get; } = TempDir();
        public string Endpoint { get; }
        public ConcurrentQueue<string> Unknown { get; } = new();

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
        public void Seed(string assetPath, string text)
        {
            var info = Allocate(assetPath);
            File.WriteAllText(Path.Combine(StoreRoot, info.StorePath), text);
            _assets[assetPath] = info;
        }

        public string? Read(string assetPath) =>
            _assets.TryGetValue(assetPath, out var info) ? File.ReadAllText(Path.Combine(StoreRoot, info.StorePath)) : null;

        private AssetInfo Allocate(string assetPath)
        {
            Directory.CreateDirectory(Path.Combine(StoreRoot, Project));
            return new AssetInfo
            {
                AssetPath = assetPath,
                StorePath = Project + "/" + Guid.NewGuid().ToString("N"),
                Version = (_assets.TryGetValue(assetPath, out var old) ? old.Version : 0) + 1,
                LastModified = DateTimeOffset.UtcNow.ToUnixTimeSeconds(),
            };
        }

        private readonly ConcurrentDictionary<string, AssetInfo> _allocated = new();

        private object? Answer(string method, string path, string body)
        {
            switch (method, path)
            {
                case (_, "/catalog/v1/projects/search"):
                    return new CursorPagedList<GameProject> { Items = [new GameProject { Uid = Project, Name = "Project One", StoreFolder = Project }] };
                case (_, "/catalog/v1/imagecollections/search"):
                    return new CursorPagedList<ImageCollection> { Items = [] };
                case ("GET", "/manifest/v1/projects/" + Project + "/collection"):
                    return new CatalogManifest { Version = _manifestVersion, OwnAssets = _assets.Values.OrderBy(a => a.AssetPath, StringComparer.Ordinal).ToList() };
                case ("POST", "/catalog/v1/projects/tokens"):
                    var batch = SnakeSerializer.Deserialize<CatalogAssetTokenBatchRequest>(body)!;
                    return new CatalogAssetTokenBatchResponse
                    {
                        Results = batch.Items.Select(i => new CatalogAssetTokenResult
                        {
                            Uid = i.Uid,
                            AccessLevel = i.AccessLevel,
                            Token = new CatalogAssetToken { AccessLevel = i.AccessLevel, StoreFolder = Project, AssetToken = "tok", ValidUntil = 4102444800 },
                        }).ToList(),
                    };
                case ("POST", "/manifest/v1/projects/" + Project + "/asset"):
                    var request = SnakeSerializer.Deserialize<AssetSaveRequest>(body)!;
                    switch (request.Operation)
                    {
                        case "allocate":
                            return _allocated[request.AssetPath] = Allocate(request.AssetPath);
                        case "save":
                            var saved = _allocated[request.AssetPath];
                            _assets[request.AssetPath] = saved;
                            Interlocked.Increment(ref _manifestVersion);
                            return saved;
                        case "delete":
                            _assets.TryRemove(request.AssetPath, out var gone);
                            Interlocked.Increment(ref _manifestVersion);
                            return gone ?? new AssetInfo { AssetPath = request.AssetPath };
                    }
                    return null;
                default:
                    return null;
            }
        }

        private async Task ServeAsync()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext ctx;
                try { ctx = await _listener.GetContextAsync(); } catch { return; }
                string body;
                using (var reader = new StreamReader(ctx.Request.InputStream)) body = await reader.ReadToEndAsync();
                object? data;
                lock (_assets) data = Answer(ctx.Request.HttpMethod, ctx.Request.Url!.AbsolutePath, body);
                if (data == null) Unknown.Enqueue(ctx.Request.HttpMethod + " " + ctx.Request.Url!.PathAndQuery);
                var reply = data == null
                    ? SnakeSerializer.Serialize(ApiResponse<object>.CreateError(404, "not here"))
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
        public Task SaveFolderManifestAsync(string catalogUid, LibraryFolderManifest folderManifest, string catalogType) => throw new NotSupportedException();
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
            server.Seed("_folders.json", """{"version":1,"folders":[],"folderAssets":[]}""");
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
        Assert.True(first != null, string.Join("; ", session.Server.Unknown));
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
}
