// Stand-in for the catalogs manager (CatalogsMgr), not the real server: what 002's
// CatalogConfigHelper, CatalogsApiImpl and GrantsAndTokensMgr send for botrun and for the designer
// library's CatalogService and LibraryDataManager. serverinfo; for the catalogs `projects`, `appdata`
// and `imagecollections`: list with paging, search, entry, create and delete, asset tokens; the
// `appdata` widget-publish grant; each entry's manifest, asset info and asset allocate / save /
// delete. Every catalog entry is a sub-folder of one folder, named by its uid, with an optional
// project.json (its catalog entry and its files' versions); the asset store is of type `local`,
// rooted at that folder, so the client reads and writes each file's bytes straight in it. Reads are
// open to any signed-in user; writes to the entry's owner, or to a holder of its publish grant.
using System.Collections.Concurrent;
using lanrovel.shared.CatalogsMgr;
using lanrovel.shared.CatalogsMgr.Models;
using lanrovel.shared.ClientServer;
using lanrovel.shared.ClientServer.Common;

namespace lanrovel.stubs;

/// <summary>The optional <c>project.json</c> of an entry's folder; it is no asset of the entry.</summary>
public sealed class ProjectMetadata
{
    public string Name { get; set; } = "";
    /// <summary>The owner's username (a user of the users file).</summary>
    public string Owner { get; set; } = "";
    public string Description { get; set; } = "";
    /// <summary>The catalog the entry is in: projects, appdata or imagecollections.</summary>
    public string Catalog { get; set; } = "projects";
    /// <summary>An appdata entry's data type.</summary>
    public string DataType { get; set; } = "";
    /// <summary>An image collection's project.</summary>
    public string ProjectUid { get; set; } = "";
    /// <summary>Each file's version once the stand-in has allocated it (0: allocated, never saved;
    /// a deleted file keeps its last one); a file it never saw is at version 1.</summary>
    public Dictionary<string, int> Versions { get; set; } = new();
}

/// <summary>The catalog entries: each sub-folder of the root is one, named by its uid.</summary>
public sealed class ProjectStore(string root, IReadOnlyList<StandInUser> users)
{
    public const string MetadataFile = "project.json";

    public string Root { get; } = Path.GetFullPath(root);
    private readonly object _writes = new();
    // The highest version allocated for each "uid/path"; a save must come from one of them.
    private readonly Dictionary<string, int> _allocated = new();

    public IEnumerable<T> All<T>(string catalog) where T : CatalogEntry, new() =>
        Directory.EnumerateDirectories(Root).Select(d => Find<T>(catalog, Path.GetFileName(d))).OfType<T>();

    /// <summary>The entry of that uid in that catalog, or null when the root holds no such folder.</summary>
    public T? Find<T>(string catalog, string uid) where T : CatalogEntry, new()
    {
        if (uid == "" || uid.IndexOfAny(['/', '\\']) >= 0 || uid == "." || uid == ".." || !Directory.Exists(Path.Combine(Root, uid)))
            return null;
        var metadata = Metadata(uid);
        return metadata.Catalog == catalog ? Entry<T>(uid, metadata) : null;
    }

    /// <summary>The entry's saved files (all but its metadata), by ordinal path.</summary>
    public List<AssetInfo> Assets(string uid) => Assets(uid, Metadata(uid));

    private List<AssetInfo> Assets(string uid, ProjectMetadata metadata)
    {
        var folder = Path.Combine(Root, uid);
        return Directory.EnumerateFiles(folder, "*", SearchOption.AllDirectories)
            .Select(f => Path.GetRelativePath(folder, f).Replace('\\', '/'))
            .Where(path => path != MetadataFile && metadata.Versions.GetValueOrDefault(path, 1) > 0)
            .Order(StringComparer.Ordinal)
            .Select(path => Info(uid, path, metadata.Versions.GetValueOrDefault(path, 1)))
            .ToList();
    }

