/*
 * Maps catalog type names to behaviour flags, ignoring case; Of returns None for types not in the
 * table, and each helper tests one flag of Of's result.
 */
namespace lanrovel.shared.CatalogsMgr.Models
{
  /// <summary>
  /// The behaviour of a catalog
  /// </summary>
  [Flags]
  public enum CatalogBehaviourFlags
  {
    None = 0,
    /// <summary>
    /// Each flag is a distinct bit, so flags combine with |; PublicRead|UnversionedPath has the
    /// value 3.
    /// </summary>
    PublicRead = 1 << 0,
    UnversionedPath = 1 << 1,
    PublicFiles = 1 << 2,
  }

  public static class CatalogBehaviour
  {
    /// <summary>
    /// Only gamecards and projects are listed; Of("GAMECARDS") still finds gamecards because of
    /// OrdinalIgnoreCase.
    /// </summary>
    private static readonly Dictionary<string, CatalogBehaviourFlags> ByCatalogType =
      new(StringComparer.OrdinalIgnoreCase)
      {
        [CatalogTypes.GameCards] = CatalogBehaviourFlags.PublicRead | CatalogBehaviourFlags.UnversionedPath,
        [CatalogTypes.GameProjects] = CatalogBehaviourFlags.PublicFiles,
      };

    public static CatalogBehaviourFlags Of(string catalogType)
    {
      // A null catalogType makes TryGetValue throw ArgumentNullException.
      return ByCatalogType.TryGetValue(catalogType, out var flags) ? flags : CatalogBehaviourFlags.None;
    }

    public static bool IsPublicRead(string catalogType)
    {
      return Of(catalogType).HasFlag(CatalogBehaviourFlags.PublicRead);
    }

    public static bool IsUnversionedPath(string catalogType)
    {
      return Of(catalogType).HasFlag(CatalogBehaviourFlags.UnversionedPath);
    }

    public static bool HasPublicFiles(string catalogType)
    {
      return Of(catalogType).HasFlag(CatalogBehaviourFlags.PublicFiles);
    }
  }
}
