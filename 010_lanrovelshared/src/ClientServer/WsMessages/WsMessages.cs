/*
 * Defines the table messages, one class per message type. Each class derives from GuidMessage and
 * sets its MessageType in the constructor from its static MType. Wire names starting with an
 * underscore belong to the Notif classes and to PlayerRejectedResponse, while the Message classes
 * use plain names. In the pairs play/_play, violation/_violation and table_score/_table_scored,
 * the underscore form repeats the plain message's fields and adds a player uid, with the first two
 * also adding a timestamp.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using lanrovel.shared.ClientServer.Models;

namespace lanrovel.shared.ClientServer.WsMessages {
    public class OpenTableMessage : GuidMessage {
        /// <summary>
        /// Read by the constructor, so a message's type is fixed when it is built. Reassigning this
        /// static field affects only messages created afterwards, and the same holds for every
        /// MType below.
        /// </summary>
        public static string MType = "open_table";
        [JsonProperty(Order = 3)]
        public GameTable Table { get; set; }
        [JsonProperty(Order = 4)]
        public GamePlayer Player { get; set; }
        public OpenTableMessage() {
            MessageType = MType;
        }
    }
    public class PlayCertificateNotif : GuidMessage {
        public static string MType = "_play_certificate";
        [JsonProperty(Order = 3)]
        public PlayCertificate PlayCertificate { get; set; } = new PlayCertificate();
        public PlayCertificateNotif() {
            MessageType = MType;
        }
    }
    public class PlayerDisconnectedNotif : GuidMessage {
        public static string MType = "_player_disconnected";
        [JsonProperty(Order = 3)]
        public string PlayerUid { get; set; } = string.Empty;
        public PlayerDisconnectedNotif() {
            MessageType = MType;
        }
    }
    public class PlayerJoinedNotif : GuidMessage {
        public static string MType = "_player_joined";
        [JsonProperty(Order = 3)]
        public GamePlayer Player { get; set; }
        public PlayerJoinedNotif() {
            MessageType = MType;
        }
    }
    public class PlayerJoinRequestNotif : GuidMessage {
        public static string MType = "_player_join_request";
        [JsonProperty(Order = 3)]
        public GamePlayer Player { get; set; }
        public PlayerJoinRequestNotif() {
            MessageType = MType;
        }
    }
    public class PlayerLeftNotif : GuidMessage {
        public static string MType = "_player_left";
        [JsonProperty(Order = 3)]
        public string PlayerUid { get; set; } = string.Empty;
        public PlayerLeftNotif() {
            MessageType = MType;
        }
    }
    public class PlayerRejectedResponse : GuidMessage {
        public static string MType = "_player_rejected_response";
        [JsonProperty(Order = 3)]
        public string PlayerUid { get; set; } = string.Empty;
        public PlayerRejectedResponse() {
            MessageType = MType;
        }
    }
    public class PlayMessage : GuidMessage {
        public static string MType = "play";
        /// <summary>
        /// Defaults to GameTurnType.Ordered when the sender does not choose a turn type.
        /// </summary>
        [JsonProperty(Order = 3)]
        public string Type { get; set; } = GameTurnType.Ordered;
        [JsonProperty(Order = 4)]
        public int TurnIndex { get; set; }
        /// <summary>
        /// Typed as object, so Newtonsoft serializes whatever is put here as-is. On deserialization
        /// it comes back as JSON tokens, not as the sender's original type.
        /// </summary>
        [JsonProperty(Order = 5)]
        public object Payload { get; set; }
        public PlayMessage() {
            MessageType = MType;
        }
    }
    public class PlayNotif : GuidMessage {
        public static string MType = "_play";
        /// <summary>
        /// Names the player the play concerns. The remaining fields mirror PlayMessage, with a
        /// Timestamp added.
        /// </summary>
        [JsonProperty(Order = 3)]
        public string PlayerUid { get; set; } = String.Empty;
        [JsonProperty(Order = 4)]
        public string Type { get; set; } = GameTurnType.Ordered;
        [JsonProperty(Order = 5)]
        public int TurnIndex { get; set; }
        [JsonProperty(Order = 6)]
        public object Payload { get; set; }
        [JsonProperty(Order = 7)]
        public long Timestamp { get; set; }
        public PlayNotif() {
            MessageType = MType;
        }
    }
    public class QueryStateMessage : GuidMessage {
        public static string MType = "query_state";
        /// <summary>
        /// Carries nothing beyond the GuidMessage base; its type alone is the request.
        /// </summary>
        public QueryStateMessage()
        {
            MessageType = MType;
        }
    }
    public class RejectPlayerMessage : GuidMessage {
        public static string MType = "reject_player";
        [JsonProperty(Order = 3)]
        public string PlayerUid { get; set; } = string.Empty;
        public RejectPlayerMessage() {
            MessageType = MType;
        }
    }
    public class TableActivatedNotif : GuidMessage {
        public static string MType = "_table_activated";
        [JsonProperty(Order = 4)]
        public GameTable Table { get; set; }
        /// <summary>
        /// Carries the full player list along with the table, not just the player who triggered the
        /// notification.
        /// </summary>
        [JsonProperty(Order = 5)]
        public List<GamePlayer> Players { get; set; }
        public TableActivatedNotif() {
            MessageType = MType;
        }
    }
    public class TableCancelledNotif : GuidMessage {
        public static string MType = "_table_cancelled";
        [JsonProperty(Order = 3)]
        public string PlayerUid { get; set; } = string.Empty;
        [JsonProperty(Order = 4)]
        public string Reason { get; set; } = string.Empty;
        public TableCancelledNotif() {
            MessageType = MType;
        }
    }
    public class TableEndedNotif : GuidMessage {
        public static string MType = "_table_ended";
        [JsonProperty(Order = 3)]
        public string PlayerUid { get; set; } = string.Empty;
        [JsonProperty(Order = 4)]
        public List<GameScore> Scores { get; set; } = [];
        public TableEndedNotif() {
            MessageType = MType;
        }
    }
    public class TableScoredNotif : GuidMessage {
        public static string MType = "_table_scored";
        [JsonProperty(Order = 3)]
        public string PlayerUid { get; set; } = String.Empty;
        [JsonProperty(Order = 4)]
        public List<GameScore> Scores { get; set; } = [];
        public TableScoredNotif() {
            MessageType = MType;
        }
    }
    public class TableScoreMessage : GuidMessage {
        public static string MType = "table_score";
        [JsonProperty(Order = 3)]
        public List<GameScore> Scores { get; set; } = [];
        public TableScoreMessage() {
            MessageType = MType;
        }
    }
    public class TableSwapMessage : GuidMessage {
        public static string MType = "table_swap";
        /// <summary>
        /// Sends the whole table object, whereas TableSwapNotif below reports the move by uids
        /// only.
        /// </summary>
        [JsonProperty(Order = 3)]
        public GameTable Table { get; set; }
        public TableSwapMessage() {
            MessageType = MType;
        }
    }
    public class TableSwapNotif : GuidMessage {
        public static string MType = "_table_swap";
        [JsonProperty(Order = 3)]
        public string PlayerUid { get; set; } = String.Empty;
        /// <summary>
        /// PreviousTableUid and NextTableUid give the two ends of the swap for the player in
        /// PlayerUid.
        /// </summary>
        [JsonProperty(Order = 4)]
        public string PreviousTableUid { get; set; } = String.Empty;
        [JsonProperty(Order = 5)]
        public string NextTableUid { get; set; } = String.Empty;
        public TableSwapNotif() {
            MessageType = MType;
        }
    }
    public class ViolationMessage : GuidMessage {
        public static string MType = "violation";
        [JsonProperty(Order = 3)]
        public int TurnIndex { get; set; }
        /// <summary>
        /// Unlike PlayMessage, the payload here is a string, so structured data has to be encoded
        /// as text before it is sent.
        /// </summary>
        [JsonProperty(Order = 4)]
        public string Payload { get; set; } = string.Empty;
        public ViolationMessage() {
            MessageType = MType;
        }
    }
    public class ViolationNotif : GuidMessage {
        public static string MType = "_violation";
        [JsonProperty(Order = 3)]
        public string PlayerUid { get; set; } = String.Empty;
        [JsonProperty(Order = 4)]
        public int TurnIndex { get; set; }
        [JsonProperty(Order = 5)]
        public string Payload { get; set; } = string.Empty;
        /// <summary>
        /// Together with PlayerUid, this extends ViolationMessage's TurnIndex and Payload, in the
        /// same way PlayNotif extends PlayMessage.
        /// </summary>
        [JsonProperty(Order = 6)]
        public long Timestamp { get; set; }
        public ViolationNotif() {
            MessageType = MType;
        }
    }
}
