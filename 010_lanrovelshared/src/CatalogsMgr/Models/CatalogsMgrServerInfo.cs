using Newtonsoft.Json;

namespace lanrovel.shared.CatalogsMgr.Models
{
  /// <summary>
  /// Version and build information for the CatalogsMgr server.
  /// </summary>
  public class CatalogsMgrServerInfo
  {
    /// <summary>
    /// Build metadata returned by the server; all strings default to empty.
    /// </summary>
    [JsonProperty(Order = 1)]
    public string Version { get; set; } = "";

    [JsonProperty(Order = 2)]
    public string ReleaseNotes { get; set; } = "";

    [JsonProperty(Order = 3)]
    public string GitCommit { get; set; } = "";

    [JsonProperty(Order = 4)]
    public string BuildDate { get; set; } = "";

    /// <summary>Type of the asset store activated (e.g. "FileAssetStore", "S3AssetStore") - configuration info, on purpose.</summary>
    [JsonProperty(Order = 5)]
    public string AssetStoreType { get; set; } = "";

    /// <summary>Root folder of the local file asset store, empty when not a file store - configuration info, on purpose.</summary>
    [JsonProperty(Order = 6)]
    public string AssetStoreRootFolder { get; set; } = "";

    /// <summary>Root URL of the S3 asset store, empty when not an S3 store - configuration info, on purpose.</summary>
    [JsonProperty(Order = 7)]
    public string AssetStoreS3RootUrl { get; set; } = "";

    /// <summary>Tells the caller if the admin kill endpoint is enabled.</summary>
    [JsonProperty("kill_enabled", Order = 9)]
    public bool KillEnabled { get; set; }

    /// <summary>Expiration timestamp (Unix seconds). Default: 8 hours from generation.</summary>
    [JsonProperty("valid_until", Order = 8)]
    public long ValidUntil { get; set; } = DateTimeOffset.UtcNow.ToUnixTimeSeconds() + 28_800;
  }
}
