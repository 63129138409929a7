/*
 * Callbacks the rule engine makes into the game surface. Every member has a default body, so
 * implementers override only what they need; the rest return empty lists, 0 or false, or do
 * nothing.
 */
using lanrovel.plugins.models;

namespace lanrovel.shared.BGUI;

/// <summary>
/// Game-surface methods the engine-side rule engine calls into.
/// </summary>
public interface IGameSurface
{
    List<DorrovanComponentInfo> GetDorrovanComponentsInfo() => new();
    List<DeckInfo> GetDecksInformation() => new();
    int GetNumLandingPads(int siteIndex, int groupIndex) => 0;
    int GetNextRandomNumber() => 0;
    void ResetSeed(int seed) { }
    void SyncGameState(StateV2 currentState) { }
    void UpdateScene(StateV2 state) { }
    void DebugScene(StateV2 state) { }
    void ResetGameToInitialState(StateV2 originalState) { }
    void UpdateCardState(Card card, ContainerAddress containerAddress) { }
    /// <summary>
    /// The default false reports that no card was moved.
    /// </summary>
    bool MoveCard(Move move) => false;
    void UpdateUIState(UIUpdate update) { }
    void ExecuteCommand(string command, bool isUndo) { }
}