    /// <summary>The manifest; its version is the sum of its files' versions, so every save and delete raises it.</summary>
    public CatalogManifest Manifest(CatalogEntry entry)
    {
        var metadata = Metadata(entry.Uid);
        var assets = Assets(entry.Uid, metadata);
        return new CatalogManifest
        {
            Version = metadata.Versions.Values.Sum() + assets.Count(a => !metadata.Versions.ContainsKey(a.AssetPath)),
            LastModifiedAt = entry.LastModifiedAt,
            OwnAssets = assets,
        };
    }

    /// <summary>A file path inside the entry's folder that is not its metadata.</summary>
    public bool IsAssetPath(string uid, string path)
    {
        var folder = Path.Combine(Root, uid) + Path.DirectorySeparatorChar;
        return path != MetadataFile && Path.GetFullPath(Path.Combine(folder, path)).StartsWith(folder, StringComparison.Ordinal);
    }

    /// <summary>Reserves the next version of a file; the client then writes its bytes at the store path.</summary>
    public AssetInfo Allocate(string uid, string path)
    {
        lock (_writes)
        {
            var metadata = Metadata(uid);
            // Recorded before the client's write, so the file it writes does not count as saved.
            if (!metadata.Versions.TryGetValue(path, out var current))
                metadata.Versions[path] = current = File.Exists(Path.Combine(Root, uid, path)) ? 1 : 0;
            var version = _allocated[uid + "/" + path] = Math.Max(current, _allocated.GetValueOrDefault(uid + "/" + path)) + 1;
            WriteMetadata(uid, metadata);
            return Info(uid, path, version);
        }
    }

    /// <summary>Commits an allocated version; null when a later one was saved since (a stale save) or none was allocated.</summary>
    public AssetInfo? Save(string uid, string path, int version)
    {
        lock (_writes)
        {
            var metadata = Metadata(uid);
            if (!metadata.Versions.TryGetValue(path, out var current) || version <= current || version > _allocated.GetValueOrDefault(uid + "/" + path))
                return null;
            metadata.Versions[path] = version;
            WriteMetadata(uid, metadata);
            return Info(uid, path, version);
        }
    }

    /// <summary>Removes a saved file, raising its version; null when there is none.</summary>
    public AssetInfo? Delete(string uid, string path)
    {
        lock (_writes)
        {
            var metadata = Metadata(uid);
            var file = Path.Combine(Root, uid, path);
            var current = metadata.Versions.GetValueOrDefault(path, 1);
            if (!File.Exists(file) || current == 0) return null;
            File.Delete(file);
            metadata.Versions[path] = current + 1;
            WriteMetadata(uid, metadata);
            return Info(uid, path, current + 1);
        }
    }

    /// <summary>A new entry's folder with its metadata.</summary>
    public void Create(string uid, ProjectMetadata metadata)
    {
        Directory.CreateDirectory(Path.Combine(Root, uid));
        WriteMetadata(uid, metadata);
    }

    public void Remove(string uid) => Directory.Delete(Path.Combine(Root, uid), true);

    private AssetInfo Info(string uid, string path, int version)
    {
        var file = new FileInfo(Path.Combine(Root, uid, path));
        return new AssetInfo
        {
            AssetPath = path,
            StorePath = uid + "/" + path,
            Version = version,
            LastModified = file.Exists ? new DateTimeOffset(file.LastWriteTimeUtc).ToUnixTimeSeconds() : Sessions.Now(),
        };
    }

    // Read and written under the lock, so no read sees a file half written.
    private ProjectMetadata Metadata(string uid)
    {
        var metadataFile = Path.Combine(Root, uid, MetadataFile);
        lock (_writes)
            return File.Exists(metadataFile)
                ? SnakeSerializer.Deserialize<ProjectMetadata>(File.ReadAllText(metadataFile)) ?? new ProjectMetadata()
                : new ProjectMetadata();
    }

    private void WriteMetadata(string uid, ProjectMetadata metadata)
    {
        lock (_writes) File.WriteAllText(Path.Combine(Root, uid, MetadataFile), SnakeSerializer.Serialize(metadata));
    }

