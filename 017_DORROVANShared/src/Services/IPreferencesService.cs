using DORROVAN.Shared.Preferences;

namespace DORROVAN.Shared.Services;

/// <summary>
/// Persists user-level UI preferences: scaling mode, manual scale factor, grid density,
/// and preferred font size.
/// </summary>
public interface IPreferencesService
{
    /// <summary>
    /// Raised after any setter writes through, so listeners re-read values rather than receiving
    /// the changed field.
    /// </summary>
    event Action OnPreferencesChanged;

    /// <summary>
    /// Await this before reading any getter; preferences are loaded asynchronously from storage.
    /// </summary>
    Task InitializeAsync();

    // ---------- getters ----------
    UIScalingMode    GetUIScalingMode();
    /// <summary>
    /// Only meaningful when the scaling mode is manual; other modes compute scale themselves.
    /// </summary>
    float            GetUIScale();
    CardGridDensity  GetCardGridDensity();
    FontSize         GetFontSize();
    AppTheme         GetTheme();

    /// <summary>
    /// Resolves the chosen theme to a concrete light or dark answer, so callers need not interpret
    /// the theme value.
    /// </summary>
    bool IsEffectiveDarkTheme();
    EditorCanvasTheme GetEditorCanvasTheme();

    string            GetMouseZoomCenter();
    ScrollBehaviorMode GetScrollBehaviorMode();

    bool GetShowRulersOnStartup();
    bool GetShowGridOnStartup();

    bool GetEnableFormulaDump();
    bool GetEnableGridTool();
    bool GetEnableHexGridTool();

    /// <summary>
    /// Kept alongside the newer sound switches below; each is stored and set independently.
    /// </summary>
    bool GetEnableSFX();

    /// <summary>Master sound switch.</summary>
    bool GetSoundEnabled();
    /// <summary>Shared 0–100 interaction-sound volume.</summary>
    int  GetSoundVolume();
    /// <summary>Card-movement sounds (flip / move / draw / discard / cards-to-hand).</summary>
    bool GetSoundCardsEnabled();
    /// <summary>Dice-bundle sounds.</summary>
    bool GetSoundDiceEnabled();
    /// <summary>Shuffle / deal sounds.</summary>
    bool GetSoundShuffleDealEnabled();
    /// <summary>Placed-token sounds.</summary>
    bool GetSoundPiecesEnabled();

    /// <summary>
    /// Left-handed mode is a single persisted flag; layout mirroring is up to the consumers.
    /// </summary>
    bool GetLeftHandedMode();

    ProjectSortField GetProjectSortField();
    ProjectSortDirection GetProjectSortDirection();

    GamesLibraryViewMode GetGamesLibraryViewMode();
    bool GetGamesLibraryMyCollapsed();
    bool GetGamesLibraryPublicCollapsed();
    bool GetGamesLibraryShowAllMyProto();

    LibraryViewMode GetLibraryViewMode();
    LibraryItemSortField GetLibraryItemSortField();
    /// <summary>
    /// Library items reuse the project sort direction enum rather than having their own.
    /// </summary>
    ProjectSortDirection GetLibraryItemSortDirection();

    /// <summary>
    /// Reference value against which content scaling is measured, persisted as a plain integer.
    /// </summary>
    int GetContentScaleReference();

    bool GetContextualToolbarDocked();
    string GetContextualToolbarDockEdge();
    string GetLastCardSize();
    /// <summary>
    /// Returned as a read-only list; replace it wholesale through SetRecentFonts rather than
    /// mutating it.
    /// </summary>
    IReadOnlyList<string> GetRecentFonts();

    // ---------- setters (each one writes through and raises OnPreferencesChanged) ----------
    void SetUIScalingMode(UIScalingMode value);
    void SetUIScale(float value);
    void SetCardGridDensity(CardGridDensity value);
    void SetFontSize(FontSize value);
    void SetTheme(AppTheme value);
    void SetEditorCanvasTheme(EditorCanvasTheme value);

    void SetMouseZoomCenter(string value);
    void SetScrollBehaviorMode(ScrollBehaviorMode value);

    void SetShowRulersOnStartup(bool value);
    void SetShowGridOnStartup(bool value);

    void SetEnableFormulaDump(bool value);
    void SetEnableGridTool(bool value);
    void SetEnableHexGridTool(bool value);

    void SetEnableSFX(bool value);
    void SetSoundEnabled(bool value);
    /// <summary>
    /// Expected within the shared 0–100 range described on the getter.
    /// </summary>
    void SetSoundVolume(int value);
    void SetSoundCardsEnabled(bool value);
    void SetSoundDiceEnabled(bool value);
    void SetSoundShuffleDealEnabled(bool value);
    void SetSoundPiecesEnabled(bool value);

    void SetLeftHandedMode(bool value);

    void SetProjectSortField(ProjectSortField value);
    void SetProjectSortDirection(ProjectSortDirection value);

    void SetGamesLibraryViewMode(GamesLibraryViewMode value);
    void SetGamesLibraryMyCollapsed(bool value);
    void SetGamesLibraryPublicCollapsed(bool value);
    void SetGamesLibraryShowAllMyProto(bool value);

