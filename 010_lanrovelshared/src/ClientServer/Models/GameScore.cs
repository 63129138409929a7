/*
 * One player's final result: podium place, a numeric score and a free-form score string,
 * serialized in declared order.
 */
using Newtonsoft.Json;

namespace lanrovel.shared.ClientServer.Models;

public class GameScore : IGameScore
{
    [JsonProperty(Order = 1)] public string PlayerUid { get; set; } = "";
    [JsonProperty(Order = 2)] public int Podium { get; set; }
    [JsonProperty(Order = 3)] public int NumericScore { get; set; }
    [JsonProperty(Order = 4)] public string ScoreData { get; set; } = "";
}
