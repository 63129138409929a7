/*
 * Pairs a table seed with its turn list under the explicit JSON names seed and turns.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace lanrovel.shared.ClientServer.Models;

public class ReplayData
{
    [JsonProperty("seed")] public ulong Seed { get; set; }
    [JsonProperty("turns")] public List<GameTurn> Turns { get; set; } = new();
}
