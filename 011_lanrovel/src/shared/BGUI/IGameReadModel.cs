using lanrovel.plugins.interfaces;
using lanrovel.plugins.models;

namespace lanrovel.shared.BGUI;

public interface IGameReadModel
{
    StateV2 GetBoardState();

    List<Rule_Engine_GameTurn> GetCurrentGameTurns();

    List<ManipulationFunction> GetAvailableManipulations(string context);
    UiSortHandPreview UiSortHandPreview(int site);

    /// <summary>
    /// The members below have defaults: no plugin states, null rejection reasons, an empty JSON
    /// array "[]" and seed 0.
    /// </summary>
    bool HasAutoCompleteRules { get; }

    /// <summary>
    /// Timestamp of the most-recent replayed turn while replay is active;
    /// null otherwise.
    /// </summary>
    DateTime? ApplyingTurnTimestamp { get; }

    // Game autoplay: selects the next action for a player's site.
    AutoplayAction RequestAutoplayAction(int playerSite);

    /// <summary>
    /// Every autoplay candidate for <paramref name="playerSite"/>.
    /// </summary>
    IReadOnlyList<AutoplayAction> RequestAutoplayCandidates(int playerSite);

    /// <summary>
    /// Plugin-published game-level state, keyed by publishing plugin name.
    /// </summary>
    Dictionary<string, string> GetPluginPublicStates() => new();

    /// <summary>
    /// Most recent explicit move-rejection reason.
    /// </summary>
    string LastMoveRejectReason { get => null; }

    /// <summary>
    /// Assembles a rejection reason for the given move.
    /// </summary>
    string ExplainMoveRejection(Move move) => null;

    /// <summary>
    /// JSON dump of the auto-complete checks.
    /// </summary>
    string GetAutoStartDiagnosticsJson() => "[]";

    /// <summary>
    /// Current board seed.
    /// </summary>
    int GameSeed => 0;
}