    private T Entry<T>(string uid, ProjectMetadata metadata) where T : CatalogEntry, new()
    {
        var owner = users.FirstOrDefault(u => u.Username == metadata.Owner);
        var assets = Assets(uid, metadata);
        var created = new DateTimeOffset(Directory.GetCreationTimeUtc(Path.Combine(Root, uid))).ToUnixTimeSeconds();
        var modified = assets.Count > 0 ? assets.Max(a => a.LastModified) : created;
        var entry = new T
        {
            Uid = uid,
            Name = metadata.Name != "" ? metadata.Name : uid,
            Description = metadata.Description,
            CreatedAt = Math.Min(created, modified),
            CreatedByUid = owner?.Uid ?? "",
            CreatedByUsername = metadata.Owner,
            OriginalCreatorUid = owner?.Uid ?? "",
            LastModifiedAt = modified,
            LastModifiedByUid = owner?.Uid ?? "",
            LastModifiedByUsername = metadata.Owner,
            StoreFolder = uid,
        };
        if (entry is AppData appData) appData.DataType = metadata.DataType;
        if (entry is ImageCollection collection) collection.ProjectUid = metadata.ProjectUid;
        return entry;
    }
}

internal static class CatalogsMgrStandIn
{
    private const int MaxPageSize = 100;
    private const int AssetTokenSeconds = 900;
    private static readonly string[] AccessLevels = ["ro", "rw", "adm"];

    public static void Map(RouteGroupBuilder server, ProjectStore store, Sessions sessions)
    {
        var grants = new ConcurrentDictionary<string, CatalogAccessGrant>();
        // Write access at that level: the entry's owner, or a live grant of the entry at that level or above.
        bool MayWrite(StandInUser user, CatalogEntry entry, string catalog, string? grant, string level) =>
            entry.CreatedByUid == user.Uid
            || grant != null && grants.TryGetValue(grant, out var held) && held.CatalogType == catalog && held.CatalogUid == entry.Uid
               && held.ValidUntil >= Sessions.Now() && Array.IndexOf(AccessLevels, held.AccessLevel) >= Array.IndexOf(AccessLevels, level);

        server.MapGet("serverinfo", () => StandIns.Reply(new CatalogsMgrServerInfo
        {
            Version = "stand-in",
            AssetStoreType = "local",
            AssetStoreRootFolder = store.Root,
        }));

        MapCatalog<GameProject, GameProjectSearchCriteria>(server, store, sessions, MayWrite, "projects", (_, _) => true);
        MapCatalog<AppData, AppDataSearchCriteria>(server, store, sessions, MayWrite, "appdata",
            (criteria, entry) => criteria.DataType == null || entry.DataType == criteria.DataType);
        MapCatalog<ImageCollection, ImageCollectionSearchCriteria>(server, store, sessions, MayWrite, "imagecollections",
            (criteria, entry) => criteria.ProjectUid == null || entry.ProjectUid == criteria.ProjectUid);

        // The shared appdata catalogs take publications from every signed-in user under this grant.
        server.MapPost("catalog/v1/appdata/{uid}/widget-publish-grant", (HttpRequest request, string uid) =>
        {
            if (sessions.UserOf(request) == null) return StandIns.Error(401, "not signed in");
            if (store.Find<AppData>("appdata", uid) == null) return StandIns.Error(404, $"appdata {uid} not found");
            var grant = new CatalogAccessGrant
            {
                CatalogType = "appdata",
                CatalogUid = uid,
                AccessLevel = "rw",
                GrantToken = Sessions.NewToken(),
                ValidUntil = Sessions.Now() + AssetTokenSeconds,
            };
            grants[grant.GrantToken] = grant;
            return StandIns.Reply(grant);
        });

        server.MapGet("manifest/v1/{catalog}/{uid}/collection", (HttpRequest request, string catalog, string uid) =>
        {
            if (sessions.UserOf(request) == null) return StandIns.Error(401, "not signed in");
            var entry = store.Find<CatalogEntry>(catalog, uid);
            return entry != null ? StandIns.Reply(store.Manifest(entry)) : StandIns.Error(404, $"{catalog} {uid} not found");
        });

        server.MapGet("manifest/v1/{catalog}/{uid}/assetinfo", (HttpRequest request, string catalog, string uid, string assetpath) =>
        {
            if (sessions.UserOf(request) == null) return StandIns.Error(401, "not signed in");
            if (store.Find<CatalogEntry>(catalog, uid) == null) return StandIns.Error(404, $"{catalog} {uid} not found");
            var info = store.Assets(uid).Find(a => a.AssetPath == assetpath);
            return info != null ? StandIns.Reply(info) : StandIns.Error(404, $"asset {assetpath} not found in {uid}");
        });

        // allocate, then the client writes the bytes at the store path, then save; or delete.
        server.MapPost("manifest/v1/{catalog}/{uid}/asset", async (HttpRequest request, string catalog, string uid, string? grant) =>
        {
            var user = sessions.UserOf(request);
            if (user == null) return StandIns.Error(401, "not signed in");
            var entry = store.Find<CatalogEntry>(catalog, uid);
            if (entry == null) return StandIns.Error(404, $"{catalog} {uid} not found");
            if (!MayWrite(user, entry, catalog, grant, "rw")) return StandIns.Error(403, $"no write access to {catalog} {uid}");
            var body = await StandIns.ReadBody<AssetSaveRequest>(request);
            if (body == null || !store.IsAssetPath(uid, body.AssetPath)) return StandIns.Error(400, "no asset path");
            return body.Operation switch
            {
                AssetOperations.Allocate => StandIns.Reply(store.Allocate(uid, body.AssetPath)),
                AssetOperations.Save => store.Save(uid, body.AssetPath, body.Version) is { } saved ? StandIns.Reply(saved)
                    : StandIns.Error(409, $"version {body.Version} of {body.AssetPath} is stale or was never allocated"),
                AssetOperations.Delete => store.Delete(uid, body.AssetPath) is { } deleted ? StandIns.Reply(deleted)
                    : StandIns.Error(404, $"asset {body.AssetPath} not found in {uid}"),
                _ => StandIns.Error(400, $"unknown operation {body.Operation}"),
            };
        });
    }

