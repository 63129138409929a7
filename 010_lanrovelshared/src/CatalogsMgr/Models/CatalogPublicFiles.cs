namespace lanrovel.shared.CatalogsMgr.Models
{
  /// <summary>
  /// Catalog files that are easy to get - no authentication.
  /// These files can be accessed from clients or even web browsers.
  /// The access is limited to a well-known set of files per catalog type.
  ///
  /// URL schema:
  ///   {root}/{route}/{uid}/{fileName}               get a well-known public file
  ///   {root}/{route}t/{yyyyMMdd}/{uid}/{fileName}   get a well-known test public file
  ///   {root}/l/{route}                              get the list of available catalog uids
  ///   {root}/lt/{yyyyMMdd}/{route}                  get the list of available test catalog uids
  /// </summary>
  public static class CatalogPublicFiles
  {
    /// <summary>Cover image (PNG, 1400x888) - set via UpdateProjectCover.</summary>
    public const string Cover = "cover.png";

    /// <summary>Game description (Json) - set via UpdateProjectGameInfo.</summary>
    public const string GameInfo = "gameinfo.json";

    /// <summary>
    /// Case-insensitive; only game projects have public files.
    /// </summary>
    private static readonly Dictionary<string, string[]> ByCatalogType =
      new(StringComparer.OrdinalIgnoreCase)
      {
        [CatalogTypes.GameProjects] = new[] { Cover, GameInfo },
      };

    /// <summary>
    /// Short URL segment per type; must have an entry for every type in ByCatalogType or the URL
    /// builders throw.
    /// </summary>
    private static readonly Dictionary<string, string> RouteByCatalogType =
      new(StringComparer.OrdinalIgnoreCase)
      {
        [CatalogTypes.GameProjects] = "p",
      };

    /// <summary>
    /// The well-known public files for the given catalog type. Empty if there are none.
    /// </summary>
    public static IReadOnlyList<string> AllowedFor(string catalogType)
    {
      // Null catalogType throws from the lookup.
      return ByCatalogType.TryGetValue(catalogType, out var files) ? files : Array.Empty<string>();
    }

    /// <summary>Checks whether the file name is a well-known public file of the catalog type.</summary>
    public static bool IsAllowed(string catalogType, string fileName)
    {
      // Exact, case-sensitive file name match. The cast works because the stored values are
      // arrays.
      return !string.IsNullOrEmpty(fileName) && Array.IndexOf(AllowedFor(catalogType) as string[] ?? Array.Empty<string>(), fileName) >= 0;
    }

    /// <summary>Short URL route for the catalog type, or null when the type has no public files.</summary>
    public static string? RouteOf(string catalogType)
    {
      return RouteByCatalogType.TryGetValue(catalogType, out var route) ? route : null;
    }

    /// <summary>Full public URL of a well-known file, e.g. {root}/p/{uid}/cover.png.</summary>
    public static string Url(string publicRootUrl, string catalogType, string uid, string fileName)
    {
      var route = RouteOf(catalogType) ?? throw new ArgumentException($"Catalog type '{catalogType}' has no public files", nameof(catalogType));
      return $"{publicRootUrl.TrimEnd('/')}/{route}/{uid}/{fileName}";
    }

    /// <summary>Full public URL of a well-known test file, e.g. {root}/pt/{yyyyMMdd}/{uid}/cover.png.</summary>
    public static string TestUrl(string publicRootUrl, string catalogType, string yyyyMMdd, string uid, string fileName)
    {
      var route = RouteOf(catalogType) ?? throw new ArgumentException($"Catalog type '{catalogType}' has no public files", nameof(catalogType));
      // Test route appends "t" to the normal route, e.g. "p" becomes "pt".
      return $"{publicRootUrl.TrimEnd('/')}/{route}t/{yyyyMMdd}/{uid}/{fileName}";
    }

    /// <summary>Full public URL of the list of available catalog uids, e.g. {root}/l/p.</summary>
    public static string ListUrl(string publicRootUrl, string catalogType)
    {
      var route = RouteOf(catalogType) ?? throw new ArgumentException($"Catalog type '{catalogType}' has no public files", nameof(catalogType));
      return $"{publicRootUrl.TrimEnd('/')}/l/{route}";
    }

    /// <summary>
    /// Full public URL of the list of available test catalog uids, e.g. {root}/lt/{yyyyMMdd}/p.
    /// Test lists are always partitioned by day: pass today's date to get the current list.
    /// </summary>
    public static string TestListUrl(string publicRootUrl, string catalogType, string yyyyMMdd)
    {
      var route = RouteOf(catalogType) ?? throw new ArgumentException($"Catalog type '{catalogType}' has no public files", nameof(catalogType));
      // The date string is not validated; any text is inserted as given.
      return $"{publicRootUrl.TrimEnd('/')}/lt/{yyyyMMdd}/{route}";
    }
  }
}
