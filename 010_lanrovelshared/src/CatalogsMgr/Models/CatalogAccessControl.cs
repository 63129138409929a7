using Newtonsoft.Json;

namespace lanrovel.shared.CatalogsMgr.Models
{
  // Catalog entry access control types and classes
  // CatalogAccessControl holds: AllUsers and a list of Auths of {userUid, accessType}
  //   AllUsers: Global access level for everyone
  //   userUid: Is the user uid prefixed with "u:"
  //   Access levels: "none" < "ro" < "rw" < "adm"
  // Note: roles can for example be:
  //       "admin": can access everything
  //       "caa": can give everyone access
  //       "user": can create and access own stuff
  //       "ctg-rw": can access all in the category
  //       "ctg-ro": can access all in the category for reading
  //       "ctg-create": can create things in the category
  //       "ctg-test": can only access test things
  public class CatalogAccessControl
  {

    /// <summary>
    /// Keys are "u:"-prefixed user UIDs; values are AccessLevels strings. Serialized under the
    /// short name "u".
    /// </summary>
    [JsonProperty("u", Order = 1)]
    public Dictionary<string, string> Auths { get; set; } = new Dictionary<string, string>();

    /// <summary>
    /// Defaults to "none", so a new entry grants nothing to everyone.
    /// </summary>
    [JsonProperty("a", Order = 2)]
    public string AllUsers { get; set; } = "none";

    /// <summary>
    /// Grants individual user access to an entry by adding to Auths dictionary.
    /// </summary>
    /// <param name="userUid">The user's unique identifier.</param>
    /// <param name="accessLevel">Access level: "none", "ro", "rw", or "adm".</param>
    /// <remarks>
    /// When storing in the Auths dictionary, userUid should have the "u:" prefix.
    /// This method automatically adds the prefix if not present.
    /// </remarks>
    public void GrantUserAccess(string userUid, string accessLevel)
    {
      // Empty or null UIDs are silently ignored, as are unknown levels below; no error is
      // reported.
      if (string.IsNullOrEmpty(userUid))
        return;
      if (!AccessLevels.All.Contains(accessLevel))
        return;

      // Ensure userUid has "u:" prefix when storing in dictionary
      var prefixedUid = userUid.StartsWith(AccessControlTypePrefixes.User)
        ? userUid
        : AccessControlTypePrefixes.User + userUid;

      // Overwrites any existing grant, so this can lower a user's level as well as raise it.
      // Granting "none" keeps the key rather than removing it.
      Auths[prefixedUid] = accessLevel;
    }

    /// <summary>
    /// Grants access to all users by setting AllUsers property.
    /// </summary>
    /// <param name="accessLevel">Access level: "none", "ro", "rw", or "adm"</param>
    public void GrantAllAccess(string accessLevel)
    {
      // Unknown levels leave AllUsers unchanged.
      if (!AccessLevels.All.Contains(accessLevel))
        return;
      AllUsers = accessLevel;
    }

    /// <summary>
    /// Revokes individual user access by removing entry from Auths dictionary.
    /// </summary>
    /// <param name="userUid">The user's unique identifier.</param>
    /// <returns>True if user was removed, false if user was not found.</returns>
    /// <remarks>
    /// Automatically adds "u:" prefix if not present in userUid.
    /// </remarks>
    public bool RevokeUserAccess(string userUid)
    {
      if (string.IsNullOrEmpty(userUid))
        return false;

      // Ensure userUid has "u:" prefix for dictionary lookup
      var prefixedUid = userUid.StartsWith(AccessControlTypePrefixes.User)
        ? userUid
        : AccessControlTypePrefixes.User + userUid;

      // Returns false when the user had no entry; AllUsers access still applies afterwards.
      return Auths.Remove(prefixedUid);
    }

    /// <summary>
    /// Revokes all-users access by setting AllUsers to "none".
    /// </summary>
    public void RevokeAllAccess()
    {
      AllUsers = AccessLevels.None;
    }

    /// <summary>
    /// Gets the effective access level of a user: the higher of the user-specific
    /// access and the All Users access.
    /// </summary>
    /// <param name="userUid">The user's unique identifier.</param>
    /// <returns>Access level for the user: "none", "ro", "rw", or "adm"</returns>
    public string GetAccessLevel(string userUid)
    {
      // Empty UID gets "none" even when AllUsers grants more.
      if (string.IsNullOrEmpty(userUid))
        return AccessLevels.None;

      // Ensure userUid has "u:" prefix for dictionary lookup
      var prefixedUid = userUid.StartsWith(AccessControlTypePrefixes.User)
        ? userUid
        : AccessControlTypePrefixes.User + userUid;

      // Get user-specific access
      var userAccess = Auths.TryGetValue(prefixedUid, out var user) ? user : AccessLevels.None;

      // Compare both access levels and return the higher one
      var userLevel = Array.IndexOf(AccessLevels.All, userAccess);
      // A stored value not in AccessLevels.All gives index -1 and so ranks below "none".
      var allUsersLevel = Array.IndexOf(AccessLevels.All, AllUsers);

      // Ties return the user value. Example: Auths "rw", AllUsers "ro" gives "rw".
      return (allUsersLevel > userLevel) ? AllUsers : userAccess;
    }