    private static void MapCatalog<T, TCriteria>(RouteGroupBuilder server, ProjectStore store, Sessions sessions,
        Func<StandInUser, CatalogEntry, string, string?, string, bool> mayWrite, string catalog, Func<TCriteria, T, bool> matches)
        where T : CatalogEntry, new() where TCriteria : CatalogSearchCriteria
    {
        // Newest first; the cursor is the uid the next page continues after.
        server.MapGet($"catalog/v1/{catalog}", (HttpRequest request, int? pageSize, string? cursor) =>
            sessions.UserOf(request) == null ? StandIns.Error(401, "not signed in")
                : Page(Sorted(store.All<T>(catalog), "last_modified_at", "desc"), pageSize ?? 20, cursor));

        server.MapPost($"catalog/v1/{catalog}/search", async (HttpRequest request) =>
        {
            if (sessions.UserOf(request) == null) return StandIns.Error(401, "not signed in");
            var criteria = await StandIns.ReadBody<TCriteria>(request);
            if (criteria == null) return StandIns.Error(400, "no search criteria");
            var found = criteria.AddSearchCriteria(store.All<T>(catalog).AsQueryable()).Where(e => matches(criteria, e));
            return Page(Sorted(found, criteria.SortBy, criteria.SortDirection), criteria.PageSize, criteria.Cursor);
        });

        server.MapGet($"catalog/v1/{catalog}/uid/{{uid}}", (HttpRequest request, string uid) =>
        {
            if (sessions.UserOf(request) == null) return StandIns.Error(401, "not signed in");
            var entry = store.Find<T>(catalog, uid);
            return entry != null ? StandIns.Reply(entry) : StandIns.Error(404, $"{catalog} {uid} not found");
        });

        server.MapDelete($"catalog/v1/{catalog}/uid/{{uid}}", (HttpRequest request, string uid) =>
        {
            var user = sessions.UserOf(request);
            if (user == null) return StandIns.Error(401, "not signed in");
            var entry = store.Find<T>(catalog, uid);
            if (entry == null) return StandIns.Error(404, $"{catalog} {uid} not found");
            if (entry.CreatedByUid != user.Uid) return StandIns.Error(403, $"{catalog} {uid} is not yours");
            store.Remove(uid);
            return StandIns.Reply<object>(null);
        });

        // The new entry is the caller's, under the preset uid or a new one after the prefix.
        server.MapPost($"catalog/v1/{catalog}/new", async (HttpRequest request) =>
        {
            var user = sessions.UserOf(request);
            if (user == null) return StandIns.Error(401, "not signed in");
            var body = await StandIns.ReadBody<CatalogCreateRequest<T>>(request);
            if (body?.Entry == null) return StandIns.Error(400, "no entry");
            var uid = body.PresetUid ?? string.Join("-", new[] { body.UidPrefix, Guid.NewGuid().ToString("N") }.Where(s => !string.IsNullOrEmpty(s)));
            if (uid.IndexOfAny(['/', '\\']) >= 0 || uid is "." or ".." || Directory.Exists(Path.Combine(store.Root, uid)))
                return StandIns.Error(409, $"uid {uid} is taken");
            store.Create(uid, new ProjectMetadata
            {
                Name = body.Entry.Name,
                Owner = user.Username,
                Description = body.Entry.Description ?? "",
                Catalog = catalog,
                DataType = (body.Entry as AppData)?.DataType ?? "",
                ProjectUid = (body.Entry as ImageCollection)?.ProjectUid ?? "",
            });
            return StandIns.Reply(store.Find<T>(catalog, uid));
        });

        // Read tokens for any signed-in user; the write levels as the asset calls allow them.
        server.MapPost($"catalog/v1/{catalog}/tokens", async (HttpRequest request) =>
        {
            var user = sessions.UserOf(request);
            if (user == null) return StandIns.Error(401, "not signed in");
            var body = await StandIns.ReadBody<CatalogAssetTokenBatchRequest>(request);
            if (body == null) return StandIns.Error(400, "no token request");
            var results = body.Items.Select(item =>
            {
                var result = new CatalogAssetTokenResult { Uid = item.Uid, AccessLevel = item.AccessLevel };
                var entry = store.Find<T>(catalog, item.Uid);
                if (entry == null)
                    (result.ErrorCode, result.ErrorMessage) = (404, $"{catalog} {item.Uid} not found");
                else if (item.AccessLevel != "ro" && !mayWrite(user, entry, catalog, item.Grant, item.AccessLevel))
                    (result.ErrorCode, result.ErrorMessage) = (403, $"no {item.AccessLevel} access to {catalog} {item.Uid}");
                else
                    result.Token = new CatalogAssetToken
                    {
                        AccessLevel = item.AccessLevel,
                        StoreFolder = entry.StoreFolder,
                        AssetToken = Sessions.NewToken(),
                        ValidUntil = Sessions.Now() + AssetTokenSeconds,
                    };
                return result;
            }).ToList();
            return StandIns.Reply(new CatalogAssetTokenBatchResponse { Results = results });
        });
    }

