using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace lanrovel.shared.PlayerInfoMgr.Models
{
    /// <summary>
    /// The private room of the channel-0 info base: account-administrative fields kept apart
    /// from the profile and hidden from client serializations. The response
    /// DTO's whitelist (preferences and profile, authenticated readers; the
    /// profile additionally to anonymous readers) keeps this room off the wire;
    /// only the delivery mode exposes it, to the owner, each time the info
    /// channel is downloaded. It persists independently of the account
    /// lifecycle: revoking or deleting it never touches it, and
    /// PlayerCreate/RuleAccessFix set <see cref="OriginTrail"/>,
    /// <see cref="MktSource"/> and an initial
    /// <see cref="CreatedAt"/> once at creation. The profile room's
    /// contact field is the profile methods published on that room (a json whose
    /// <c>method</c> string is prefixed <c>$_</c> once unverified); the private
    /// room no longer carries contacts.
    /// </summary>
    public class PlayerPrivateInfo
    {
        /// <summary>Uid of the owning account; the DB primary key and the channel this room belongs to.</summary>
        [JsonProperty("user_uid", Order = 1)]
        public string UserUid { get; set; } = "";

        /// <summary>Discovery trail (the legacy field 146); append-capped, no rewrite path on the dedicated update.</summary>
        [JsonProperty("origin_trail", Order = 2)]
        public JArray OriginTrail { get; set; } = new JArray();

        /// <summary>UTM string (the legacy field 148); raw string, never parsed server-side.</summary>
        [JsonProperty("mkt_source", Order = 3)]
        public string MktSource { get; set; } = "";

        /// <summary>Move-to-active date (unix milliseconds); moving to active is one-way, see ActivateAccount for the legacy quirk.</summary>
        [JsonProperty("created_at", Order = 4)]
        public long CreatedAt { get; set; }
    }
}
