/*
 * Describes a game table: its identity, settings, lifecycle timestamps, capability flags and
 * embedded GameState, serialized in a fixed property order. GetSealedInvariants turns the settings
 * that define the table into one snake_case string. It leaves out status, start, end and update
 * times, game state and the seal fields, so these can change without altering that string.
 * HasCapability and IsChained derive flags from the capabilities map and ParentUid.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using lanrovel.shared.ClientServer.Common;

namespace lanrovel.shared.ClientServer.Models;

public class GameTable : ISealable
{
    [JsonProperty(Order = 1)] public string Uid { get; set; } = "";
    [JsonProperty(Order = 2)] public string GameUid { get; set; } = "";
    [JsonProperty(Order = 3)] public int VariantId { get; set; }
    [JsonProperty(Order = 4)] public string Name { get; set; }
    [JsonProperty(Order = 5)] public string Status { get; set; } = $"{StatusType.Created}";
    [JsonProperty(Order = 6)] public string RunnerId { get; set; } = "";
    [JsonProperty(Order = 7)] public string TablePath { get; set; } = "";

    [JsonProperty(Order = 8)]
    public long? CreatedAt { get; set; } = DateTimeOffset.UtcNow.ToUnixTimeSeconds();

    [JsonProperty(Order = 9)] public long? StartedAt { get; set; }
    [JsonProperty(Order = 10)] public long? EndedAt { get; set; }
    [JsonProperty(Order = 11)] public string CreatorId { get; set; } = "";
    [JsonProperty(Order = 12)] public int NbPlayers { get; set; } = 2;

    /// <summary>
    /// Order 32 puts this last in serialized output, even though it is declared among the early
    /// fields.
    /// </summary>
    [JsonProperty("updated_at", Order = 32)]
    public long? UpdatedAt { get; set; }

    [JsonProperty(Order = 13)] public bool Ranked { get; set; }
    [JsonProperty(Order = 14)] public int FirstPlayer { get; set; }
    [JsonProperty(Order = 15)] public int MinKarma { get; set; } = 50;
    [JsonProperty(Order = 16)] public int PlayerClock { get; set; } = 1800;
    [JsonProperty(Order = 17)] public bool BotSwap { get; set; } = true;
    [JsonProperty(Order = 18)] public string Privacy { get; set; } = "public";
    [JsonProperty(Order = 19)] public string AccessControl { get; set; }
    [JsonProperty(Order = 20)] public object Options { get; set; }
    /// <summary>
    /// SeedStr repeats this value under seed_str as an invariant-culture decimal string.
    /// </summary>
    [JsonProperty(Order = 21)] public ulong Seed { get; set; }

    [JsonProperty("seed_str", Order = 28)]
    public string SeedStr => Seed.ToString(CultureInfo.InvariantCulture);

    [JsonProperty(Order = 22)]
    public SortedDictionary<string, string> Capabilities { get; set; } = new();

    [JsonProperty(Order = 23)] public GameState GameState { get; set; } = new();

    [JsonProperty(Order = 24)] public string SealKeyId { get; set; }
    [JsonProperty(Order = 25)] public string Seal { get; set; }
    /// <summary>
    /// One hour (3600 seconds) past construction time, in Unix seconds.
    /// </summary>
    [JsonProperty(Order = 26)] public long SealValidUntil { get; set; } = DateTimeOffset.UtcNow.ToUnixTimeSeconds() + 3600 * 1;
    [JsonProperty("test_entry", Order = 27)] public bool TestEntry { get; set; } = false;

    [JsonProperty("playfield_name", Order = 29)] public string PlayfieldName { get; set; } = "";
    [JsonProperty("playfield_uid", Order = 30)] public string PlayfieldUid { get; set; } = "";

    [JsonProperty("parent_uid", Order = 31)] public string ParentUid { get; set; } = "";

    /// <summary>
    /// A SortedDictionary yields its entries in key order, so {b: "x", a: "1"} gives
    /// {"a":"1","b":"x"}. A null map and an empty map both give {}, so swapping one for the other
    /// leaves the result unchanged.
    /// </summary>
    public string GetSealedInvariants()
    {
        // The capabilities map is serialized compactly with sorted keys; an empty map is "{}".
        var caps = Capabilities == null || Capabilities.Count == 0
            ? "{}"
            : "{" + string.Join(",", Capabilities.Select(kvp => $"\"{kvp.Key}\":\"{kvp.Value}\"")) + "}";

        // The capabilities text goes in as a string member, not as a nested object. Any change to
        // this member list or its names changes the sealed string for every table.
        return SnakeSerializer.Serialize(new
        {
            uid = Uid,
            game_uid = GameUid,
            variant_id = VariantId,
            name = Name,
            runner_id = RunnerId,
            table_path = TablePath,
            created_at = CreatedAt,
            creator_id = CreatorId,
            nb_players = NbPlayers,
            ranked = Ranked,
            first_player = FirstPlayer,
            min_karma = MinKarma,
            bot_swap = BotSwap,
            privacy = Privacy,
            access_control = AccessControl,
            seed = Seed,
            capabilities = caps,
            parent_uid = ParentUid
        });
    }

    /// <summary>
    /// True only for a present, non-null value equal to "true" or "1" ignoring case; "yes", or
    /// "TRUE " with a trailing space, counts as false.
    /// </summary>
    public bool HasCapability(string capabilityName) =>
        Capabilities.ContainsKey(capabilityName) && Capabilities[capabilityName] != null &&
        (Capabilities[capabilityName].ToLower() == "true" || Capabilities[capabilityName].ToLower() == "1");

    /// <summary>
    /// A table counts as chained when ParentUid is neither null nor empty.
    /// </summary>
    [JsonIgnore] public bool IsChained => !string.IsNullOrEmpty(ParentUid);
}
