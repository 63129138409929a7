using lanrovel.plugins.models;

namespace lanrovel.plugins.interfaces;

/// <summary>
/// Plugin contract for follow-up effects: after a move, a completed manipulation, a button
/// click, a dialog result, a requested card flip or a card face change. Every hook except
/// GetAutoCompleteMoves defaults to an empty result.
/// </summary>
public interface IAutoComplete : IPlugin
{
    /// <summary>
    /// The host reads this value to order plugins; whether higher or lower runs first is not fixed
    /// here.
    /// </summary>
    int Priority { get; }

    /// <summary>
    /// This is the only hook without a default, so every implementer must supply it.
    /// </summary>
    AutoCompleteResult GetAutoCompleteMoves(BoardContextForMove context, Move lastMove);

    /// <summary>
    /// Each default returns a new empty result, so HasEffects is false and nothing runs.
    /// </summary>
    AutoCompleteResult OnManipulationCompleted(BoardContextForMove context, List<ContainerDto> affectedContainers)
        => new();

    AutoCompleteResult OnButtonClick(BoardContextForMove context, int containerIndex, int groupIndex, int sequenceIndex)
        => new();

    AutoCompleteResult OnDialogResult(BoardContextForMove context, string dialogId, Dictionary<string, string> selections)
        => new();

    AutoCompleteResult OnCardFlipRequested(BoardContextForMove context, CardLocation location, Card card, bool toFaceUp)
        => new();

    AutoCompleteResult OnCardFaceChanged(BoardContextForMove context, List<ContainerDto> faceChangedContainers)
        => new();
}

/// <summary>
/// The plugin result — a list of steps, run in order.
/// </summary>
public sealed class AutoCompleteResult
{
    /// <summary>Steps to execute, in order.</summary>
    public List<AutoCompleteStep> Steps { get; set; } = new();

    /// <summary>
    /// This is derived only from Steps, so a result that sets just LocalOnly still counts as having
    /// no effects.
    /// </summary>
    public bool HasEffects => Steps.Count > 0;
    /// <summary>
    /// The flag is separate from Steps, and false unless a plugin sets it.
    /// </summary>
    public bool LocalOnly { get; set; }
}

/// <summary>
/// A single autocomplete step.
/// </summary>
[Serializable]
public sealed class AutoCompleteStep
{
    /// <summary>What this step does: "toast", "delay", "move", "reveal" or "ui".</summary>
    public string Type { get; set; } = "";

    /// <summary>The move to submit.</summary>
    public MoveBase? Move { get; set; }

    /// <summary>Toast text.</summary>
    public string Message { get; set; } = "";

    /// <summary>Pause duration (ms).</summary>
    public int DurationMs { get; set; }

    /// <summary>Cards to show face-up.</summary>
    public List<string> CardGuids { get; set; } = new();

    /// <summary>Source location for the reveal.</summary>
    public CardLocation? Location { get; set; }

    /// <summary>
    /// Target face-up state for a reveal. <c>true</c> = face up (default),
    /// <c>false</c> = hide.
    /// </summary>
    public bool FaceUp { get; set; } = true;

    /// <summary>UI component update.</summary>
    public UIUpdate? UIUpdate { get; set; }

    /// <summary>Factory: advisory toast.</summary>
    public static AutoCompleteStep MakeToast(string message, int durationMs)
        => new() { Type = "toast", Message = message, DurationMs = durationMs };

    /// <summary>Factory: pure pause.</summary>
    public static AutoCompleteStep MakeDelay(int durationMs)
        => new() { Type = "delay", DurationMs = durationMs };

    /// <summary>Factory: state-changing move.</summary>
    public static AutoCompleteStep MakeMove(Move move)
        => new() { Type = "move", Move = move };

    /// <summary>
    /// Factory: face-up reveal for the listed cards.
    /// </summary>
    public static AutoCompleteStep MakeReveal(List<string> cardGuids, CardLocation location)
        => new() { Type = "reveal", CardGuids = cardGuids, Location = location, FaceUp = true };

    /// <summary>
    /// Factory: face-state change for the listed cards. Set <paramref name="faceUp"/>
    /// to <c>true</c> to show the cards face up, <c>false</c> to hide them.
    /// </summary>
    public static AutoCompleteStep MakeFlip(List<string> cardGuids, CardLocation location, bool faceUp)
        => new() { Type = "reveal", CardGuids = cardGuids, Location = location, FaceUp = faceUp };

    /// <summary>Factory: UI component update.</summary>
    public static AutoCompleteStep MakeUIUpdate(UIUpdate update)
        => new() { Type = "ui", UIUpdate = update };
}
