namespace lanrovel.shared.ClientServer.Models;

/**
 * UserStatuses class defines the possible states of a user.
 */
public static class UserStatuses
{
    /// <summary>
    /// Values of User.Status; new users start as Created.
    /// </summary>
    public const string Created = "created";
    public const string Active = "active";
    public const string Suspended = "suspended";
    public const string Deleted = "deleted";

    public static readonly string[] All = { Created, Active, Suspended, Deleted };
}