    void SetLibraryViewMode(LibraryViewMode value);
    void SetLibraryItemSortField(LibraryItemSortField value);
    void SetLibraryItemSortDirection(ProjectSortDirection value);

    void SetContentScaleReference(int value);

    void SetContextualToolbarDocked(bool value);
    void SetContextualToolbarDockEdge(string value);
    void SetLastCardSize(string value);
    /// <summary>
    /// Replaces the whole stored list, so pass every font that should remain.
    /// </summary>
    void SetRecentFonts(IReadOnlyList<string> fontNames);

    bool GetAiChatDocked();
    void SetAiChatDocked(bool value);
    int  GetAiChatDockWidth();
    /// <summary>
    /// Width is in pixels.
    /// </summary>
    void SetAiChatDockWidth(int px);

    // Persisted dimensions of the AI rule book dialog.
    WindowBounds GetRuleBookWindowBounds();
    /// <summary>
    /// Bounds are stored as one value so size and position are restored together.
    /// </summary>
    void SetRuleBookWindowBounds(WindowBounds bounds);

    /// <summary>
    /// History is stored as an opaque JSON string; this interface does not parse it.
    /// </summary>
    string GetAiChatHistoryJson();
    void SetAiChatHistoryJson(string json);

    // ---------- editor panel layout ----------
    /// <summary>
    /// Returns the saved panel layout JSON for the given editor ID.
    /// </summary>
    string GetEditorPanelLayoutJson(string editorId);

    /// <summary>Persists the panel layout JSON for the given editor ID.</summary>
    void SetEditorPanelLayoutJson(string editorId, string json);

    /// <summary>Removes the saved layout for the given editor ID.</summary>
    void ClearEditorPanelLayout(string editorId);

    /// <summary>
    /// Resets the preferences to their factory defaults.
    /// </summary>
    void ResetToDefaults();

    // ---------- tutorial progress ----------
    /// <summary>Snapshot of every tutorial already completed.</summary>
    IReadOnlySet<string> GetCompletedTutorialIds();

    /// <summary>
    /// Records <paramref name="tutorialId"/> as completed.
    /// </summary>
    void MarkTutorialCompleted(string tutorialId);

    /// <summary>Forgets every completed tutorial id.</summary>
    void ResetCompletedTutorials();

    /// <summary>Forgets only the ids in <paramref name="tutorialIds"/>, leaving the rest intact.</summary>
    void ResetCompletedTutorials(IReadOnlyCollection<string> tutorialIds);

    /// <summary>
    /// Kill switch for every guided tutorial.
    /// </summary>
    bool GetDisableTutorials();

    /// <summary>
    /// Persisted counterpart of the kill switch; the tutorial service also exposes a runtime
    /// suppression flag.
    /// </summary>
    void SetDisableTutorials(bool value);

    // ---------- first-launch welcome ----------
    /// <summary>True once the first-launch welcome has been shown and dismissed.</summary>
    bool GetHasSeenFirstRunWelcome();

    /// <summary>
    /// Set to false through ResetFirstRunWelcome to show the welcome again without touching other
    /// preferences.
    /// </summary>
    void SetHasSeenFirstRunWelcome(bool value);

    /// <summary>Highest changelog entry id that has been dismissed.</summary>
    string GetChangelogLastSeenId();

    /// <summary>
    /// Stored as a string id, so any ordering between ids is left to the caller.
    /// </summary>
    void SetChangelogLastSeenId(string value);

    /// <summary>Last installed native app version that has been acknowledged.</summary>
    string GetNativeAppSeenVersion();

    /// <summary>
    /// Version is kept as a string and compared by callers.
    /// </summary>
    void SetNativeAppSeenVersion(string value);

    /// <summary>Resets only the one-time welcome flag, leaving other preferences untouched.</summary>
    void ResetFirstRunWelcome();

    // ---------- starred assets ----------
    /// <summary>
    /// Snapshot of the user's starred asset keys.
    /// </summary>
    IReadOnlySet<string> GetStarredAssetKeys();

    /// <summary>
    /// Keys are held in a set, so starring an already starred key leaves one entry.
    /// </summary>
    void AddStarredAsset(string assetKey);

    /// <summary>
    /// Removes a single key; the snapshot from GetStarredAssetKeys is not updated in place.
    /// </summary>
    void RemoveStarredAsset(string assetKey);

    /// <summary>Star (<paramref name="starred"/> = true) or unstar each key.</summary>
    void SetAssetsStarred(IEnumerable<string> assetKeys, bool starred);

    // ---------- asset-tile backdrop mode ----------
    /// <summary>
    /// Assets-dialog tile-backdrop mode.
    /// </summary>
    string GetAssetBackdrop();

    /// <summary>
    /// Mode is a free-form string.
    /// </summary>
    void SetAssetBackdrop(string mode);

    /// <summary>
    /// Whether soft-deleted assets are shown in the Assets dialog.
    /// </summary>
    bool GetShowDeletedAssets();

    void SetShowDeletedAssets(bool value);

    SfxPanelMode GetSfxPanelMode();

    void SetSfxPanelMode(SfxPanelMode value);

    int GetAmpSidebarWidth();

    /// <summary>
    /// Width is in pixels.
    /// </summary>
    void SetAmpSidebarWidth(int px);
}
