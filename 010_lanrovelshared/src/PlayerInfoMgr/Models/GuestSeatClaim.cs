using System.Collections.Generic;
using Newtonsoft.Json;

namespace lanrovel.shared.PlayerInfoMgr.Models
{
    /// <summary>
    /// Body of <c>POST /player_info/guest_claim</c>. The host names the table uids it hosts; the
    /// symmetric ledger check restricts the claim to users who were in those tables.
    /// </summary>
    public class GuestSeatClaim
    {
        /// <summary>
        /// Uid of the user who joined the game as a guest.
        /// </summary>
        [JsonProperty("real_user_uid", Order = 1)]
        public string RealUserUid { get; set; } = "";

        /// <summary>
        /// Uids of the hosted tables in which the guest played. The server keeps only the uids the
        /// guest also played in; when the guest played in none of them, the claim is refused.
        /// </summary>
        [JsonProperty("table_uids", Order = 2)]
        public List<string> TableUids { get; set; } = new List<string>();
    }
}
