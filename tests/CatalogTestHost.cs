using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Text;
using DORROVAN.Shared.Data;
using DORROVAN.Shared.Services;
using lanrovel.client.CatalogsMgr;
using lanrovel.client.Network;
using lanrovel.shared.CatalogsMgr;
using lanrovel.shared.CatalogsMgr.Models;
using lanrovel.shared.ClientServer;
using lanrovel.shared.ClientServer.Common;
using Microsoft.Extensions.Logging.Abstractions;

namespace lanrovel.Tests;

/// <summary>What the catalog tests share: temp folders, the signed-in catalogs client and a library data manager over it.</summary>
internal static class CatalogTestHost
{
    public static string TempDir()
    {
        var dir = Path.Combine(Path.GetTempPath(), "lanrovel-test-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        return dir;
    }

    /// <summary>The catalogs client signed in as user-1, keeping the asset bytes under <paramref name="storeRoot"/>.</summary>
    public static ICatalogsMgrApi SignIn(string endpoint, string storeRoot)
    {
        ILoginWrite login = new LoginImpl();
        login.SetAuthenticateResult(new AuthenticateResult("access-1", "alice", "user-1"));
        return CatalogsMgrApiFactory.Create(NullLoggerFactory.Instance, new CatalogsMgrConfig
        {
            CatalogsMgrEndpoint = endpoint,
            AssetStoreRootFolder = storeRoot,
        }, login);
    }

    /// <summary>A library data manager with its own empty cache over the catalogs client.</summary>
    public static async Task<LibraryDataManager> OpenLibraryAsync(ICatalogsMgrApi catalogs)
    {
        var ldm = new LibraryDataManager(new HostLibraryManager(catalogs), new InlineDispatcher(), TempDir());
        await ldm.InitializeAsync();
        return ldm;
    }
}

/// <summary>The host's side of the library manager: the signed-in catalogs client.</summary>
internal sealed class HostLibraryManager(ICatalogsMgrApi catalogs) : ILibraryManagerService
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

internal sealed class InlineDispatcher : IMainThreadDispatcher
{
    public void Enqueue(Action action) => action();
}

/// <summary>
/// An HTTP server on a free loopback port. Each request is answered in the API's envelope: the data
/// the answer gives (request, body) as JSON, or a 404 error where it gives null.
/// </summary>
internal sealed class LoopbackServer : IDisposable
{
    private readonly HttpListener _listener = new();
    public string Url { get; }

    public LoopbackServer(Func<HttpListenerRequest, string, string?> answer)
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        Url = $"http://127.0.0.1:{port}";
        _listener.Prefixes.Add(Url + "/");
        _listener.Start();
        _ = Task.Run(() => ServeAsync(answer));
    }

    private async Task ServeAsync(Func<HttpListenerRequest, string, string?> answer)
    {
        while (_listener.IsListening)
        {
            HttpListenerContext ctx;
            try { ctx = await _listener.GetContextAsync(); } catch { return; }
            string body;
            using (var reader = new StreamReader(ctx.Request.InputStream)) body = await reader.ReadToEndAsync();
            var data = answer(ctx.Request, body);
            ctx.Response.StatusCode = data == null ? 404 : 200;
            var reply = data == null ? """{"success":false,"error_code":404}""" : $$"""{"success":true,"data":{{data}}}""";
            ctx.Response.ContentType = "application/json";
            await ctx.Response.OutputStream.WriteAsync(Encoding.UTF8.GetBytes(reply));
            ctx.Response.Close();
        }
    }

    public void Dispose() => _listener.Stop();
}

/// <summary>
/// The catalogs server: the projects (search, get, create, delete) and the component-templates catalog,
/// their manifests, asset tokens, asset info, allocate/save/delete of assets and the publish grant.
/// It keeps the manifests in memory; the client keeps the bytes in the local asset store.
/// </summary>
internal sealed class LoopbackCatalogs : IDisposable
{
    public const string Project = "proj1";
    public const string Templates = "DORROVAN-Tplcatalog0000000000";
    private readonly LoopbackServer _server;
    private readonly Dictionary<string, GameProject> _projects = new()
    {
        [Project] = new GameProject { Uid = Project, Name = "Project One", StoreFolder = Project },
    };
    // Keyed by "catalogUid|assetPath".
    private readonly Dictionary<string, AssetInfo> _assets = new();
    private readonly Dictionary<string, AssetInfo> _allocated = new();
    private int _manifestVersion = 1;
    public string StoreRoot { get; } = CatalogTestHost.TempDir();
    public string Endpoint => _server.Url;
    public ConcurrentQueue<string> Requests { get; } = new();

    public LoopbackCatalogs()
    {
        _server = new LoopbackServer((request, body) =>
        {
            Requests.Enqueue(request.HttpMethod + " " + request.Url!.PathAndQuery);
            object? data;
            lock (_assets) data = Answer(request.HttpMethod, request.Url.AbsolutePath, request.QueryString["assetpath"], body);
            return data == null ? null : SnakeSerializer.Serialize(data);
        });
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

    private object? Answer(string method, string path, string? assetPathQuery, string body)
    {
        var p = path.Trim('/').Split('/');
        if (p.Length == 4 && p[0] == "catalog" && p[3] == "search")
            return p[2] switch
            {
                "projects" => new CursorPagedList<GameProject> { Items = _projects.Values.ToList() },
                "appdata" => new CursorPagedList<AppData> { Items = [new AppData { Uid = Templates, Name = "Templates", DataType = CatalogService.ComponentTemplatesDataType, StoreFolder = Templates }] },
                _ => new CursorPagedList<ImageCollection> { Items = [] },
            };
        if (p is ["catalog", _, "projects", "new"])
        {
            var create = SnakeSerializer.Deserialize<lanrovel.client.CatalogsMgr.CatalogCreateRequest<GameProject>>(body)!;
            create.Entry.Uid = $"{create.UidPrefix}-{Guid.NewGuid():N}";
            return _projects[create.Entry.Uid] = create.Entry;
        }
        if (p is ["catalog", _, "projects", "uid", var projectUid])
            return method == "DELETE" ? _projects.Remove(projectUid, out var removed) ? removed : null : _projects.GetValueOrDefault(projectUid);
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

    public void Dispose() => _server.Dispose();
}
