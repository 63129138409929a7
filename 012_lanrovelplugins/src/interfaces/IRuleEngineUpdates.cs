/*
 * Declares what a rule-engine host must provide: adding components, applying commands and moves,
 * pushing state to the scene and UI, deck and component queries, seeded random numbers, and server
 * messages. Only signatures are shown, so any call order or behaviour is up to the implementation.
 */
using lanrovel.plugins.models;

namespace lanrovel.plugins.interfaces;

public interface IRuleEngineUpdates
{
  void AddComponent(string componentType, string jsonSettings);
  void ExecuteCommand(string command, bool isUndo);
  void LoadPrefabComponents();
  /// <summary>
  /// Only the two server calls return Task and can be awaited; all other members run synchronously.
  /// </summary>
  Task SendServerMove(IStandaloneTurn standAloneTurn);
  Task SendServerGameOver();

  int GetNumLandingPads(int siteIndex, int groupIndex);
  List<DeckInfo> GetDecksInformation();
  void UpdateCardState(Card card, CardLocation source);
  void UpdateScene(StateV2 state);
  void DebugScene(StateV2 state);
  void ResetGameToInitialState(StateV2 originalState);

  void SetOrderOfCardsInDeck(int deckGroupIndex, List<Card> cards);
  bool MoveCard(Move move);
  int GetNextRandomNumber();
  void ResetSeed(int seed);
  void UpdateUIState(UIUpdate update);

  List<DorrovanComponentInfo> GetDorrovanComponentsInfoV2();
  void SyncGameState_v2(StateV2 stateV2);

  void UpdateCardStateV2(Card card, ContainerAddress containerAddress);
}
