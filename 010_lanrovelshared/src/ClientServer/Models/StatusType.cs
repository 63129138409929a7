namespace lanrovel.shared.ClientServer.Models;

/**
 * The StatusType class is a static class that defines the possible statuses of a table or game.
 *
 * Properties:
 *   Created: "created"
 *   Open: "open"
 *   Active: "active"
 *   Ended: "ended"
 *   Cancelled: "cancelled"
 *
 * Fields:
 *   All: All possible statuses as an array of strings.
 */
public static class StatusType
{
    /// <summary>
    /// Values of GameTable.Status; tables start as Created.
    /// </summary>
    public const string Created = "created";
    public const string Open = "open";
    public const string Active = "active";
    public const string Ended = "ended";
    public const string Cancelled = "cancelled";

    /// <summary>
    /// Lists every status declared above, for validating incoming values.
    /// </summary>
    public static readonly string[] All = { Created, Open, Active, Ended, Cancelled };
}
