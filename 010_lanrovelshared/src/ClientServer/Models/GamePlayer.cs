/*
 * Holds one player's seat at a table as a JSON record, with JsonProperty Order fixing the property
 * order in the output. GetSealedInvariants picks out the identity fields (uid, table, user,
 * username, joined-as, index) and serializes them in snake_case. Those are the values the sealed
 * string covers. Status, score, clock and the seal fields themselves can change without altering
 * that string.
 */
using System;
using Newtonsoft.Json;
using lanrovel.shared.ClientServer.Common;

namespace lanrovel.shared.ClientServer.Models;

public class GamePlayer : ISealable
{
    [JsonProperty(Order = 1)] public string Uid { get; set; }

    [JsonProperty(Order = 2)] public string TableUid { get; set; }
    [JsonProperty(Order = 3)] public string PlayerStatus { get; set; } = $"{PlayerStatuses.Created}";
    [JsonProperty(Order = 4)] public long LastStatusChange { get; set; }
    [JsonProperty(Order = 5)] public string UserUid { get; set; }
    [JsonProperty(Order = 6)] public string Username { get; set; } = "";
    [JsonProperty(Order = 7)] public string JoinedAs { get; set; }
    [JsonProperty(Order = 8)] public int Index { get; set; } = 1;
    [JsonProperty(Order = 9)] public int Score { get; set; }
    [JsonProperty(Order = 10)] public int EloDelta { get; set; }
    [JsonProperty(Order = 11)] public int Podium { get; set; }
    [JsonProperty(Order = 12)] public string More { get; set; }
    [JsonProperty(Order = 13)] public int PlayerClock { get; set; }
    [JsonProperty(Order = 14)] public long PlayerClockTs { get; set; }
    [JsonProperty(Order = 15)] public string SealKeyId { get; set; }
    [JsonProperty(Order = 16)] public string Seal { get; set; }
    /// <summary>
    /// Defaults to one hour (3600 seconds) after the object is constructed, in Unix seconds.
    /// </summary>
    [JsonProperty(Order = 17)] public long SealValidUntil { get; set; } = DateTimeOffset.UtcNow.ToUnixTimeSeconds() + 3600;

    [JsonProperty("real_user_uid", Order = 18)]
    public string RealUserUid { get; set; } = ""; // Real user uid of the seated user on behalf of the original player.

    [JsonProperty("real_username", Order = 19)]
    public string RealUsername { get; set; } = ""; // Username of the seated user on behalf of the original player.

    [JsonProperty("bot_stand_in", Order = 21)]
    public bool BotStandIn { get; set; } = false;

    /// <summary>
    /// Order 20 puts this before BotStandIn (Order 21) in serialized output, even though it is
    /// declared after it.
    /// </summary>
    [JsonProperty("bot", Order = 20)] public bool Bot { get; set; } = false;
    /// <summary>
    /// False when RealUserUid is null or empty; JsonIgnore keeps it out of the payload.
    /// </summary>
    [JsonIgnore] public bool HasRealUser => !string.IsNullOrEmpty(RealUserUid);

    public string GetSealedInvariants() =>
        SnakeSerializer.Serialize(new
        {
            uid = Uid,
            table_uid = TableUid,
            user_uid = UserUid,
            username = Username,
            joined_as = JoinedAs,
            index = Index,
        });
}