    /// <summary>By name, creation or last change, then uid; reversed for "desc".</summary>
    private static List<T> Sorted<T>(IEnumerable<T> entries, string sortBy, string direction) where T : CatalogEntry
    {
        var sorted = (sortBy switch
        {
            "created_at" => entries.OrderBy(e => e.CreatedAt),
            "last_modified_at" => entries.OrderBy(e => e.LastModifiedAt),
            _ => entries.OrderBy(e => e.Name, StringComparer.Ordinal),
        }).ThenBy(e => e.Uid, StringComparer.Ordinal).ToList();
        if (direction == "desc") sorted.Reverse();
        return sorted;
    }

    private static IResult Page<T>(List<T> all, int pageSize, string? cursor) where T : CatalogEntry
    {
        var start = 0;
        if (!string.IsNullOrEmpty(cursor))
        {
            start = all.FindIndex(p => p.Uid == cursor) + 1;
            if (start == 0) return StandIns.Error(400, $"unknown cursor {cursor}");
        }
        var page = all.Skip(start).Take(Math.Clamp(pageSize, 1, MaxPageSize)).ToList();
        var more = start + page.Count < all.Count;
        return StandIns.Reply(new CursorPagedList<T> { Items = page, NextCursor = more ? page[^1].Uid : "" });
    }
}
