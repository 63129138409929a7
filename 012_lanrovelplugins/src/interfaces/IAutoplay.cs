using lanrovel.plugins.models;

namespace lanrovel.plugins.interfaces;

/// <summary>
/// An automated play that follows a preceding Move.
/// A Move is made and then an extra Move is made. 
/// The typical use case would be to check previous results and make a new Move based on those results.
/// </summary>
public interface IAutoPlay
{   
    /// <summary>
    /// This contract does not extend IPlugin, unlike IAutoComplete.
    /// </summary>
    int Priority { get; }
    /// <summary>
    /// The moves are built from lastMove, the move that was just made.
    /// </summary>
    List<Move> GetAutoPlayMoves(BoardContextForMove context, Move lastMove);
}
