using System.Collections.Generic;
using Newtonsoft.Json;

namespace lanrovel.shared.TablesMgr
{
    /// <summary>
    /// Body of the table bot-allocation requests
    /// (<c>POST /tables/{tableUid}/bots/add</c>,
    /// <c>POST /tables/{tableUid}/bots/remove_first</c>,
    /// <c>POST /tables/{tableUid}/bots/claim</c>): the concrete seats to act on,
    /// each carrying the player index and the username. Shared so the client
    /// composes it with the type the server deserializes.
    /// </summary>
    public class TableBotsRequest
    {
        /// <summary>The pre-filled seats to act on.</summary>
        [JsonProperty(Order = 1)]
        public List<AllocatedPlayer> Seats { get; set; } = new List<AllocatedPlayer>();
    }
}
