using Newtonsoft.Json;

namespace lanrovel.shared.ClientServer.Users
{
  /// <summary>
  /// One synthetic test-only account: username for the login form,
  /// user_uid for API use, and password the server generated for it.
  /// </summary>
  public class TestUserInfo
  {
    /// <summary>
    /// These properties set no Order, so their serialized order follows declaration order.
    /// </summary>
    [JsonProperty("username")]
    public string Username { get; set; } = "";

    [JsonProperty("user_uid")]
    public string UserUid { get; set; } = "";

    /// <summary>
    /// Holds a plaintext password generated for a test account. It is returned once, at creation.
    /// </summary>
    [JsonProperty("password")]
    public string Password { get; set; } = "";
  }

  /// <summary>
  /// Response to test.logins.create. Holds the newly created accounts.
  /// </summary>
  public class TestUsersCreatedResponse
  {
    /// <summary>
    /// Starts out empty rather than null, so an empty creation still serializes as [].
    /// </summary>
    [JsonProperty("users")]
    public System.Collections.Generic.List<TestUserInfo> Users { get; set; }
      = new System.Collections.Generic.List<TestUserInfo>();
  }

  /// <summary>
  /// Response to test.logins.cleanup. Reports all candidates found and how many were actually processed.
  /// </summary>
  public class TestCleanupResponse
  {
    /// <summary>
    /// Counts every candidate found. Deleted and Failed cover only the ones that were processed, so
    /// their sum can be less than Found.
    /// </summary>
    [JsonProperty("found")]
    public int Found { get; set; }

    [JsonProperty("deleted")]
    public int Deleted { get; set; }

    [JsonProperty("failed")]
    public int Failed { get; set; }

    /// <summary>
    /// The name prefix used to select the test accounts that were cleaned up.
    /// </summary>
    [JsonProperty("prefix")]
    public string Prefix { get; set; } = "";
  }
}
