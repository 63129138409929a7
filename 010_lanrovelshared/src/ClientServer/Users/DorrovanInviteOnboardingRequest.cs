/*
 * Sealable, client-restricted request that onboards a user from an invite code. It bundles a
 * username, the chosen auth method with its identifiers, and a purchase with its availability
 * window. GetSealedInvariants binds InvCodeId, the identity fields, the purchase fields and the
 * seal metadata into one string. ClientId, ClientSecret, ClientTimestamp, AppClientId and Seal are
 * left out of it.
 */
using System;
using lanrovel.shared.ClientServer.Common;
using Newtonsoft.Json;

namespace lanrovel.shared.ClientServer.Users
{
    public class DorrovanInviteOnboardingRequest : ClientRestrictedRequest, ISealable
    {
        [JsonProperty("client_id", Order = 1)]
        public string ClientId { get; set; } = "";
        [JsonProperty("client_secret", Order = 2)]
        public string ClientSecret { get; set; } = "";
        [JsonProperty("username", Order = 3)]
        public string Username { get; set; } = "";
        [JsonProperty("auth_method", Order = 4)]
        public string AuthMethod { get; set; } = "";
        [JsonProperty("auth_gis_uid", Order = 5)]
        public string AuthGisUid { get; set; } = "";
        [JsonProperty("auth_gis_email", Order = 6)]
        public string AuthGisEmail { get; set; } = "";
        [JsonProperty("auth_email", Order = 7)]
        public string AuthEmail { get; set; } = "";
        [JsonProperty("purchase_uid", Order = 8)]
        public string PurchaseUid { get; set; } = "";
        [JsonProperty("product", Order = 9)]
        public string Product { get; set; } = "";
        /// <summary>
        /// Unlike in ApplyPurchaseRequest, the window fields here default to zero rather than the
        /// current time, so an unset window serializes as 0 to 0.
        /// </summary>
        [JsonProperty("available_from", Order = 10)]
        public long AvailableFrom { get; set; }
        [JsonProperty("available_to", Order = 11)]
        public long AvailableTo { get; set; }
        [JsonProperty("test_entry", Order = 12)]
        public bool TestEntry { get; set; }
        [JsonProperty("client_timestamp", Order = 3)]
        public long ClientTimestamp { get; set; }
        /// <summary>
        /// Defaults to one hour after construction, that is the current Unix seconds plus 3600.
        /// </summary>
        [JsonProperty("seal_valid_until", Order = 15)]
        public long SealValidUntil { get; set; } = DateTimeOffset.UtcNow.ToUnixTimeSeconds() + 3600L;
        [JsonProperty("seal_key_id", Order = 16)]
        public string SealKeyId { get; set; }
        [JsonProperty("seal", Order = 17)]
        public string Seal { get; set; }

        [JsonProperty("app_client_id", Order = 18)]
        public string AppClientId { get; set; } = "";
        
        [JsonProperty("inv_code_id", Order = 19)]
        public string InvCodeId { get; set; } = "";

        /// <summary>
        /// What the string covers is set by this list and not by the JsonProperty attributes, so a
        /// new field that must be covered has to be added here as well.
        /// </summary>
        public string GetSealedInvariants()
        {
            return SnakeSerializer.Serialize(new
            {
                InvCodeId,
                Username,
                AuthMethod,
                AuthGisUid,
                AuthGisEmail,
                AuthEmail,
                PurchaseUid,
                Product,
                AvailableFrom,
                AvailableTo,
                TestEntry,
                SealKeyId,
                SealValidUntil
            });
        }
    }
}
