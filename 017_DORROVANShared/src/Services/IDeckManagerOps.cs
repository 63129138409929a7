namespace DORROVAN.Shared.Services;

/// <summary>
/// Abstracts all server interactions needed by the DeckManager.
/// Implementations handle platform-specific transport (TRPC, etc.).
/// </summary>
public interface IDeckManagerOps
{
    // ─── Template Management ───

    /// <summary>
    /// Open the editor for a specific template. Navigates to the editing page.
    /// </summary>
    void OpenTemplateEditor(string templateId, string? templateName = null);

    /// <summary>
    /// Open the create-template blade. Creates a new template card with a random
    /// name, adds it to the list, and opens it for editing.
    /// </summary>
    void OpenCreateTemplate();

    /// <summary>
    /// Create a new template card (empty) without navigating.
    /// </summary>
    Task<string?> CreateTemplateAsync();

    /// <summary>
    /// Create a new template card with a specific name without navigating.
    /// </summary>
    Task<string?> CreateTemplateWithNameAsync(string name);

    /// <summary>
    /// Open the importer for template cards.
    /// </summary>
    void OpenImportTemplate();

    /// <summary>
    /// Open the card instance editor for a specific card in the playtest area.
    /// </summary>
    void OpenCardEditor(string cardInstancePath);

    /// <summary>
    /// Open the deck composer for a specific template blade page.
    /// </summary>
    void OpenDeckComposer(string templateId, string? templateName = null);

    /// <summary>
    /// Generate a single card instance from a template (random values).
    /// </summary>
    Task GenerateSingleCardAsync(string projectUid, string deckAssetPath, string templateId);

    /// <summary>
    /// Open the tagging editor for batch tag management.
    /// </summary>
    void OpenTagging(string templateId);

    /// <summary>
    /// Open the semantic assignment editor for designer-driven text extraction.
    /// </summary>
    void OpenSemantic(string templateId);

    /// <summary>
    /// Delete a template card from the deck.
    /// </summary>
    /// <returns>
    /// True if the template was deleted, false if the user cancelled
    /// (e.g. chose to Manage Setup). The caller uses this to skip pruning the
    /// blade's _templates list when nothing actually changed.
    /// </returns>
    /// <param name="onProgress">
    /// Optional reporter pushed live progress (PV-20):
    /// negative = indeterminate (e.g. awaiting Setup-reference check),
    /// 0..1 = determinate fraction of card-instance deletions complete,
    /// 1 = done.
    /// </param>
    Task<bool> DeleteTemplateAsync(string projectUid, string deckAssetPath, string templateEnvelopePath, Action<float>? onProgress = null);

    /// <summary>
    /// Duplicate a template card.
    /// </summary>
    Task DuplicateTemplateAsync(string projectUid, string deckAssetPath, string templateEnvelopePath);

    /// <summary>
    /// Show an inline rename field for a template card.
    /// </summary>
    void RenameTemplate(string templateId);

    /// <summary>
    /// Show a confirmation modal for deleting templates.
    /// </summary>
    void ConfirmDeleteTemplates(string templateName, int count, Action onConfirmed);

    /// <summary>
    /// Show a context menu popup for a deck manager card (used on mobile where right-click isn't available).
    /// </summary>
    void ShowTemplateContextMenu(string templateId, IReadOnlyList<ContextMenuAction> actions, float x = 0, float y = 0);

    /// <summary>
    /// Fires after any template CRUD operation (create, delete, duplicate, import, rename).
    /// Used by companion editors to refresh their tripwire footer.
    /// </summary>
    event Action? OnTemplateListChanged;

    /// <summary>
    /// Delete with explicit Setup-referenced override. VPlayer uses this to
    /// implement "Manage Setup" — delete the card, then immediately invoke
    /// TemplateSetupRefWarning + navigate to Setup to strip the references.
    /// </summary>
    Task<bool> DeleteTemplateAsync(string projectUid, string deckAssetPath, string templateEnvelopePath, bool force, Action<float>? onProgress = null)
        => force
            ? throw new System.NotSupportedException("This platform does not support overriding Setup references.")
            : DeleteTemplateAsync(projectUid, deckAssetPath, templateEnvelopePath, onProgress);
}

/// <summary>
/// Represents an action in a context menu popup.
/// </summary>
public class ContextMenuAction
{
    /// <summary>
    /// Empty-labelled separators leave Label and Callback null, so read IsSeparator before using
    /// either.
    /// </summary>
    public string Label { get; }
    public Action Callback { get; }
    public bool IsSeparator { get; }

    /// <summary>
    /// Only this constructor sets Label and Callback; IsSeparator stays false here.
    /// </summary>
    public ContextMenuAction(string label, Action callback)
    {
        Label = label;
        Callback = callback;
    }

    /// <summary>
    /// Private so separators can only come from Separator(), which keeps a separator from ever
    /// carrying a label or callback.
    /// </summary>
    private ContextMenuAction()
    {
        IsSeparator = true;
    }

    /// <summary>
    /// Each call returns a new instance; separators are not shared.
    /// </summary>
    public static ContextMenuAction Separator() => new();
}
