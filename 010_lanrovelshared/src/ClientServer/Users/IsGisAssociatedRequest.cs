using Newtonsoft.Json;

namespace lanrovel.shared.ClientServer.Users
{
  /// <summary>
  /// Request: Game server → Users server
  /// Verifies whether a GIS UID is already associated with a LanroVel user account.
  /// </summary>
  public class IsGisAssociatedRequest : ClientRestrictedRequest
  {
    [JsonProperty("client_id", Order = 1)]
    public string ClientId { get; set; } = "";
    [JsonProperty("client_secret", Order = 2)]
    public string ClientSecret { get; set; } = "";
    [JsonProperty("client_timestamp", Order = 3)]
    public long ClientTimestamp { get; set; } = 0;

    /// <summary>
    /// Order 3 is shared with client_timestamp, so the relative order of the two in serialized
    /// output is left to Newtonsoft.Json.
    /// </summary>
    [JsonProperty("gis_uid", Order = 3)]
    public string GisUid { get; set; } = "";       // GIS UID of the user 
  }
}
