using lanrovel.shared.ClientServer.Common;
using lanrovel.shared.ClientServer.Models;
using lanrovel.shared.TablesMgr;

namespace lanrovel.client.Network;

/// <summary>
/// Interface for accessing Tables Management services
/// </summary>
public interface ITablesMgrApi
{
    /// <summary>
    /// Creates a new table
    /// </summary>
    /// <param name="req">The table creation request</param>
    /// <returns>A join response containing table information</returns>
    Task<JoinResponse> CreateTable(TableCreateRequest req);

    /// <summary>
    /// Creates the next table following the given table.
    /// </summary>
    Task<JoinResponse> NextTable(string tableUid, TableCreateRequest? req = null);

    /// <summary>
    /// Joins an existing table
    /// </summary>
    /// <param name="tableUid">The UID of the table to join</param>
    /// <returns>A join response containing table information</returns>
    Task<JoinResponse> JoinTable(string tableUid);

    /// <summary>
    /// Joins an existing table in observer mode
    /// </summary>
    /// <param name="tableUid">The UID of the table to observe</param>
    /// <returns>A join response containing table information</returns>
    Task<JoinResponse> ObserveTable(string tableUid);

    /// <summary>
    /// Sets the bot players for a table.
    /// </summary>
    Task<List<GamePlayer>> SetTableBots(string tableUid, List<AllocatedPlayer> seats);

    /// <summary>
    /// Gets details about a specific table
    /// </summary>
    /// <param name="tableUid">The UID of the table to retrieve</param>
    /// <returns>The table information</returns>
    Task<GameTable> GetTable(string tableUid);

    /// <summary>
    /// Gets all players at a specific table
    /// </summary>
    /// <param name="tableUid">The UID of the table</param>
    /// <returns>List of game players</returns>
    Task<List<GamePlayer>> GetTablePlayers(string tableUid);

    /// <summary>
    /// Lists tables based on query parameters
    /// </summary>
    /// <param name="queryParams">The query parameters for filtering and pagination</param>
    /// <returns>Paginated list of tables</returns>
    Task<PagedList<GameTable>> ListTables(TableQueryParams queryParams);

    /// <summary>
    /// Invites a player to a table
    /// </summary>
    /// <param name="inviterUserUid">The UID of the inviting user</param>
    /// <param name="inviteeUserUid">The UID of the invited user</param>
    /// <param name="tableUid">The UID of the table</param>
    /// <param name="grants">The session token grants</param>
    /// <returns>The created invitation</returns>
    Task<Invitation> InvitePlayer(string inviterUserUid, string inviteeUserUid, string tableUid,
        string grants = "");

    /// <summary>
    /// Gets invitations for the current user
    /// </summary>
    /// <returns>Paginated list of invitations</returns>
    Task<PagedList<Invitation>> GetInvitations();

    /// <summary>
    /// Accepts an invitation
    /// </summary>
    /// <param name="invitationUid">The UID of the invitation to accept</param>
    /// <returns>The updated invitation</returns>
    Task<Invitation> AcceptInvitation(string invitationUid);

    /// <summary>
    /// Declines an invitation
    /// </summary>
    /// <param name="invitationUid">The UID of the invitation to decline</param>
    /// <returns>The updated invitation</returns>
    Task<Invitation> DeclineInvitation(string invitationUid);
}
