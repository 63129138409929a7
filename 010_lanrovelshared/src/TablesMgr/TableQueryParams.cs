using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using lanrovel.shared.ClientServer.Common;

namespace lanrovel.shared.TablesMgr
{
    /// <summary>
    /// Query parameters for the tables list endpoint.
    /// All fields are optional — the server applies filters accordingly.
    /// </summary>
    public class TableQueryParams : PaginationParams
    {
        /// <summary>Filter by playground UID.</summary>
        [JsonProperty("game_id")]
        public string? GameUid { get; set; }

        /// <summary>Filter by table status: "open" or "closed".</summary>
        public string? Status { get; set; }

        /// <summary>Filter to tables the given user plays at.</summary>
        public string? HasUserUid { get; set; }

        /// <summary>
        /// Null filters are omitted entirely, while Page and PageSize are always sent. For example,
        /// Status "open" with Page 1 and PageSize 20 gives
        /// "Status=open&amp;Page=1&amp;PageSize=20". The query key is GameId, not the JSON name
        /// game_id.
        /// </summary>
        public string ToQueryString()
        {
            var parts = new List<string>();

            if (GameUid != null)
                parts.Add($"GameId={GameUid}");

            if (Status != null)
                parts.Add($"Status={Status}");

            // EscapeDataString percent-encodes reserved characters, so "u:42" is sent as "u%3A42".
            if (HasUserUid != null)
                parts.Add($"HasUserUid={Uri.EscapeDataString(HasUserUid)}");

            parts.Add($"Page={Page}");
            parts.Add($"PageSize={PageSize}");

            return string.Join("&", parts);
        }

        public override string ToString()
        {
            return
                $"TableQueryParams: GameUid={GameUid}, Status={Status}, HasUserUid={HasUserUid}, Page={Page}, PageSize={PageSize}";
        }
    }
}
