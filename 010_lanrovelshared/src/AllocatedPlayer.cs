using Newtonsoft.Json;

/// <summary>
/// One pre-assigned table seat: the real user who must play there plus the player
/// index, and the username (carried so the server can render a readable table
/// name without a lookup). Shared by the channel-opener flow (join.tb one seat)
/// and bot-staging requests.
/// </summary>
public class AllocatedPlayer
{
    /// <summary>The real user who must play in this seat.</summary>
    [JsonProperty(Order = 1)]
    public string UserUid { get; set; } = "";

    /// <summary>
    /// Username of <see cref="UserUid"/> — carried so the server can render a
    /// readable table name without a lookup. Filled by the requester.
    /// </summary>
    [JsonProperty(Order = 2)]
    public string Username { get; set; } = "";

    /// <summary>Player index of the seat (0-based).</summary>
    [JsonProperty(Order = 3)]
    public int PlayerIndex { get; set; }
}
