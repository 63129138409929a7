/*
 * Reports whether an account exists, whether it is a test account, and its roles; Roles stays null
 * unless set.
 */
using Newtonsoft.Json;

namespace lanrovel.shared.ClientServer.Users
{
  public class TestAccountStatusResponse
  {
    [JsonProperty("exists", Order = 1)]
    public bool Exists { get; set; }

    [JsonProperty("test_account", Order = 2)]
    public bool TestAccount { get; set; }

    [JsonProperty("roles", Order = 3)]
    public string[] Roles { get; set; }
  }
}
