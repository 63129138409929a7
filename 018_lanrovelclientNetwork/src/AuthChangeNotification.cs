namespace lanrovel.client.Network;

/// <summary>Raised when the authentication state changes.</summary>
public class AuthChangeNotification
{
  /// <summary>One of the <see cref="Network.AuthChangeType"/> values.</summary>
  public string AuthChangeType = "";

  /// <summary>The serialized authentication state after the change.</summary>
  public string SerializedState { get; } = "";

  public AuthChangeNotification()
  {
  }

  public AuthChangeNotification(string authChangeType, string serializedState)
  {
    AuthChangeType = authChangeType;
    SerializedState = serializedState;
  }
}

/// <summary>The kinds of authentication change.</summary>
public static class AuthChangeType
{
  /// <summary>
  /// These are mutable static fields, not constants, so any assignment elsewhere changes the value
  /// every notification compares against.
  /// </summary>
  public static string ToAuthenticated = "to-authenticated";
  public static string ToUnauthenticated = "to-unauthenticated";
  public static string SessionExpired = "session-expired";
  public static string DataRefreshed = "data-refreshed";
}