    /// <summary>
    /// Checks if a user has access of the required level or higher.
    /// </summary>
    /// <param name="userUid">The user's unique identifier.</param>
    /// <param name="requiredLevel">Required access level: "none", "ro", "rw" or "adm"</param>
    /// <returns>True if user has sufficient access, false otherwise</returns>
    public bool HasAccess(string userUid, string requiredLevel)
    {
      // Passes "none" so only the entry's own grants count.
      return HasAccess(userUid, AccessLevels.None, requiredLevel);
    }
    /// <summary>
    /// Checks if a user has access of the required level or higher.
    /// </summary>
    /// <param name="userUid">The user's unique identifier.</param>
    /// <param name="allACL">Access level granted independently of this entry (e.g. by roles).</param>
    /// <param name="requiredLevel">Required access level: "none", "ro", "rw" or "adm"</param>
    /// <returns>True if user has sufficient access, false otherwise</returns>
    public bool HasAccess(string userUid, string allACL, string requiredLevel)
    {
      // Unknown required or role levels deny access rather than throw.
      if (!AccessLevels.All.Contains(requiredLevel))
        return false;

      if (!AccessLevels.All.Contains(allACL))
        return false;

      var requiredLevelIndex = Array.IndexOf(AccessLevels.All, requiredLevel);

      var allLevelIndex = Array.IndexOf(AccessLevels.All, allACL);

      // The role-derived level alone can satisfy the check; the entry's ACL is then not consulted.
      // Requiring "none" is always satisfied.
      if(allLevelIndex >= requiredLevelIndex) return true;

      var userAccess = GetAccessLevel(userUid);

      var userLevelIndex = Array.IndexOf(AccessLevels.All, userAccess);

      return userLevelIndex >= requiredLevelIndex;
    }

    /// <summary>
    /// Checks if this access control instance has the same access settings as another instance.
    /// </summary>
    /// <param name="other">The other access control instance to compare with.</param>
    /// <returns>True if both instances have the same AllUsers and Auths entries, false otherwise.</returns>
    public bool IsSameAs(CatalogAccessControl other)
    {
      if (other == null)
        return false;
      // SequenceEqual compares enumeration order, so equal grants inserted in a different order
      // can compare as different.
      return AllUsers == other.AllUsers && Auths.SequenceEqual(other.Auths);
    }

    /// <summary>
    /// Gets the access level for a set of roles.
    /// </summary>
    /// <param name="roles">The roles to evaluate.</param>
    /// <returns>The maximum access level <see cref="AccessLevels"/> from the given roles.</returns>
    public static string GetAllACLforRoles(string[] roles)
    {
      if (roles == null)
        return AccessLevels.None;
      // Checked from highest to lowest so the strongest matching role wins. Example: roles
      // {"ctg-ro","admin"} gives "adm".
      if (roles.Contains("admin") || roles.Contains("ctg-adm"))
        return AccessLevels.Admin;
      if (roles.Contains("ctg-rw"))
        return AccessLevels.ReadWrite;
      if (roles.Contains("ctg-ro"))
        return AccessLevels.ReadOnly;
      return AccessLevels.None;
    }

    /// <summary>
    /// Checks if a set of roles restricts access to only test entries.
    /// </summary>
    /// <param name="roles">The roles to evaluate.</param>
    /// <returns>True if the roles indicate test-only access (e.g., "ctg-test" or "test").</returns>
    public static bool IsRestrictedToTestEntries(IReadOnlyCollection<string> roles)
    {
      // Takes a read-only collection while the sibling checks take arrays; both "ctg-test" and
      // "test" count.
      return roles != null && (roles.Contains("ctg-test") || roles.Contains("test"));
    }

    /// <summary>
    /// Checks if a set of roles allows setting global access for all users.
    /// </summary>
    /// <param name="roles">The roles to evaluate.</param>
    /// <returns>True if the roles allow setting global access (e.g., "caa").</returns>
    public static bool CanSetAllUsersAccess(string[] roles)
    {
      return roles != null && roles.Contains("caa");
    }

    /// <summary>
    /// Checks if a set of roles allows creating new entries.
    /// </summary>
    /// <param name="roles">The roles to evaluate.</param>
    /// <returns>True if the roles allow creation (e.g., "user", "admin", or "ctg-create").</returns>
    public static bool CanCreate(string[] roles)
    {
      // Any one of "user", "admin" or "ctg-create" is enough.
      return roles != null && (roles.Contains("user") || roles.Contains("admin") || roles.Contains("ctg-create"));
    }
  }
}
