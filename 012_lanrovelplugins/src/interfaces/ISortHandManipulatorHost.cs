using lanrovel.plugins.models;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace lanrovel.plugins.interfaces
{
    // This interface represents the capabilities that the host application must provide to the SortHandManipulator plugin. 
    // This includes logging functions, access to card locations as provided by RuleEngine plugin.
    public interface ISortHandManipulatorHost
    {
        void LogError(string message);
        void LogWarning(string message);
        void LogInfo(string message);
        void LogDebug(string message);

        List<Card> GetPile(CardLocation location);

        void UpdateAllCardStates();
        void SyncGameState_v2();
        bool UpdateContainerCards(ContainerAddress address, List<Card> cards);
        string GetCardString(Card card);

        bool MoveCard(Move move);

        List<Card> GetPileByAddress(int sourceContainerIndex, int sourceGroupIndex, int sourceSequenceIndex);
        List<Card> GetPileByAddress(ContainerAddress address);

        Task<bool> ProcessCompleteMove(Move move);

        /// <summary>
        /// The current game state.
        /// </summary>
        StateV2 gameStateV2 { get; }

        ICardLocationManagerV2 cardLocationManagerV2 { get; }

        /// <summary>
        /// The mechanism for a plugin to declare what a plugin action changed (labels,
        /// containers, UI components). <see cref="SetEngineLabel"/> routes here.
        /// </summary>
        IRuleEngineUpdates ruleEngineUpdates { get; }
        /// <summary>
        /// This is the seat index of the local player.
        /// </summary>
        int playerIndex { get; }

        /// <summary>
        /// This count grows as players join and can stay below targetPlayerCount until the lobby is
        /// full.
        /// </summary>
        int playerCount { get; }

        /// <summary>
        /// Number of seats the lobby will start the game with. Distinct from
        /// <see cref="playerCount"/>, which grows as players join.
        /// </summary>
        int targetPlayerCount { get; }

        /// <summary>
        /// Maps a wire player UID to its seat index.
        /// </summary>
        int GetPlayerSeat(string playerUid) => 0;

        /// <summary>
        /// Sets an engine label: declares a Label UI update for container 0, group
        /// <paramref name="groupIndex"/> and sequence <paramref name="sequenceIndex"/>.
        /// </summary>
        void SetEngineLabel(int groupIndex, string value, int sequenceIndex = 0)
            => ruleEngineUpdates.UpdateUIState(new UIUpdate
            {
                ComponentType = "Label",
                ContainerIndex = 0,
                GroupIndex = groupIndex,
                SequenceIndex = sequenceIndex,
                Text = value,
            });

        /// <summary>
        /// Human-readable label values as of this dispatch.
        /// </summary>
        IReadOnlyDictionary<string, string> LabelValues { get; }

        /// <summary>
        /// Milliseconds the game's current animations are calculated to last from this
        /// call. 0 (no delay) when nothing is animating.
        /// </summary>
        int AnimationPacingMs => 0;
    }
}
