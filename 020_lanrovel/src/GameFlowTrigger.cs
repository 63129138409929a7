/// <summary>
/// Events that move the game flow between its states, including starting a new game.
/// </summary>
internal enum GameFlowTrigger
{
    GameInitialized,
    CardsDealt,
    GameWon,
    NewGame
}
