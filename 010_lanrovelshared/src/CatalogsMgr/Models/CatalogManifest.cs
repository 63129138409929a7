using Newtonsoft.Json;
using lanrovel.shared.ClientServer;
using lanrovel.shared.ClientServer.Common;

namespace lanrovel.shared.CatalogsMgr.Models
{
  /// <summary>
  /// Represents an asset manifest for tracking all assets in a catalog entry.
  /// Allows clients to sync without downloading, uploading, or deleting unchanged assets.
  /// </summary>
  public class CatalogManifest
  {
    /// <summary>
    /// Version of the manifest structure. For future compatibility.
    /// </summary>
    [JsonProperty(Order = 1)]
    internal int V { get; set; } = 1;

    /// <summary>
    /// Version of the catalog entry when the manifest was last modified.
    /// </summary>
    [JsonProperty(Order = 2)]
    public int Version { get; set; } = 0;

    /// <summary>
    /// The timestamp of the last modification of assets or manifest itself.
    /// </summary>
    [JsonProperty(Order = 3)]
    public long LastModifiedAt { get; set; } = DateTimeOffset.UtcNow.ToUnixTimeSeconds();

    /// <summary>
    /// List of all catalog assets in the manifest (internal allocations).
    /// This tracks all asset files belonging to the catalog entry.
    /// </summary>
    [JsonProperty(Order = 4)]
    public List<AssetInfo> OwnAssets { get; set; } = new List<AssetInfo>();

    /// <summary>
    /// List of all catalog asset references in the manifest.
    /// Assets can reference other assets from the same or different catalogs.
    /// </summary>
    [JsonProperty(Order = 5)]
    public List<ReferencedAssetInfo> ReferencedAssets { get; set; } = new List<ReferencedAssetInfo>();

    /// <summary>
    /// Deserializes a manifest from a JSON string.
    /// </summary>
    /// <param name="manifest">The JSON string representation of the manifest.</param>
    /// <returns>The deserialized manifest, or a default instance if manifest is null.</returns>
    /// <exception cref="ApiException">Thrown when deserialization fails.</exception>
    public static CatalogManifest DeserializeCatalogManifest(string manifest)
    {
      // Null gives an empty manifest, but an empty string goes to the deserializer and may throw.
      if (manifest == null)
        return new CatalogManifest();
      try
      {
        // A JSON "null" deserializes to null and is replaced by an empty manifest.
        return SnakeSerializer.Deserialize<CatalogManifest>(manifest) ?? new CatalogManifest();
      }
      catch (Exception)
      {
        // Only the first 100 characters go into the error text, keeping large manifests out of
        // messages. Example: a 250-character value shows 100 characters plus "...".
        string truncatedManifest = manifest.Length > 100
          ? manifest.Substring(0, 100) + "..."
          : manifest;
        // Reported as HTTP 400; despite the message wording, no empty manifest is returned on this
        // path.
        throw new ApiException(400,
          $"Failed to deserialize CatalogManifest from database. Using empty CatalogManifest instead. Raw value: {truncatedManifest}");
      }
    }

    /// <summary>
    /// Serializes the manifest to a JSON string.
    /// </summary>
    /// <returns>The JSON string representation of the manifest.</returns>
    public string Serialize()
    {
      // Uses the same snake-case serializer as the deserializer so round trips match.
      return SnakeSerializer.Serialize(this);
    }
  }
}
