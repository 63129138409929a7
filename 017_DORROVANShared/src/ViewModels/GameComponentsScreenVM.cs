/*
 * Holds view-model state for a game components screen: a list of component cards plus sorting,
 * selection and permission flags. Each dialog, context menu and blocking progress overlay is a
 * nullable property on the screen model. The classes below are their plain data models. None of
 * them has behavior, and labels and choices come from literal defaults that other code may
 * replace.
 */
using System.Collections.Generic;

using DORROVAN.Shared.Localization;

using DORROVAN.Shared.Data;
using DORROVAN.Shared.Models;
using DORROVAN.Shared.Preferences;
using DORROVAN.Shared.Services;

namespace DORROVAN.Shared.ViewModels
{
    public class GameComponentsScreenVM
    {
        /// <summary>
        /// The title default is a fixed English literal, not a Localizer lookup.
        /// </summary>
        public string PageTitle { get; set; } = "Game Components";
        public List<ComponentCardVM> Cards { get; set; } = new();
        public bool IsLoading { get; set; }
        public string? ErrorMessage { get; set; }
        public string? EmptyStateMessage { get; set; }
        public string? EmptyStateHint { get; set; }
        public bool IsProjectReadOnly { get; set; }
        public bool CanHostMultiplayer { get; set; }
        public string? ProjectThumbnailDataUrl { get; set; }
        public ProjectSortField SortField { get; set; }
        /// <summary>
        /// SortDirection starts at Desc, while SortField takes its enum default.
        /// </summary>
        public ProjectSortDirection SortDirection { get; set; } = ProjectSortDirection.Desc;
        public ContextMenuRequest? ContextMenu { get; set; }
        public ConfirmDialogVM? ConfirmDialog { get; set; }
        public DuplicationOptionsDialogVM? DuplicationOptionsDialog { get; set; }
        public AddComponentDialogVM? AddComponentDialog { get; set; }
        public AddDiceDialogVM? AddDiceDialog { get; set; }

        public DeckSettingsDialogVM? DeckSettingsDialog { get; set; }
        public TemplateDialogVM? TemplateDialog { get; set; }
        /// <summary>
        /// Declared nullable but starts as an empty list, so a new screen model has no null here.
        /// </summary>
        public List<ComponentTemplateInfo>? TeamTemplates { get; set; } = new();
        public Dictionary<string, string> TemplateBusy { get; set; } = new();
        public BlockingProgressVM? BlockingProgress { get; set; }
        public bool CanManageTemplates { get; set; }
        /// <summary>
        /// A set, so each path is held once. Adding the same path twice keeps one entry.
        /// </summary>
        public HashSet<string> SelectedPaths { get; set; } = new();
    }

    public class BlockingProgressVM
    {
        public string Title { get; set; } = string.Empty;
        public string Hint  { get; set; } = string.Empty;
        public string? Subject { get; set; }
        /// <summary>
        /// Percent is optional and may stay null. Title and Hint default to empty strings.
        /// </summary>
        public float? Percent { get; set; }
    }

    public class TemplateDialogVM
    {
        public bool IsEdit { get; set; }
        public string? TemplateId { get; set; }
        public string? SourceAssetPath { get; set; }
        public TemplateCategory Category { get; set; }
        public string CategoryLabel { get; set; } = string.Empty;
        /// <summary>
        /// Defaults to one position. Warnings starts empty.
        /// </summary>
        public int PositionCount { get; set; } = 1;
        public ComponentTemplateMetadata? Initial { get; set; }
        public string? DefaultImage { get; set; }
        public List<string> Warnings { get; set; } = new();
        public int? DiceSides { get; set; }
    }

    public class ComponentCardVM
    {
        public string AssetPath { get; set; }
        public string DisplayName { get; set; }
        public string ThumbnailCatalogId { get; set; }
        public string? ThumbnailDataUrl { get; set; }
        public string? BadgeText { get; set; }
        public string? BadgeClass { get; set; }
        public string? LastEditText { get; set; }
        public string? Kind { get; set; }
        public bool PlayBlocked { get; set; }

        public List<DeckTemplateInfo>? Templates { get; set; }
        public bool IsSelected { get; set; }
        public bool IsRenaming { get; set; }
        public bool CanAddToTemplates { get; set; }
    }

    public class ConfirmDialogVM
    {
        public string? Title { get; set; }
        public string? Message { get; set; }
        /// <summary>
        /// Button labels default to English literals. IsDestructive starts false.
        /// </summary>
        public string ConfirmLabel { get; set; } = "Confirm";
        public string CancelLabel { get; set; } = "Cancel";
        public bool IsDestructive { get; set; }
        public string? ActionId { get; set; }
        public string? ActionType { get; set; }
    }

    public class DuplicationOptionsDialogVM
    {
        public string? Title { get; set; }
        public string? Message { get; set; }
        public string? SourceAssetPath { get; set; }
        public string? DuplicateName { get; set; }
        /// <summary>
        /// All three button labels are literal defaults, like those in ConfirmDialogVM.
        /// </summary>
        public string PrimaryLabel { get; set; } = "Share Templates";
        public string SecondaryLabel { get; set; } = "Duplicate Templates";
        public string CancelLabel { get; set; } = "Cancel";
    }

    public class AddComponentDialogVM
    {
        /// <summary>Blank board default size in mm.</summary>
        public const float BlankBoardWidthMm  = 600f;
        public const float BlankBoardHeightMm = 420f;

        public string? IconPath { get; set; }
        public string? LabelText { get; set; }
        public string? Title        { get; set; }
        public string? NameLabel    { get; set; }
        public string? InitialName  { get; set; }

        // Parameters for board system
        public string? ComponentType { get; set; }
        public bool    BoardAbstractGames { get; set; }
        public string? BoardPreset        { get; set; }
        /// <summary>
        /// These literals repeat BlankBoardWidthMm and BlankBoardHeightMm but are not linked to
        /// them. Changing a constant does not change these defaults.
        /// </summary>
        public float   BoardWidthMm       { get; set; } = 600f;
        public float   BoardHeightMm      { get; set; } = 420f;
        /// <summary>
        /// The default of 1 is the first of the options 1 through 9. Nothing here keeps
        /// SelectedPlayerCount inside that list.
        /// </summary>
        public int     SelectedPlayerCount { get; set; } = 1;
        public List<int> PlayerCountOptions { get; set; } = new() { 1, 2, 3, 4, 5, 6, 7, 8, 9 };
        public bool ShowPlayerCount { get; set; }
    }

    public class AddDiceDialogVM
    {
        public string Title { get; set; } = "Add Dice";
        public List<DiceOptionVM> Options { get; set; } = new();
        /// <summary>
        /// Defaults to six sides while Options starts empty. Nothing here checks SelectedSides
        /// against the listed options.
        /// </summary>
        public int SelectedSides { get; set; } = 6;

        public int SelectedCoinAlignment { get; set; }

        /// <summary>
        /// Coin alignment and edge radius both start at zero.
        /// </summary>
        public float SelectedEdgeRadius { get; set; }
    }

    public class DiceOptionVM
    {
        public int Sides { get; set; }
        public string Label { get; set; } = string.Empty;
        public string IconName { get; set; } = string.Empty;
        public string HintText { get; set; } = string.Empty;
        /// <summary>
        /// Enabled defaults to false, so an option is off until set.
        /// </summary>
        public bool Enabled { get; set; }
    }
}
