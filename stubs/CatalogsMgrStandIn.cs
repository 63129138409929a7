// Stand-in for the catalogs manager (CatalogsMgr), not the real server: serverinfo, the project
// catalog (list with paging, entry), the project's manifest and its asset tokens, as 002's
// CatalogConfigHelper, CatalogsApiImpl and GrantsAndTokensMgr call them. The projects are the
// sub-folders of a folder, one per project uid; the asset store is of type `local`, rooted at that
// folder, so the client reads each file's bytes straight from it.
using lanrovel.shared.CatalogsMgr;
using lanrovel.shared.CatalogsMgr.Models;
using lanrovel.shared.ClientServer;
using lanrovel.shared.ClientServer.Common;

namespace lanrovel.stubs;

/// <summary>The optional <c>project.json</c> of a project folder; it is no asset of the project.</summary>
public sealed class ProjectMetadata
{
    public string Name { get; set; } = "";
    /// <summary>The owner's username (a user of the users file).</summary>
    public string Owner { get; set; } = "";
    public string Description { get; set; } = "";
}

/// <summary>The projects: each sub-folder of the root is one, named by its uid.</summary>
public sealed class ProjectStore(string root, IReadOnlyList<StandInUser> users)
{
    public const string MetadataFile = "project.json";

    public string Root { get; } = Path.GetFullPath(root);

    public IEnumerable<GameProject> All() =>
        Directory.EnumerateDirectories(Root).Select(d => Entry(Path.GetFileName(d)));

    /// <summary>The project of that uid, or null when the root holds no such folder.</summary>
    public GameProject? Find(string uid) =>
        uid != "" && uid.IndexOfAny(['/', '\\']) < 0 && uid != "." && uid != ".." && Directory.Exists(Path.Combine(Root, uid))
            ? Entry(uid) : null;

    /// <summary>The project's files (all but its metadata), by ordinal path.</summary>
    public List<AssetInfo> Assets(string uid)
    {
        var folder = Path.Combine(Root, uid);
        return Directory.EnumerateFiles(folder, "*", SearchOption.AllDirectories)
            .Select(f => (Path: Path.GetRelativePath(folder, f).Replace('\\', '/'), File: new FileInfo(f)))
            .Where(f => f.Path != MetadataFile)
            .OrderBy(f => f.Path, StringComparer.Ordinal)
            .Select(f => new AssetInfo
            {
                AssetPath = f.Path,
                StorePath = uid + "/" + f.Path,
                Version = 1,
                LastModified = new DateTimeOffset(f.File.LastWriteTimeUtc).ToUnixTimeSeconds(),
            })
            .ToList();
    }

    private GameProject Entry(string uid)
    {
        var folder = Path.Combine(Root, uid);
        var metadataFile = Path.Combine(folder, MetadataFile);
        var metadata = File.Exists(metadataFile)
            ? SnakeSerializer.Deserialize<ProjectMetadata>(File.ReadAllText(metadataFile)) ?? new ProjectMetadata()
            : new ProjectMetadata();
        var owner = users.FirstOrDefault(u => u.Username == metadata.Owner);
        var assets = Assets(uid);
        var created = new DateTimeOffset(Directory.GetCreationTimeUtc(folder)).ToUnixTimeSeconds();
        var modified = assets.Count > 0 ? assets.Max(a => a.LastModified) : created;
        return new GameProject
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
    }
}

internal static class CatalogsMgrStandIn
{
    private const int MaxPageSize = 100;
    private const int AssetTokenSeconds = 900;

    public static void Map(RouteGroupBuilder server, ProjectStore projects, Sessions sessions)
    {
        server.MapGet("serverinfo", () => StandIns.Reply(new CatalogsMgrServerInfo
        {
            Version = "stand-in",
            AssetStoreType = "local",
            AssetStoreRootFolder = projects.Root,
        }));

        // Newest first; the cursor is the uid the next page continues after.
        server.MapGet("catalog/v1/projects", (HttpRequest request, int? pageSize, string? cursor) =>
        {
            if (sessions.UserOf(request) == null) return StandIns.Error(401, "not signed in");
            var all = projects.All().OrderByDescending(p => p.LastModifiedAt).ThenBy(p => p.Uid, StringComparer.Ordinal).ToList();
            var start = 0;
            if (!string.IsNullOrEmpty(cursor))
            {
                start = all.FindIndex(p => p.Uid == cursor) + 1;
                if (start == 0) return StandIns.Error(400, $"unknown cursor {cursor}");
            }
            var page = all.Skip(start).Take(Math.Clamp(pageSize ?? 20, 1, MaxPageSize)).ToList();
            var more = start + page.Count < all.Count;
            return StandIns.Reply(new CursorPagedList<GameProject> { Items = page, NextCursor = more ? page[^1].Uid : "" });
        });

        server.MapGet("catalog/v1/projects/uid/{uid}", (HttpRequest request, string uid) =>
        {
            if (sessions.UserOf(request) == null) return StandIns.Error(401, "not signed in");
            var project = projects.Find(uid);
            return project != null ? StandIns.Reply(project) : StandIns.Error(404, $"project {uid} not found");
        });

        server.MapGet("manifest/v1/projects/{uid}/collection", (HttpRequest request, string uid) =>
        {
            if (sessions.UserOf(request) == null) return StandIns.Error(401, "not signed in");
            var project = projects.Find(uid);
            if (project == null) return StandIns.Error(404, $"project {uid} not found");
            return StandIns.Reply(new CatalogManifest
            {
                Version = 1,
                LastModifiedAt = project.LastModifiedAt,
                OwnAssets = projects.Assets(uid),
            });
        });

        // Read tokens for any signed-in user; write levels for the project's owner only.
        server.MapPost("catalog/v1/projects/tokens", async (HttpRequest request) =>
        {
            var user = sessions.UserOf(request);
            if (user == null) return StandIns.Error(401, "not signed in");
            var body = await StandIns.ReadBody<CatalogAssetTokenBatchRequest>(request);
            if (body == null) return StandIns.Error(400, "no token request");
            var results = body.Items.Select(item =>
            {
                var result = new CatalogAssetTokenResult { Uid = item.Uid, AccessLevel = item.AccessLevel };
                var project = projects.Find(item.Uid);
                if (project == null)
                    (result.ErrorCode, result.ErrorMessage) = (404, $"project {item.Uid} not found");
                else if (item.AccessLevel != "ro" && project.CreatedByUid != user.Uid)
                    (result.ErrorCode, result.ErrorMessage) = (403, $"no {item.AccessLevel} access to project {item.Uid}");
                else
                    result.Token = new CatalogAssetToken
                    {
                        AccessLevel = item.AccessLevel,
                        StoreFolder = project.StoreFolder,
                        AssetToken = Sessions.NewToken(),
                        ValidUntil = Sessions.Now() + AssetTokenSeconds,
                    };
                return result;
            }).ToList();
            return StandIns.Reply(new CatalogAssetTokenBatchResponse { Results = results });
        });
    }
}
