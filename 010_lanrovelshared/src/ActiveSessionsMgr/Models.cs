/*
 * Request and response bodies for claiming, polling and releasing an active session, each keyed by
 * an instance uid and serialized by Newtonsoft.Json under snake_case names in a fixed order.
 * ActiveSessionStatus holds the status strings used in these exchanges. Optional fields such as
 * ver and pending_flags are left out of the JSON when null.
 */
using Newtonsoft.Json;

namespace lanrovel.shared.ActiveSessionsMgr;

public class ClaimRequest
{
    [JsonProperty("instance_uid", Order = 1)]
    public string InstanceUid { get; set; } = "";
}

public class ClaimResponse
{
    [JsonProperty("status", Order = 1)]
    public string Status { get; set; } = "";
    [JsonProperty("confirmation_timeout_ms", Order = 2)]
    public int ConfirmationTimeoutMs { get; set; }
    [JsonProperty("ver", Order = 3, NullValueHandling = NullValueHandling.Ignore)]
    public string? Ver { get; set; }
}

public static class ActiveSessionStatus
{
    public const string ConfirmedActive = "confirmed_active";
    public const string PendingActive = "pending_active";
    public const string Superseded = "superseded";
    public const string Expired = "expired";
}

public class PollRequest
{
    [JsonProperty("instance_uid", Order = 1)]
    public string InstanceUid { get; set; } = "";
}

public class PollResponse
{
    [JsonProperty("status", Order = 1)]
    public string Status { get; set; } = "";
    /// <summary>
    /// Because nulls are ignored, a missing pending_flags key and an empty array are different on
    /// the wire.
    /// </summary>
    [JsonProperty("pending_flags", Order = 2, NullValueHandling = NullValueHandling.Ignore)]
    public string[]? PendingFlags { get; set; } 
    [JsonProperty("ver", Order = 3, NullValueHandling = NullValueHandling.Ignore)]
    public string? Ver { get; set; }
}

public class ReleaseRequest
{
    [JsonProperty("instance_uid", Order = 1)]
    public string InstanceUid { get; set; } = "";
}
