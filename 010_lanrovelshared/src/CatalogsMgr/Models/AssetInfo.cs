/*
 * Asset records: AssetInfo describes an asset the catalog stores itself, ReferencedAssetInfo one
 * that points at an asset path in a catalog named by type and uid, and AssetOperation is one log
 * row whose fields cover both kinds, with AssetOperations listing the operation strings.
 */
using Newtonsoft.Json;

namespace lanrovel.shared.CatalogsMgr.Models
{
  /// <summary>
  /// Stores information about an asset in the library folder.
  /// </summary>
  public class AssetInfo
  {
    /// <summary>
    /// There are no JsonProperty names here; CatalogManifest writes these records through
    /// SnakeSerializer, so their JSON names come from that serializer's settings.
    /// </summary>
    public string AssetPath { get; set; } = "";

    public string StorePath { get; set; } = "";

    public int Version { get; set; }

    public long LastModified { get; set; }
  }

  /// <summary>
  /// Has no StorePath; the asset's location is given by RefCatalogType, RefCatalogUid and
  /// RefAssetPath instead.
  /// </summary>
  public class ReferencedAssetInfo
  {
    public string AssetPath { get; set; } = "";

    public string RefCatalogType { get; set; } = "";

    public string RefCatalogUid { get; set; } = "";

    public string RefAssetPath { get; set; } = "";

    public int Version { get; set; }

    public int LockedRefVersion { get; set; }

    public long LastModified { get; set; }
  }

  /// <summary>
  /// Represents a single operation in the asset operation log.
  /// Used by the asset store to track all operations and enable snapshot tracking.
  /// </summary>
  public class AssetOperation
  {
    /// <summary>
    /// Row fields carry explicit snake_case names and Order values 1 to 14, unlike the two record
    /// classes above.
    /// </summary>
    [JsonProperty("id", Order = 1)]
    public long Id { get; set; }

    [JsonProperty("catalog_type", Order = 2)]
    public string CatalogType { get; set; } = "";

    [JsonProperty("catalog_uid", Order = 3)]
    public string CatalogUid { get; set; } = "";

    [JsonProperty("asset_path", Order = 4)]
    public string AssetPath { get; set; } = "";

    [JsonProperty("version", Order = 5)]
    public int Version { get; set; }

    /// <summary>
    /// Expected to hold one of AssetOperations.All; the property itself accepts any string.
    /// </summary>
    [JsonProperty("operation", Order = 6)]
    public string Operation { get; set; } = "";

    [JsonProperty("timestamp", Order = 7)]
    public long Timestamp { get; set; }

    [JsonProperty("author_uid", Order = 8)]
    public string AuthorUid { get; set; } = "";

    /// <summary>
    /// One row type carries both store_path and the ref_* fields, so it can describe own and
    /// referenced assets alike.
    /// </summary>
    [JsonProperty("ref", Order = 9)]
    public bool Ref { get; set; }

    [JsonProperty("store_path", Order = 10)]
    public string StorePath { get; set; } = "";

    [JsonProperty("ref_catalog_type", Order = 11)]
    public string RefCatalogType { get; set; } = "";

    [JsonProperty("ref_catalog_uid", Order = 12)]
    public string RefCatalogUid { get; set; } = "";

    [JsonProperty("ref_asset_path", Order = 13)]
    public string RefAssetPath { get; set; } = "";

    [JsonProperty("ref_version", Order = 14)]
    public int RefVersion { get; set; }
  }

  /// <summary>
  /// Defines the valid operation types for asset operations.
  /// </summary>
  public static class AssetOperations
  {
    public const string Allocate = "allocate";
    public const string Save = "save";
    public const string Delete = "delete";

    /// <summary>
    /// Holds all three constants for membership tests; All.Contains("save") is true but
    /// All.Contains("Save") is false, because the default string comparison is ordinal.
    /// </summary>
    public static readonly string[] All = new[] { Allocate, Save, Delete };
  }
}
