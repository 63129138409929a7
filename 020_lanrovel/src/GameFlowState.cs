/// <summary>
/// States of the game flow, from setup through dealing and play to a win.
/// </summary>
internal enum GameFlowState
{
    GameSetup,
    DealCards,
    Play,
    GameWon
}
