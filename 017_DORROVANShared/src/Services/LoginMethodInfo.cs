namespace DORROVAN.Shared.Services;

/// <summary>
/// Login method advertised by an account server. One entry per method a user can
/// sign in with.
/// </summary>
public class LoginMethodInfo
{
    /// <summary>Unique id of the method, e.g. "password".</summary>
    public string MethodId { get; set; } = "";
    /// <summary>Non-secret display hint.</summary>
    public string Hint { get; set; } = "";
    /// <summary>The account this method signs into.</summary>
    public string AccountUid { get; set; } = "";
}
