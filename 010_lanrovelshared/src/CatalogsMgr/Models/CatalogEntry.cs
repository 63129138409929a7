using Newtonsoft.Json;

namespace lanrovel.shared.CatalogsMgr.Models
{

  /// <summary>
  /// Base for all catalog entries; Order values 1-17 are taken here, though CardTemplate and
  /// AppData also use 15 for their own field.
  /// </summary>
  public class CatalogEntry : ICatalogEntry
  {

    [JsonProperty("uid", Order = 1)]
    public string Uid { get; set; } = "";

    [JsonProperty("name", Order = 2)]
    public string Name { get; set; }

    [JsonProperty("description", Order = 3)]
    public string Description { get; set; } = "";

    [JsonProperty("thumbnail_url", Order = 4)]
    public string ThumbnailUrl { get; set; } = "";

    [JsonProperty("access_control", Order = 5)]
    public CatalogAccessControl AccessControl { get; set; } = new CatalogAccessControl();

    /// <summary>
    /// Default is the time the object is constructed, in Unix seconds, so deserialized entries
    /// missing the field get the load time.
    /// </summary>
    [JsonProperty("created_at", Order = 6)]
    public long CreatedAt { get; set; } = DateTimeOffset.UtcNow.ToUnixTimeSeconds();

    [JsonProperty("created_by_uid", Order = 7)]
    public string CreatedByUid { get; set; } = "";

    [JsonProperty("created_by_username", Order = 8)]
    public string CreatedByUsername { get; set; } = "";

    /// <summary>
    /// Unlike CreatedByUid this is meant to survive ownership transfer.
    /// </summary>
    [JsonProperty("original_creator_uid", Order = 9)]
    public string OriginalCreatorUid { get; set; } = "";

    [JsonProperty("last_modified_at", Order = 10)]
    public long LastModifiedAt { get; set; } = DateTimeOffset.UtcNow.ToUnixTimeSeconds();

    [JsonProperty("last_modified_by_uid", Order = 11)]
    public string LastModifiedByUid { get; set; } = "";

    [JsonProperty("last_modified_by_username", Order = 12)]
    public string LastModifiedByUsername { get; set; } = "";

    [JsonProperty("store_folder", Order = 13)]
    public string StoreFolder { get; set; } = "";

    /// <summary>
    /// New entries start as "created".
    /// </summary>
    [JsonProperty("entry_status", Order = 14)]
    public string EntryStatus { get; set; } = EntryStatuses.Created;

    [JsonProperty("test_entry", Order = 15)]
    public bool TestEntry { get; set; }

    [JsonProperty("manifest", Order = 16)]
    public CatalogManifest? Manifest { get; set; }

    /// <summary>
    /// Version number the next save is expected to use.
    /// </summary>
    [JsonProperty("next_version", Order = 17)]
    public int NextVersion { get; set; }
  }

  /// <summary>
  /// Invitation data for cross-org catalog access.
  /// Contains imported catalog information to grant access to.
  /// </summary>
  public class CatalogInvitation
  {
    /// <summary>
    /// Catalog entry type: "imagecollections" or "ruleplugins".
    /// </summary>
    [JsonProperty(Order = 1)]
    public string CatalogEntryType { get; set; } = "";

    /// <summary>
    /// Catalog UID of the imported catalog entry.
    /// </summary>
    [JsonProperty(Order = 2)]
    public string CatalogUid { get; set; } = "";

    /// <summary>
    /// Access level to grant: "ro" or "rw".
    /// Maps from imported catalog types "importedimagecollections"/"importedruleplugins".
    /// </summary>
    [JsonProperty(Order = 3)]
    public string AccessLevel { get; set; } = "ro";

    /// <summary>
    /// Expiration timestamp (Unix seconds). Default: 1 hour from creation.
    /// </summary>
    [JsonProperty(Order = 4)]
    public long ValidUntil { get; set; } = DateTimeOffset.UtcNow.ToUnixTimeSeconds() + 3600;
  }
}
