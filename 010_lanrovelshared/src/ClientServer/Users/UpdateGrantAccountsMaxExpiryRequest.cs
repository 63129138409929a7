/*
 * Request body carrying a list of grant ids and one max_expiry value for them; GrantIds starts as
 * an empty list rather than null.
 */
using System.Collections.Generic;

namespace lanrovel.shared.ClientServer.Users
{
  public class UpdateGrantAccountsMaxExpiryRequest
  {
    [Newtonsoft.Json.JsonPropertyAttribute("grant_ids", Order = 1)]
    public List<string> GrantIds { get; set; } = new List<string>();

    [Newtonsoft.Json.JsonPropertyAttribute("max_expiry", Order = 2)]
    public long MaxExpiry { get; set; }
  }
}
