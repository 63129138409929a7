using System.Runtime.CompilerServices;

using lanrovel.client.FSM;
using lanrovel.client.Network;
using lanrovel.shared.BGUI;
using lanrovel.shared.ClientServer.Common;
using lanrovel.shared.ClientServer.Models;
using TableActivationHandler = lanrovel.client.FSM.TableActivationHandler;
using GameEndedHandler = lanrovel.client.FSM.GameEndedHandler;

namespace lanrovel.lib.BotRunner;

/// <summary>
/// An always-absent <see cref="ILobbyInGame"/>: the simulation never talks to a server,
/// so the SignalR methods fail loudly if something ever reaches one.
/// </summary>
internal sealed class OfflineLobbyInGame : ILobbyInGame
{
    // an always-absent seam raises no events
    public event TableActivationHandler? TableActivation { add { } remove { } }
    /// <summary>
    /// Subscribing and unsubscribing both succeed silently, so code that wires handlers during
    /// setup does not fail.
    /// </summary>
    public event GameEndedHandler? GameEnded { add { } remove { } }
    public event EnterStateHandler? EnterState { add { } remove { } }
    public event BoardUpdatedHandler? BoardUpdated { add { } remove { } }
    public event CliCliHandler? CliCli { add { } remove { } }
    public event PlayersChangedHandler? PlayersChanged { add { } remove { } }
    public event AcceptPayloadHandler? AcceptPayload { add { } remove { } }

    /// <summary>
    /// On a property getter, CallerMemberName yields the property name, so the message reads
    /// "ILobbyInGame.PlayCertificate: …".
    /// </summary>
    public PlayCertificate PlayCertificate => throw Offline();
    /// <summary>
    /// These throw at the call itself rather than returning a faulted Task, so the error surfaces
    /// before any await.
    /// </summary>
    public Task RunAsync(CancellationToken ct) => throw Offline();
    public State GetState() => throw Offline();
    public Task FireOutOfGameError() => throw Offline();
    public Task FireForfeit() => throw Offline();
    public Task FireQuit() => throw Offline();
    public Task FireGoToLobby() => throw Offline();
    public Task SendCliCli(string cType, string cPayload, string to) => throw Offline();
    public Task<SendPlayResponse> SendPlay(int turnIndex, string author, object payload) => throw Offline();
    public Task<ITableInfo> SendJoinTable(string tableUid) => throw Offline();
    public Task<ITableInfo> SendObserveTable(string tableUid) => throw Offline();
    public Task SendLeaveTable() => throw Offline();
    public Task<ITableInfo> SendCreateTable(ITableInfo table, List<IValidTurn>? replayTurns = null) => throw Offline();
    public Task<(string tableUid, string ticket)> CreateDetachedTable(ITableInfo table) => throw Offline();
    public Task<ITableInfo> SendOpenDetachedTable(string ticket) => throw Offline();
    public Task<string> GetTableStatus(string tableUid) => throw Offline();
    public Task SendEndTable(List<GameScore>? scores) => throw Offline();
    public Task SendActivateTable() => throw Offline();
    public Task SendQueryState() => throw Offline();
    public Task SendAllocatePlayers(List<AllocatedPlayer> allocated) => throw Offline();
    /// <summary>
    /// Both overloads report the same member name, "SendAllocatePlayers", so the message does not
    /// tell them apart.
    /// </summary>
    public Task SendAllocatePlayers(List<AllocatedPlayer> allocated, IReadOnlyCollection<string> knownUserUids)
        => throw Offline();
    public Task<Invitation> InvitePlayer(
        string inviterUserUid, string inviteeUserUid, string tableUid, string grants = "")
        => throw Offline();
    public Task<PagedList<Invitation>> GetInvitations() => throw Offline();
    public Task<Invitation> AcceptInvitation(string invitationUid) => throw Offline();
    public Task<Invitation> DeclineInvitation(string invitationUid) => throw Offline();
    public Task<List<ITableInfo>> ListTables() => throw Offline();

    /// <summary>
    /// DisposeAsync is the one member that does not throw, so disposing the service provider, which
    /// owns this singleton, still completes normally.
    /// </summary>
    public ValueTask DisposeAsync() => ValueTask.CompletedTask;

    /// <summary>
    /// Offline returns the exception instead of throwing it, so each member's throw expression
    /// raises it from that member. For example, SendPlay produces "ILobbyInGame.SendPlay: the bot
    /// runner is offline …".
    /// </summary>
    private static NotSupportedException Offline([CallerMemberName] string member = "")
        => new($"ILobbyInGame.{member}: the bot runner is offline — a simulation never talks to the table server.");
}

/// <summary>
/// An always-absent <see cref="ILogin"/>: a simulation has no signed-in user.
/// </summary>
internal sealed class OfflineLogin : ILogin
{
  public string AccessToken() => throw Offline();
  public string UserUid() => throw Offline();
  public string Username() => throw Offline();
  public List<string> Roles() => throw Offline();
  public bool HasRole(string role) => throw Offline();
  /// <summary>
  /// IsAuthenticated also throws instead of returning false, so even a sign-in check ends the call.
  /// </summary>
  public bool IsAuthenticated() => throw Offline();

  /// <summary>
  /// This is the same helper as the lobby's, with the message prefixed "ILogin.".
  /// </summary>
  private static NotSupportedException Offline([CallerMemberName] string member = "")
    => new($"ILogin.{member}: the bot runner is offline — a simulation has no signed-in user.");
}
