/*
 * Lists allocated players and, optionally, known user uids, under the allocate_players type.
 */
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;

namespace lanrovel.shared.ClientServer.WsMessages;

public class AllocatePlayersMessage : GuidMessage
{
    // Client -> Server
    public static string MType = "allocate_players";

    [JsonProperty(Order = 3)] public List<AllocatedPlayer> Allocated { get; set; } = new();

    // Optional list of known user uids; left out of the message when null.
    [JsonProperty(Order = 4, NullValueHandling = NullValueHandling.Ignore)] 
    public List<string>? KnownUserUids { get; set; }

    public AllocatePlayersMessage(List<AllocatedPlayer> allocated)
    {
        Allocated = allocated;
        // Sets the same text as MType directly, so every constructor gives allocate_players.
        MessageType = "allocate_players";
    }

    public AllocatePlayersMessage(List<AllocatedPlayer> allocated, IEnumerable<string> knownUserUids)
        : this(allocated)
    {
        // Copies the sequence into a new list; a null sequence makes ToList throw
        // ArgumentNullException.
        KnownUserUids = knownUserUids.ToList();
    }

    /// <summary>
    /// The parameterless form leaves Allocated as an empty list and KnownUserUids null.
    /// </summary>
    public AllocatePlayersMessage()
    {
        MessageType = MType;
    }
}
