/*
 * Records a rule violation tied to a turn index and a player, built either directly or through the
 * nested fluent Builder.
 */
using Newtonsoft.Json;

namespace lanrovel.shared.ClientServer.Models;

public class GameViolation : IGameViolation
{
    [JsonProperty(Order = 1)] public int TurnIndex { get; set; }
    [JsonProperty(Order = 2)] public string PlayerUid { get; set; } = "";
    [JsonProperty(Order = 3)] public string Payload { get; set; } = "";
    [JsonProperty(Order = 4)] public long Timestamp { get; set; }

    // Builder class for GameViolation
    public class Builder
    {
        /// <summary>
        /// The builder owns one GameViolation from the moment it is created. Each setter writes
        /// into it and Build hands back that same object, so using the builder after Build alters
        /// the violation already returned.
        /// </summary>
        private readonly GameViolation _gameViolation = new GameViolation();

        public Builder SetTurnIndex(int turnIndex)
        {
            _gameViolation.TurnIndex = turnIndex;
            return this;
        }

        public Builder SetPlayerUid(string playerUid)
        {
            _gameViolation.PlayerUid = playerUid;
            return this;
        }

        public Builder SetPayload(string payload)
        {
            _gameViolation.Payload = payload;
            return this;
        }

        public Builder SetTimestamp(long timestamp)
        {
            _gameViolation.Timestamp = timestamp;
            return this;
        }

        public GameViolation Build()
        {
            return _gameViolation;
        }
    }

    // Static method to get a new builder instance
    public static Builder CreateBuilder()
    {
        return new Builder();
    }
}
