/*
 * Holds the results of checking Timeline setup placements and turns failures into snake_case JSON
 * tool results. SetupAuthoringCheck carries a rejected timeline together with the deck choices a
 * caller may pick from. SetupReferenceCheck lists the steps that still place some content and the
 * assets that could not be read. Its RequireDeletionAllowed raises SetupReferenceException, whose
 * message and JSON depend on whether every asset was read.
 */
namespace DORROVAN.Shared.Data;

using System.Text.Json;

public sealed record SetupAuthoringCheck(
    string TimelineJson,
    string? Error,
    IReadOnlyList<InvalidSetupDeck> InvalidPlacements,
    IReadOnlyList<SetupDeckChoice> AvailableDecks,
    IReadOnlyList<string> UnreadablePaths)
{
    /// <summary>
    /// Validity rests only on Error being null; placements or unreadable paths alone do not make
    /// the check invalid.
    /// </summary>
    public bool IsValid => Error is null;

    public string ToToolResult()
    {
        // The snake_case policy also renames properties of the nested records, so
        // SetupDeckReference.PlayfieldPath is written as playfield_path.
        var JsonOptions = new JsonSerializerOptions { PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower };
        // success is always false because this result is only produced for a rejected timeline.
        return JsonSerializer.Serialize(new
        {
            success = false,
            error = Error,
            invalid_placements = InvalidPlacements,
            available_decks = AvailableDecks,
            unreadable_paths = UnreadablePaths,
            mcp_next_step = "Nothing was saved. Select an exact DeckId from available_decks; preserve existing identities when regenerating. An empty DeckId resolves only when the project holds ONE deck asset (its generation groups, e.g. Number Cards + Figure Cards, all stage as that one deck); with several decks name the intended deck by any of its generation-group DeckIds from available_decks — one PlaceComponentStep places the whole deck. If no choices are available, open and generate the intended deck first. Reload and retry any unreadable assets. Do not remove placements just to bypass validation."
        }, JsonOptions);
    }
}

public sealed record SetupDeckReference(
    string PlayfieldPath,
    string PlayfieldName,
    int StepNumber,
    string DeckId,
    bool Disabled);

public sealed record SetupReferenceCheck(
    IReadOnlyList<SetupDeckReference> References,
    IReadOnlyList<string> UnreadablePaths)
{
    /// <summary>
    /// Complete only when no Timeline asset was unreadable.
    /// </summary>
    public bool Complete => UnreadablePaths.Count == 0;

    public void RequireDeletionAllowed(bool force)
    {
        // An incomplete check always throws, even with force. For example, force set, two
        // references and no unreadable paths passes, while force set and one unreadable path
        // throws.
        if (!Complete || (!force && References.Count > 0))
            throw new SetupReferenceException(this);
    }
}

public sealed class SetupReferenceException(SetupReferenceCheck check)
    : InvalidOperationException(check.Complete
        ? $"{check.References.Count} Timeline {(check.References.Count == 1 ? "step still places" : "steps still place")} this content."
        : $"The project contains {check.UnreadablePaths.Count} Timeline asset(s) that could not be verified.")
{
    public SetupReferenceCheck Check { get; } = check;

    public string ToToolResult(bool canForce = false)
    {
        var JsonOptions = new JsonSerializerOptions { PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower };
        return JsonSerializer.Serialize(new
        {
            mcp_status = Check.Complete ? "setup_references_exist" : "setup_reference_check_incomplete",
            error = Message,
            references = Check.References,
            unreadable_paths = Check.UnreadablePaths,
            requires_force = Check.Complete && canForce,
            mcp_next_step = Check.Complete
                ? "Select the existing template and correct its formula with SetupFormulaAndGenerate. Keep the deck, template and generation group. To intentionally remove them, repair the named placements in Setup first." + (canForce ? " Alternatively, use force: true only after the user explicitly accepts breaking these placements." : " This tool does not support an override.")
                : "Reload the project and retry. force cannot bypass an incomplete reference check."
        }, JsonOptions);
    }
}
