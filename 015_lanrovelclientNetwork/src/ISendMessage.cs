using lanrovel.shared.ClientServer.Models;

namespace lanrovel.client.Network;

/// <summary>
/// Operations that end in SendRequestAndWaitAsync wait for a server reply or the timeout.
/// LeaveTable, QueryState, CliCli, ActivateTable, AcceptPlayer and AllocatePlayers only send.
/// </summary>
public interface ISendMessage
{
    // Send an OpenTable message
    Task OpenTable(GameTable gameTable, GamePlayer gamePlayer);
    
    // Send a JoinTable message
    Task JoinTable(GamePlayer gamePlayer);

    // Send a LeaveTable message
    Task LeaveTable();

    // Send an End Table message
    Task EndTable(List<GameScore> scores);

    // Send a TableScore message
    Task TableScore(List<GameScore> scores);

    /// <summary>
    /// Swap to a new table and keep the old turns.
    /// </summary>
    /// <param name="nextTable">The next table</param>
    /// <returns></returns>
    Task TableSwap(GameTable nextTable);

    // Send a Play message
    Task<PlayResponse> Play(string type, int turnIndex, object payload);

    // Send a QueryState message; QueryState have no response
    Task QueryState();

    /// <summary>
    /// Sends a client-to-client message with type cType and payload cPayload, addressed to the uid
    /// in to. No reply is awaited.
    /// </summary>
    Task CliCli(string cType, string cPayload, string to);

    // Ask the server to activate its table now.
    Task ActivateTable();

    // Accept a player that requires jury approval (response to PlayerJoinRequestNotif).
    Task AcceptPlayer(string playerUid);

    // Push the full allocation array to the server up front.
    Task AllocatePlayers(List<AllocatedPlayer> allocated);

    // Same, with the uids of the known users.
    Task AllocatePlayers(List<AllocatedPlayer> allocated, IReadOnlyCollection<string> knownUserUids);
}
