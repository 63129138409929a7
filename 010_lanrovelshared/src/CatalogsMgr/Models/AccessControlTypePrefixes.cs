namespace lanrovel.shared.CatalogsMgr.Models
{
  /// <summary>
  /// Defines the prefixes used in Auths dictionary keys to distinguish between
  /// individual users and user groups for access control.
  /// </summary>
  public static class AccessControlTypePrefixes
  {
    /// <summary>
    /// Prefix for individual user UIDs in access control entries.
    /// Format: "u:{userUid}" (e.g., "u:abc-123-def")
    /// </summary>
    public const string User = "u:";

    /// <summary>
    /// Prefix for all users access control entry.
    /// </summary>
    public const string AllUsers = "a:";

    /// <summary>
    /// All recognized prefixes for validation and parsing.
    /// </summary>
    public static readonly string[] All = new[] { User, AllUsers };
  }
}
