using Newtonsoft.Json;

namespace lanrovel.shared.ClientServer.Models;

/**
 * Invitation from an inviter to an invitee to perform an action on a subject.
 */
public class Invitation
{
    /// <summary>
    /// A fresh random id on each construction; deserialization overwrites it when the JSON has Uid.
    /// </summary>
    [JsonProperty(Order = 1)] public string Uid { get; set; } = System.Guid.NewGuid().ToString();

    [JsonProperty(Order = 2)] public string Inviter { get; set; } = "";

    [JsonProperty(Order = 3)] public string Action { get; set; } = "";

    [JsonProperty(Order = 4)] public string Invitee { get; set; } = "";

    // Resource the action targets.
    [JsonProperty(Order = 5)] public string Subject { get; set; } = "";

    /// <summary>
    /// Free-form string; nothing here constrains its format.
    /// </summary>
    [JsonProperty(Order = 6)] public string Grants { get; set; } = "";

    /// <summary>
    /// Defaults to construction time in Unix seconds.
    /// </summary>
    [JsonProperty(Order = 7)] public long CreatedAt { get; set; } = System.DateTimeOffset.UtcNow.ToUnixTimeSeconds();
    [JsonProperty(Order = 8)] public string Status { get; set; } = InvitationStatuses.Pending;
}
