/*
 * Carries a purchase grant from a client to the server as snake_case JSON and also exposes it as
 * an ISealable. GetSealedInvariants turns the purchase, user, availability window, test flag and
 * seal metadata into one string. Client credentials, ClientTimestamp, Seal and AppClientId are
 * left out of that string.
 */
using System;
using System.Collections.Concurrent;
using lanrovel.shared.ClientServer.Common;
using Newtonsoft.Json;

namespace lanrovel.shared.ClientServer.Users
{
    public class ApplyPurchaseRequest : ISealable, ClientRestrictedRequest
    {
        [JsonProperty("client_id", Order = 1)]
        public string ClientId { get; set; } = "";
        [JsonProperty("client_secret", Order = 2)]
        public string ClientSecret { get; set; } = "";
        [JsonProperty("purchase_uid", Order = 3)]
        public string PurchaseUid { get; set; } = "";
        [JsonProperty("user_uid", Order = 4)]
        public string UserUid { get; set; } = "";
        [JsonProperty("product", Order = 5)]
        public string Product { get; set; } = "";
        /// <summary>
        /// Defaults to the Unix second the object was built, as AvailableTo does, so a request
        /// whose window is never set carries a zero-length range.
        /// </summary>
        [JsonProperty("available_from", Order = 6)]
        public long AvailableFrom { get; set; } = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        [JsonProperty("available_to", Order = 7)]
        public long AvailableTo { get; set; } = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        [JsonProperty("client_timestamp", Order = 3)]
        public long ClientTimestamp { get; set; }
        [JsonProperty("test_entry", Order = 8)]
        public bool TestEntry { get; set; }
        /// <summary>
        /// Defaults to one hour past construction: 3600 added to the current Unix seconds, so an
        /// object built at 1000 gets 4600.
        /// </summary>
        [JsonProperty("seal_valid_until", Order = 9)]
        public long SealValidUntil { get; set; } = DateTimeOffset.UtcNow.ToUnixTimeSeconds() + 3600L;
        [JsonProperty("seal_key_id", Order = 10)]
        public string SealKeyId { get; set; }
        [JsonProperty("seal", Order = 11)]
        public string Seal { get; set; }
        [JsonProperty("app_client_id", Order = 12)]
        public string AppClientId { get; set; } = "";

        /// <summary>
        /// Exactly these eight properties make up the string, so any new property that must be
        /// covered has to be added to this anonymous object.
        /// </summary>
        public string GetSealedInvariants()
        {
            return SnakeSerializer.Serialize(new
            {
                PurchaseUid,
                UserUid,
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
