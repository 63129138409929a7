/*
 * Names the invitation actions; All holds the single join_table value.
 */
namespace lanrovel.shared.ClientServer.Models;

public static class InvitationActions
{
    public const string JoinTable = "join_table";

    public static readonly string[] All = { JoinTable };
}
