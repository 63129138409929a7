using System.IO.Compression;
using DORROVAN.Shared.Data;
using lanrovel.client.CatalogsMgr;
using lanrovel.shared.CatalogsMgr.Models;
using Microsoft.Extensions.Logging;

namespace lanrovel.lib.BotRunner;

/// <summary>The server's project catalog, opened outside a game, so --project can
/// name a project by its uid without the file system.</summary>
public sealed class ProjectCatalog : IDisposable
{
  private readonly ICatalogsMgrApi _api;
  private readonly ICatalogApi<GameProject> _projects;
  private readonly ILogger _logger;

  private ProjectCatalog(ICatalogsMgrApi api, ICatalogApi<GameProject> projects, ILogger logger)
  {
    _api = api;
    _projects = projects;
    _logger = logger;
  }

  /// <summary>Open catalogsMgr's project catalog — syncs the server's assetConfig so
  /// the downloads route where the server says.</summary>
  public static async Task<ProjectCatalog> OpenAsync(
      string catalogsMgrUrl, lanrovel.client.Network.ILogin login, ILoggerFactory loggerFactory)
  {
    var config = new CatalogsMgrConfig
    {
      CatalogsMgrEndpoint = catalogsMgrUrl,
      AssetStoreType = "server-defined",
    };
    // The asset config is synced before the API is created, so the factory reads the server's
    // routing rather than the local default.
    await CatalogConfigHelper.Instance.SetAssetConfigFromServer(config);

    var api = CatalogsMgrApiFactory.Create(loggerFactory, config, login);
    // The API is owned here until the catalog takes it; if opening the projects catalog throws, it
    // is disposed so nothing leaks.
    try
    {
      var projects = api.GetCatalog<GameProject>("projects");
      return new ProjectCatalog(api, projects, loggerFactory.CreateLogger<ProjectCatalog>());
    }
    catch
    {
      api.Dispose();
      throw;
    }
  }

  /// <summary>Every project in the catalog.</summary>
  public IAsyncEnumerable<GameProject> ListAsync()
      => CatalogPaging.AllEntries<GameProject>(_projects, testEntries: false);

  /// <summary>Open a package from its manifest, streaming each asset on demand.</summary>
  public async Task<CatalogProject> OpenProjectAsync(string projectUid)
  {
    // The entry is fetched first only for its name; an unknown uid fails here before the manifest
    // is read.
    var entry = await _projects.GetByUid(projectUid);

    var assets = _projects.GetAssetsApi();
    var manifest = await assets.GetAssetsCollection(projectUid);
    // A failed asset read is logged as a warning rather than thrown, so one bad asset does not
    // stop the project from opening.
    var source = new CatalogProjectAssetSource(
        assets, projectUid, manifest, onReadFailure: (asset, ex) =>
            _logger.LogWarning(
                "Could not read '{AssetPath}' v{Version} of project {Uid}: {Message}",
                asset.AssetPath, asset.Version, projectUid, ex.Message));
    return new CatalogProject(source, entry.Name);
  }

  /// <summary>Download a project's whole package — its zip — and extract it into the
  /// folder. Returns the project's name and the paths written, relative to the folder,
  /// ordinal-sorted.</summary>
  public async Task<(string Name, IReadOnlyList<string> Files)> ExportAsync(string projectUid, string folder)
  {
    // Checked before the download so a non-empty folder fails fast, without fetching the zip.
    CheckExportFolder(folder);
    var entry = await _projects.GetByUid(projectUid);

    using var zip = new MemoryStream();
    await _projects.GetAssetsApi().ExportAssetsToZip(projectUid, zip);
    // The export leaves the stream at its end; the archive reader needs it rewound to find the
    // entries.
    zip.Position = 0;
    using var archive = new System.IO.Compression.ZipArchive(zip, System.IO.Compression.ZipArchiveMode.Read);
    Directory.CreateDirectory(folder);
    archive.ExtractToDirectory(folder);

    // The listing comes from the archive entries, not from the folder on disk, so only files from
    // this package are reported.
    var files = archive.Entries
        .Where(e => e.Name.Length > 0)                  // directory entries carry no name
        .Select(e => e.FullName).Order(StringComparer.Ordinal).ToList();
    return (entry.Name, files);
  }

  /// <summary>Fail before any download if the folder already holds files — an export
  /// must not mix two projects in one folder.</summary>
  public static void CheckExportFolder(string folder)
  {
    // A missing folder counts as empty; any entry, file or subfolder, makes it non-empty.
    if (Directory.Exists(folder) && Directory.EnumerateFileSystemEntries(folder).Any())
    {
      throw new IOException("'" + folder + "' is not empty: export into a new or empty folder.");
    }
  }

  public void Dispose()
  {
    // The projects catalog is disposed before the API it was obtained from.
    _projects.Dispose();
    _api.Dispose();
  }
}

/// <summary>An open project: its runnable asset source and the project's catalog name.</summary>
public sealed record CatalogProject(CatalogProjectAssetSource Source, string Name);
