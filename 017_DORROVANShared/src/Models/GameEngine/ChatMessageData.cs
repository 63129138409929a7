using Newtonsoft.Json;

namespace DORROVAN.Shared.Models.GameEngine;

/// <summary>
/// Chat message data for WebSocket transmission.
/// </summary>
public class ChatMessageData
{
    /// <summary>CLI command type string for WebSocket message routing.</summary>
    public const string CliType = "chat";

    /// <summary>Unix timestamp when message was sent</summary>
    [JsonProperty("timestamp")]
    public long Timestamp { get; set; }

    /// <summary>Message text content</summary>
    [JsonProperty("text")]
    public string Text { get; set; } = "";

    /// <summary>Name of message author</summary>
    [JsonProperty("playerName")]
    public string PlayerName { get; set; } = "";

    /// <summary>Hex color for author name display</summary>
    [JsonProperty("playerColor")]
    public string PlayerColor { get; set; } = "#FF0000";
}
