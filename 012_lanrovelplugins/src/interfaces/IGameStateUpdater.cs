/*
 * Contract for a state-owning plugin: it registers players, builds the initial state, lists legal
 * actions per player, and applies an action to return the next state and its moves.
 */
using lanrovel.plugins.models;
using System.Collections.Generic;

namespace lanrovel.plugins.interfaces
{
    public interface IGameStateUpdater : IPlugin
    {
        void InitializePlayers(string[] playerUids);
        StateV2 CreateInitialState();
        PlayerLegalActionsDTO[] GetAvailableActions(StateV2 state);
        ApplyActionResponse ApplyAction(StateV2 state, PlayerActionDTO action);
    }

    public sealed class ApplyActionResponse
    {
        public required StateV2 State { get; set; }
        public List<MoveBase> Moves { get; set; } = new();    
    }
}
