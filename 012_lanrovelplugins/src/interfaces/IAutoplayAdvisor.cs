using lanrovel.plugins.helpers;
using lanrovel.plugins.models;

namespace lanrovel.plugins.interfaces
{
    /// <summary>
    /// Plugin contract for game-specific autoplay advice. Plugins only answer
    /// "what would I play here?".
    /// </summary>
    public interface IAutoplayAdvisor : IPlugin
    {
        string GameName { get; }

        /// <summary>
        /// Returns one suggested AutoplayAction based on the current board state, or null if
        /// there is no good suggestion.
        ///
        /// The action may be a move (PlayCard), a button click (ClickButton),
        /// or a plugin manipulation (RunManipulation).
        /// </summary>
        AutoplayAction? SuggestAction(BoardContextForMove context, int playerSite);

        /// <summary>
        /// Returns every viable candidate action in preference order (best first), so a caller
        /// that rejects the best can try the next. The default forwards to SuggestAction and
        /// so offers at most one candidate.
        /// </summary>
        IReadOnlyList<AutoplayAction> RankCandidateActions(BoardContextForMove context, int playerSite)
        {
            // The default calls SuggestAction, so a plugin that overrides only that method still
            // gets a ranking of at most one entry.
            AutoplayAction? action = SuggestAction(context, playerSite);
            // An empty array rather than null means "no candidates", so callers can iterate
            // without a null check.
            return action == null ? Array.Empty<AutoplayAction>() : new[] { action };
        }
    }
}
