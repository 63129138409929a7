/*
 * Defines the client contract for an in-game lobby session: an immutable turn record, the
 * ILobbyInGame interface and its dependency-injection registration. ILobbyInGame combines a
 * long-running RunAsync loop, a state query, Fire methods for session transitions, request methods
 * for tables, plays and invitations, and events raised to subscribers. Several members have
 * default interface bodies that throw NotSupportedException or ignore subscriptions, so
 * implementers only override what they support.
 */
using Microsoft.Extensions.DependencyInjection;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using lanrovel.shared.ClientServer.Common;
using System.Threading;

using lanrovel.shared.ClientServer.Models;
using lanrovel.shared.BGUI;

namespace lanrovel.client.FSM;

/// <summary>Concrete <see cref="lanrovel.shared.BGUI.IValidTurn"/>.</summary>
public sealed class ValidTurn : lanrovel.shared.BGUI.IValidTurn
{
    /// <summary>
    /// Stores every argument as given without validation; Timestamp stays null when the caller
    /// omits it.
    /// </summary>
    public ValidTurn(object payload, int turnIndex, string turnUid, string playerUid, string type, DateTime? timestamp = null)
    {
        Payload = payload;
        TurnIndex = turnIndex;
        TurnUid = turnUid;
        PlayerUid = playerUid;
        Type = type;
        Timestamp = timestamp;
    }

    public object Payload { get; }
    public int TurnIndex { get; }
    public string TurnUid { get; }
    public string PlayerUid { get; }
    public string Type { get; }
    public DateTime? Timestamp { get; }
}

/// <summary>
/// Extends IAsyncDisposable, so holders of a session should release it with DisposeAsync.
/// </summary>
public interface ILobbyInGame : IAsyncDisposable
{   
    Task RunAsync(CancellationToken ct);
    lanrovel.shared.BGUI.State GetState();
    PlayCertificate PlayCertificate { get; }
    Task FireOutOfGameError();
    Task FireForfeit();
    Task FireQuit();
    Task FireGoToLobby();
    Task SendCliCli(string cType, string cPayload, string to);
    Task<lanrovel.shared.BGUI.SendPlayResponse> SendPlay(int turnIndex, string author, object payload);
    Task<lanrovel.shared.BGUI.ITableInfo> SendJoinTable(string tableUid);
    Task<lanrovel.shared.BGUI.ITableInfo> SendObserveTable(string tableUid);
    Task SendLeaveTable();
    Task<lanrovel.shared.BGUI.ITableInfo> SendCreateTable(lanrovel.shared.BGUI.ITableInfo table, List<lanrovel.shared.BGUI.IValidTurn>? replayTurns = null);
    Task<(string tableUid, string ticket)> CreateDetachedTable(lanrovel.shared.BGUI.ITableInfo table);
    Task<lanrovel.shared.BGUI.ITableInfo> SendOpenDetachedTable(string ticket);
    Task<string> GetTableStatus(string tableUid);
    Task SendEndTable(List<GameScore> scores);
    Task SendActivateTable();
    Task SendQueryState();

    /// <summary>
    /// This one-argument overload has no default body and must be implemented, unlike the
    /// two-argument overload below.
    /// </summary>
    Task SendAllocatePlayers(List<AllocatedPlayer> allocated);

    Task<Invitation> InvitePlayer(string inviterUserUid, string inviteeUserUid, string tableUid, string grants = "");
    Task<PagedList<Invitation>> GetInvitations();
    Task<Invitation> AcceptInvitation(string invitationUid);
    Task<Invitation> DeclineInvitation(string invitationUid);
    Task<List<ITableInfo>> ListTables();
    event TableActivationHandler? TableActivation;
    event GameEndedHandler? GameEnded;
    event EnterStateHandler? EnterState;
    event BoardUpdatedHandler? BoardUpdated;
    event CliCliHandler? CliCli;
    event PlayersChangedHandler? PlayersChanged;
    event AcceptPayloadHandler? AcceptPayload;

    /// <summary>
    /// The default body does not fall back to the one-argument overload, so calling it on an
    /// implementation that does not override it throws.
    /// </summary>
    public Task SendAllocatePlayers(List<AllocatedPlayer> allocated, IReadOnlyCollection<string> knownUserUids)
    {
        throw new NotSupportedException("SendAllocatePlayers with a known roster is not implemented by this session");
    }

    public Task SendTableScore(List<GameScore> scores)
    {
        throw new NotSupportedException("SendTableScore is not implemented by this session");
    }

    public Task<(string tableUid, string ticket)> CreateNextTable(string previousTableUid, lanrovel.shared.BGUI.ITableInfo table)
    {
        throw new NotSupportedException("CreateNextTable is not implemented by this session");
    }

    public Task SendTableSwap(string ticket)
    {
        throw new NotSupportedException("SendTableSwap is not implemented by this session");
    }

    /// <summary>
    /// The empty accessors accept and discard handlers, so subscribers are never called unless the
    /// implementing class declares its own event.
    /// </summary>
    public event TableGoneHandler? TableGone
    {
        add { }
        remove { }
    }

    public event TableSwappedHandler? TableSwapped
    {
        add { }
        remove { }
    }
}

public static class LobbyInGameServiceExtensions
{
    public static IServiceCollection AddLobbyInGame(this IServiceCollection services)
    {
        // As a singleton, every resolution of ILobbyInGame from the same provider returns one
        // shared LobbyInGameImpl.
        services.AddSingleton<ILobbyInGame, LobbyInGameImpl>();
        return services;
    }
}
