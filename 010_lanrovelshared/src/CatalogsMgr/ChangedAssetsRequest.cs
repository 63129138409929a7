using System.ComponentModel.DataAnnotations;

namespace lanrovel.shared.CatalogsMgr
{
  /// <summary>
  /// Keyed by a string per catalog; each value lists the asset paths and versions the caller
  /// already holds.
  /// </summary>
  public class ChangedAssetsRequest
  {
    public IDictionary<string, ICollection<AssetAndVersion>> AssetsAndVersions { get; set; } = new Dictionary<string, ICollection<AssetAndVersion>>();

  }

  public class AssetAndVersion
  {
    /// <summary>
    /// Paired with Version so the server can tell which assets changed since the caller last
    /// synced.
    /// </summary>
    public string AssetPath { get; set; } = "";
    public int Version { get; set; }
  }

  /// <summary>
  /// Request model for REST-based incremental catalog synchronization.
  /// Each item in AllCatalogAssetsAndVersions represents a list of assets and versions for a specific user catalog.
  /// CatalogGrantTokens provides grant tokens for catalogs that the user doesn't own but has RO/RW access to.
  /// The server will evaluate catalogs and respond with only those that have changes.
  /// </summary>
  public class RestChangedAssetsRequest
  {
    /// <summary>
    /// Collection of catalogs with their assets and versions to check for changes.
    /// </summary>
    public List<CatalogAssetsAndVersion> CatalogAssetsAndVersions { get; set; } = new List<CatalogAssetsAndVersion>();

    /// <summary>
    /// Collection of grant tokens for catalogs that the user cannot create/own but has RO/RW access to.
    /// This provides authorization for accessing these specific catalogs.
    /// </summary>
    public List<CatalogGrantToken> CatalogGrantTokens { get; set; } = new List<CatalogGrantToken>();
  }

  /// <summary>
  /// Represents a catalog UID associated with its assets and versions.
  /// </summary>
  public class CatalogAssetsAndVersion
  {

    /// <summary>
    /// Identifies which catalog this asset list belongs to; defaults to empty when omitted.
    /// </summary>
    public string CatalogUid { get; set; } = "";

    /// <summary>
    /// list of assets and versions in this catalog.
    /// </summary>
    public List<AssetAndVersion> AssetsAndVersions { get; set; } = new List<AssetAndVersion>();
  }

  /// <summary>
  /// Represents a grant token for accessing a specific catalog.
  /// Used when the user doesn't own the catalog but has RO/RW access to it.
  /// </summary>
  public class CatalogGrantToken
  {
    /// <summary>
    /// One token per catalog UID; the token applies only to the catalog named here.
    /// </summary>
    public string CatalogUid { get; set; } = "";
    public string GrantToken { get; set; } = "";
  }
}
