namespace DORROVAN.Shared.Services;

/// <summary>
/// Phase 18b — per-template card-count info returned by
/// <see cref="IGameComponentsOps.GetDeckTemplateInfosAsync"/>. Used by the deck
/// detail row card-count derivation (sum of CardCount across templates).
///
/// TemplateId is the cardTemplate slot asset path (also the manifest item's
/// Path field for this slot — same identifier callers join against).
/// </summary>
public class DeckTemplateInfo
{
    /// <summary>
    /// Both strings default to empty rather than null.
    /// </summary>
    public string TemplateId { get; set; } = "";
    public string TemplateName { get; set; } = "";
    /// <summary>
    /// The deck row total is the sum of this across templates.
    /// </summary>
    public int CardCount { get; set; }
}
