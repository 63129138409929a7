using Newtonsoft.Json;
using lanrovel.shared.ClientServer.Models;

namespace lanrovel.shared.TablesMgr
{
    /// <summary>
    /// Response of <c>POST /tables/{uid}/join</c>. Carries the table and the requester's
    /// own player entry so the client can show the table and use its session directly.
    /// Founder seats are client-displayed only and never come back as players here.
    /// </summary>
    public class JoinResponse
    {
        /// <summary>
        /// The joined table with its full player list.
        /// </summary>
        [JsonProperty(Order = 1)]
        public GameTable Table { get; set; } = default!;

        /// <summary>
        /// The requester's player entry of that table.
        /// </summary>
        [JsonProperty(Order = 2)]
        public GamePlayer Player { get; set; } = default!;
    }
}
