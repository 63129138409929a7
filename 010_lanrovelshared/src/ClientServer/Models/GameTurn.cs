/*
 * Records one move in a game's turn log. A nested Builder offers fluent construction, and
 * GameTurnType names the two turn kinds.
 */
using Newtonsoft.Json;

namespace lanrovel.shared.ClientServer.Models;

public class GameTurn : IGameTurn
{
    /// <summary>
    /// Defaults to "ordered", the value of GameTurnType.Ordered.
    /// </summary>
    [JsonProperty(Order = 1)] public string Type { get; set; } = GameTurnType.Ordered;
    [JsonProperty(Order = 2)] public int TurnIndex { get; set; }
    [JsonProperty(Order = 3)] public string PlayerUid { get; set; } = "";
    [JsonProperty(Order = 4)] public object Payload { get; set; }
    [JsonProperty(Order = 5)] public long Timestamp { get; set; }

    // Builder class for GameTurn
    public class Builder
    {
        /// <summary>
        /// Each builder wraps a single GameTurn created up front. Every setter mutates it and Build
        /// returns that same instance, so setters called after Build change the turn already
        /// returned, and repeated Build calls share one object.
        /// </summary>
        private readonly GameTurn _gameTurn = new GameTurn();

        public Builder SetType(string type)
        {
            _gameTurn.Type = type;
            return this;
        }

        public Builder SetTurnIndex(int turnIndex)
        {
            _gameTurn.TurnIndex = turnIndex;
            return this;
        }

        public Builder SetPlayerUid(string playerUid)
        {
            _gameTurn.PlayerUid = playerUid;
            return this;
        }

        public Builder SetPayload(string payload)
        {
            _gameTurn.Payload = payload;
            return this;
        }

        public Builder SetTimestamp(long timestamp)
        {
            _gameTurn.Timestamp = timestamp;
            return this;
        }

        public GameTurn Build()
        {
            return _gameTurn;
        }
    }

    // Static method to get a new builder instance
    public static Builder CreateBuilder()
    {
        return new Builder();
    }
}

public static class GameTurnType
{
    /// <summary>
    /// These are static readonly rather than const, so the values cannot appear as switch case
    /// labels.
    /// </summary>
    public static readonly string Ordered = "ordered";
    public static readonly string Unordered = "unordered";
}
