using System.Net;
using System.Net.Sockets;
using System.Text;
using DORROVAN.Shared.Data;
using DORROVAN.Shared.Services;
using lanrovel.client.CatalogsMgr;
using lanrovel.client.Network;
using lanrovel.shared.CatalogsMgr.Models;
using Microsoft.Extensions.Logging.Abstractions;
using Newtonsoft.Json.Linq;

public class CatalogServiceTests
{
    /// <summary>
    /// A loopback catalogs server for the projects catalog: entries, the asset manifest (allocate, save,
    /// delete, asset info) and asset tokens; the client keeps the bytes in its local store folder.
    /// </summary>
    private sealed class CatalogsServer : IDisposable
    {
        private readonly HttpListener _listener = new();
        private readonly object _lock = new();
        private readonly Dictionary<string, JObject> _projects = new();
        private readonly Dictionary<string, Dictionary<string, JObject>> _assets = new();
        private int _version;
        public string Url { get; }
        public string StoreRoot { get; } = Directory.CreateTempSubdirectory("lanrovel-catalog-store").FullName;

        public CatalogsServer()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            Url = $"http://127.0.0.1:{port}";
            _listener.Prefixes.Add(Url + "/");
            _listener.Start();
            _ = Task.Run(ServeAsync);
        }

        public void AddProject(string uid, string name)
        {
            lock (_lock)
            {
                _projects[uid] = new JObject { ["uid"] = uid, ["name"] = name, ["description"] = "" };
                _assets[uid] = new Dictionary<string, JObject>();
            }
        }

