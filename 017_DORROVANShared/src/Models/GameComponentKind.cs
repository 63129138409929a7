namespace DORROVAN.Shared.Models;

/// <summary>Kind of a game component in a project (Games page rows, badges).</summary>
public enum GameComponentKind
{
    Deck,
    Playfield,
    Dice,
    Token,
    Playmat,
    Board
}