        private async Task ServeAsync()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext ctx;
                try { ctx = await _listener.GetContextAsync(); } catch { return; }
                string body = await new StreamReader(ctx.Request.InputStream).ReadToEndAsync();
                JToken? data;
                lock (_lock) data = Handle(ctx.Request.HttpMethod, ctx.Request.Url!, body);
                ctx.Response.StatusCode = data == null ? 404 : 200;
                var reply = data == null ? """{"success":false,"error_code":404}""" : new JObject { ["success"] = true, ["data"] = data }.ToString();
                await ctx.Response.OutputStream.WriteAsync(Encoding.UTF8.GetBytes(reply));
                ctx.Response.Close();
            }
        }

        private JToken? Handle(string method, Uri url, string body)
        {
            var parts = url.AbsolutePath.Trim('/').Split('/');
            var request = string.IsNullOrEmpty(body) ? new JObject() : JObject.Parse(body);
            switch (parts)
            {
                case ["catalog", "v1", var type, "search"]:
                    return new JObject { ["items"] = new JArray(type == "projects" ? _projects.Values.ToArray() : []) };
                case ["catalog", "v1", "projects", "uid", var uid]:
                    if (method == "DELETE") { _projects.Remove(uid); return new JObject(); }
                    return _projects.GetValueOrDefault(uid);
                case ["catalog", "v1", "projects", "new"]:
                {
                    var entry = (JObject)request["entry"]!;
                    var uid = $"{request["uid_prefix"]}-{Guid.NewGuid():N}";
                    entry["uid"] = uid;
                    _projects[uid] = entry;
                    _assets[uid] = new Dictionary<string, JObject>();
                    return entry;
                }
                case ["catalog", "v1", _, "tokens"]:
                    return new JObject
                    {
                        ["results"] = new JArray(request["items"]!.Select(i => new JObject
                        {
                            ["uid"] = i["uid"], ["access_level"] = i["access_level"],
                            ["token"] = new JObject { ["access_level"] = i["access_level"], ["store_folder"] = i["uid"], ["asset_token"] = "tok", ["valid_until"] = 4102444800 },
                        })),
                    };
                case ["manifest", "v1", "projects", var uid, "collection"]:
                    return _assets.TryGetValue(uid, out var own)
                        ? new JObject { ["version"] = _version, ["own_assets"] = new JArray(own.Values.Select(a => a.DeepClone())), ["referenced_assets"] = new JArray() }
                        : null;
                case ["manifest", "v1", "projects", var uid, "assetinfo"]:
                    return _assets.GetValueOrDefault(uid)?.GetValueOrDefault(Uri.UnescapeDataString(url.Query.Split("assetpath=")[1].Split('&')[0]));
                case ["manifest", "v1", "projects", var uid, "asset"]:
                {
                    var path = (string)request["asset_path"]!;
                    switch ((string)request["operation"]!)
                    {
                        case "allocate":
                            var storePath = $"{uid}/{Guid.NewGuid():N}";
                            _allocated[(uid, path, ++_version)] = storePath;
                            return new JObject { ["asset_path"] = path, ["store_path"] = storePath, ["version"] = _version };
                        case "save":
                            // A saved version keeps the store path its allocation named.
                            int version = (int)request["version"]!;
                            return _assets[uid][path] = new JObject
                            {
                                ["asset_path"] = path, ["store_path"] = _allocated[(uid, path, version)], ["version"] = version, ["last_modified"] = version,
                            };
                        default:
                            _assets[uid].Remove(path);
                            return new JObject { ["asset_path"] = path, ["version"] = ++_version };
                    }
                }
            }
            return null;
        }

        private readonly Dictionary<(string, string, int), string> _allocated = new();

        public void Dispose() => _listener.Stop();
    }

    /// <summary>The host's side of the library manager: the signed-in catalogs client.</summary>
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

    /// <summary>A catalog service on a fresh library data manager (its own empty cache) over the catalogs client.</summary>
    private static async Task<(CatalogService Service, IDisposable Owner)> OpenAsync(CatalogsServer server)
    {
        ILoginWrite login = new LoginImpl();
        login.SetAuthenticateResult(new AuthenticateResult("access-1", "alice", "user-1"));
        var catalogs = CatalogsMgrApiFactory.Create(NullLoggerFactory.Instance, new CatalogsMgrConfig
        {
            CatalogsMgrEndpoint = server.Url,
            AssetStoreRootFolder = server.StoreRoot,
        }, login);
        var ldm = new LibraryDataManager(new HostLibraryManager(catalogs), new InlineDispatcher(),
            Directory.CreateTempSubdirectory("lanrovel-catalog-cache").FullName);
        await ldm.InitializeAsync();
        return (new CatalogService(ldm, new HostLibraryManager(catalogs)), ldm);
    }

    [Fact]
    public async Task CreateFolder_SavesTheFolderManifest_ATakenNameGetsTheNextFreeSuffix()
    {
        using var server = new CatalogsServer();
        server.AddProject("proj1", "Project One");

        var (writer, owner) = await OpenAsync(server);
        using (owner)
        {
            // A new project starts with an empty folder manifest.
            Assert.True(await writer.SaveFolderManifestAsync("proj1", new LibraryFolderManifest(), "gameproject"));
            var first = await writer.CreateFolderAsync("proj1", "gameproject", "Cards");
            var second = await writer.CreateFolderAsync("proj1", "gameproject", "cards");
            Assert.NotNull(first);
            Assert.NotNull(second);
            Assert.NotEqual(first, second);
        }

        // A second service with an empty cache reads the manifest back from the server.
        var (reader, readerOwner) = await OpenAsync(server);
        using (readerOwner)
        {
            var manifest = await reader.GetFolderManifestAsync("proj1", "gameproject");
            Assert.NotNull(manifest);
            Assert.Equal(["Cards", "cards (1)"], manifest.folders.Select(f => f.name).ToArray());
        }
    }

    [Fact]
    public async Task DuplicateProject_CopiesEnvelopesUnderNewIds_AndTheCopysReferencesPointAtTheCopies()
    {
        using var server = new CatalogsServer();
        server.AddProject("proj1", "Project One");
        var imageId = Guid.NewGuid().ToString("N");
        var playfieldId = Guid.NewGuid().ToString("N");
        var imagePath = EnvelopePaths.ComposeImageEnvelopePath(imageId);
        var playfieldPath = EnvelopePaths.ComposePlayfieldEnvelopePath(playfieldId);

        var (source, sourceOwner) = await OpenAsync(server);
        GameProject copy;
        using (sourceOwner)
        {
            var assets = source.GetAssetsApi();
            byte[] png = [0x89, (byte)'P', (byte)'N', (byte)'G', 1, 2, 3];
            byte[] definition = Encoding.UTF8.GetBytes($$"""{"CardName":"Table","TextureGuid":"{{imageId}}"}""");
            await assets.SaveBinaryAssetAsync("proj1", $"images/{imageId}.png", png);
            await assets.SaveBinaryAssetAsync("proj1", imagePath, Encoding.UTF8.GetBytes(EnvelopeUtility.Serialize(
                EnvelopeUtility.CreateImageEnvelope(imageId, "felt.png", $"images/{imageId}.png", png.Length, "user-1", "proj1"), true)));
            await assets.SaveBinaryAssetAsync("proj1", $"definitions/{playfieldId}.json", definition);
            await assets.SaveBinaryAssetAsync("proj1", playfieldPath, Encoding.UTF8.GetBytes(EnvelopeUtility.Serialize(
                EnvelopeUtility.CreatePlayfieldEnvelopeV2(playfieldId, "Table", $"definitions/{playfieldId}.json", definition.Length, "user-1", "proj1"), true)));
            var manifest = new LibraryFolderManifest();
            manifest.folderAssets.Add(new LibraryFolderAsset("proj1-root", "image", "proj1", imagePath) { displayName = "felt" });
            manifest.folderAssets.Add(new LibraryFolderAsset("proj1-root", "playfield", "proj1", playfieldPath) { displayName = "Table" });
            Assert.True(await source.SaveFolderManifestAsync("proj1", manifest, "gameproject"));

            copy = await source.DuplicateGameProjectAsync("proj1", "Project One");
        }
        Assert.NotNull(copy);
        Assert.Equal("Project One (1)", copy.Name);

        var (reader, readerOwner) = await OpenAsync(server);
        using (readerOwner)
        {
            var copied = (await reader.GetFolderManifestAsync(copy.Uid, "gameproject")).folderAssets.Select(a => a.assetPath).ToList();
            var newImagePath = Assert.Single(copied, p => EnvelopePaths.GetEnvelopeType(p) == EnvelopeType.Image);
            var newPlayfieldPath = Assert.Single(copied, p => EnvelopePaths.GetEnvelopeType(p) == EnvelopeType.Playfield);
            var newImageId = EnvelopePaths.ExtractEnvelopeId(newImagePath);
            Assert.NotEqual(imageId, newImageId);
            Assert.NotEqual(playfieldId, EnvelopePaths.ExtractEnvelopeId(newPlayfieldPath));

            var playfield = await reader.RequestEnvelopeAsync(copy.Uid, newPlayfieldPath);
            Assert.True(playfield.IsSuccess, playfield.Error);
            Assert.True(EnvelopeUtility.TryGetDefinition(playfield.Value, out var definitionAsset));
            var definitionJson = JObject.Parse(Encoding.UTF8.GetString(
                await reader.GetLibraryDataManager().RequestBytesAndWaitAsync(copy.Uid, definitionAsset.storagePath)));
            Assert.Equal(newImageId, (string?)definitionJson["TextureGuid"]);
        }
    }
}
