using System;
using System.Collections.Generic;
using DORROVAN.Shared.Geometry;
using DORROVAN.Shared.Data;
using DORROVAN.Shared.Models;

namespace DORROVAN.Shared.ViewModels
{
    /// <summary>
    /// Presentation snapshot for the Cards creation/settings dialog.
    /// The browser asset owns rendering; finalized C# owns prepared state.
    /// </summary>
    public class DeckSettingsDialogVM
    {
        /// <summary>
        /// Dialog heading text; empty means no heading is shown by the code here, the host fills it
        /// per open.
        /// </summary>
        public string Title { get; set; }

        public string Subtitle { get; set; }

        /// <summary>
        /// Starts empty, so a new deck has no name until the host or the user supplies one.
        /// </summary>
        public string DeckName { get; set; } = string.Empty;

        public string NameLabel { get; set; }

        /// <summary>
        /// Held separately from DeckName so the host decides when Create is allowed, rather than
        /// the asset inferring it from an empty name.
        /// </summary>
        public bool CreateEnabled { get; set; }

        /// <summary>
        /// When true the card is shown turned on its side; WidthMm and HeightMm keep their own
        /// values either way.
        /// </summary>
        public bool IsCardRotated { get; set; }

        /// <summary>
        /// Starts as an empty list, never null, so the Standard tab can iterate it before the host
        /// fills it.
        /// </summary>
        public List<CardSizeThumbnailVM> StandardCards { get; set; } = new();

        /// <summary>
        /// Also starts empty; CustomEmptyStateText is the copy to show when this list has no
        /// entries.
        /// </summary>
        public List<CardSizeThumbnailVM> CustomCards { get; set; } = new();

        /// <summary>
        /// Defaults to the Standard tab; ActiveTab carries the same choice as an enum.
        /// </summary>
        public bool IsStandardTabActive { get; set; } = true;

        /// <summary>
        /// Defaults give a 63 x 88 mm card, width less than height, i.e. portrait.
        /// </summary>
        public float WidthMm { get; set; } = 63f;

        public float HeightMm { get; set; } = 88f;

        /// <summary>
        /// When true, editing one side is expected to rescale the other to keep the current ratio,
        /// e.g. 63:88 width 70 gives height about 97.8.
        /// </summary>
        public bool IsAspectLocked { get; set; }

        public int SavedCount { get; set; }

        /// <summary>
        /// Name of the saved custom size currently chosen, or null when none is chosen.
        /// </summary>
        public string SelectedSavedSizeName { get; set; }

        public string UsedInText { get; set; }

        /// <summary>
        /// Id of the highlighted thumbnail; matches a CardSizeThumbnailVM.Id in StandardCards or
        /// CustomCards.
        /// </summary>
        public string SelectedThumbnailId { get; set; }

        /// <summary>
        /// Empty array by default, never null, so the dimension-mode picker can render with no
        /// options.
        /// </summary>
        public DeckDimensionMode[] DimensionModes { get; set; } =
            Array.Empty<DeckDimensionMode>();

        /// <summary>
        /// Display text for the size computed from the other inputs; empty until the host computes
        /// it.
        /// </summary>
        public string DerivedSizeText { get; set; } = string.Empty;

        public string ShapeName { get; set; } = string.Empty;

        /// <summary>
        /// Outline of the card shape as a path string; empty means nothing is drawn.
        /// </summary>
        public string OutlinePath { get; set; } = string.Empty;

        /// <summary>
        /// Per-corner shape state; an empty array means no corner controls are listed.
        /// </summary>
        public DeckShapeCornerVM[] ShapeCorners { get; set; } =
            Array.Empty<DeckShapeCornerVM>();

        public DeckSizeTab ActiveTab { get; set; }

        public DeckDimensionMode DimensionMode { get; set; }

        /// <summary>
        /// Value in millimetres for the field chosen by DimensionMode; VerticalDimensionValueMm
        /// holds the second axis.
        /// </summary>
        public float DimensionValueMm { get; set; }

        public float VerticalDimensionValueMm { get; set; }

        public bool IsRoundShape { get; set; }

        public string CornerRangeTooltip { get; set; }

        public CardShapeKind ShapeKind { get; set; }

        public int ShapePolygonSides { get; set; }

        public float ShapeExtensionMm { get; set; }

        /// <summary>
        /// Upper bound for ShapeExtensionMm; the host keeps the value at or below it.
        /// </summary>
        public float MaxShapeExtensionMm { get; set; }

        public bool SupportsShapeCorners { get; set; }

        public float ShapeCornerRadiusMm { get; set; }

        /// <summary>
        /// Upper bound for ShapeCornerRadiusMm and the four corner radii below.
        /// </summary>
        public float MaxShapeCornerRadiusMm { get; set; }

        /// <summary>
        /// True when the four corner radii differ, so a single radius value cannot describe them.
        /// </summary>
        public bool CornersAreMixed { get; set; }

        /// <summary>
        /// The four corners default to 2.5 mm each, so a new card has equal rounded corners and
        /// CornersAreMixed starts false.
        /// </summary>
        public float TopLeftRadius { get; set; } = 2.5f;

        public float TopRightRadius { get; set; } = 2.5f;

        public float BottomLeftRadius { get; set; } = 2.5f;

        public float BottomRightRadius { get; set; } = 2.5f;

        /// <summary>
        /// Defaults to locked, so the four radii start moving together as one value.
        /// </summary>
        public bool IsCornerRadiusLocked { get; set; } = true;

        public string InfoText { get; set; }

        public bool SaveCustomVisible { get; set; }

        /// <summary>
        /// Enables the control that returns shape settings to their defaults.
        /// </summary>
        public bool ShapeResetEnabled { get; set; }

        public string CustomEmptyStateText { get; set; } = string.Empty;
    }

    /// <summary>
    /// One card-size thumbnail in the Standard or Custom list of the
    /// Cards settings dialog.
    /// </summary>
    public class CardSizeThumbnailVM
    {
        /// <summary>
        /// Key matched against SelectedThumbnailId; it should be unique across both lists.
        /// </summary>
        public string Id { get; set; }

        public string DisplayName { get; set; }

        public float WidthMm { get; set; }

        public float HeightMm { get; set; }

        /// <summary>
        /// Per-item highlight; at most one thumbnail is expected to be selected at once.
        /// </summary>
        public bool IsSelected { get; set; }

        public string OutlinePath { get; set; } = string.Empty;
    }

    /// <summary>
    /// Presentation snapshot for the Cards project launcher.
    /// Cards List/Grid views read this VM. Thumbnail data URLs are prepared
    /// by the host/server layer and kept out of serialized project data.
    /// </summary>
    public class GamesLibraryScreenVM
    {
        /// <summary>
        /// Rows for the List and Grid views; may end with the IsCreateNew card.
        /// </summary>
        public List<ProjectCardVM>                Cards                 { get; set; } = new();
        public bool                               IsLoading             { get; set; }
        /// <summary>
        /// Null when there is no error to show.
        /// </summary>
        public string?                            ErrorMessage          { get; set; }
        /// <summary>Card UIDs selected for batch operations.</summary>
        public HashSet<string>                    SelectedUids          { get; set; } = new();
        /// <summary>First-run welcome dialog state.</summary>
        public bool                               ShowFirstRunWelcome   { get; set; }
        /// <summary>Open context menu state, or null if no menu is visible.</summary>
        public ContextMenuVM?                     ActiveContextMenu     { get; set; }
        /// <summary>
        /// True when Create Project modal is visible. Rendered by the browser
        /// asset via DialogManager.RenderScreen — C# just toggles visibility and
        /// processes callbacks when the dialog is submitted.
        /// </summary>
        public bool                               ShowCreateProjectDialog { get; set; }
        /// <summary>
        /// Progress banner text shown during batch operations.
        /// Null = no progress to show.
        /// </summary>
        public string?                            ProgressMessage       { get; set; }
        /// <summary>Active confirmation dialog for destructive actions.</summary>
        public ConfirmDialogVM?                   ConfirmDialog         { get; set; }
        /// <summary>Active rename dialog state. Null when not visible.</summary>
        public RenameDialogVM?                    RenameDialog          { get; set; }
        /// <summary>Sort field — drives sort indicator arrows in the header/toolbar.</summary>
        public DORROVAN.Shared.Preferences.ProjectSortField       SortField       { get; set; }
        /// <summary>Current sort direction — drives sort indicator arrows in the header/toolbar.</summary>
        public DORROVAN.Shared.Preferences.ProjectSortDirection   SortDirection   { get; set; } = DORROVAN.Shared.Preferences.ProjectSortDirection.Desc;
        /// <summary>Cards | Folders | Teams tab. Drives which grid RenderFromC is called.</summary>
        public DORROVAN.Shared.Preferences.GamesLibraryViewMode   ViewMode        { get; set; }

        /// <summary>
        /// Section-grouped tree for the Folders view. Populated only when ViewMode is Folders;
        /// empty otherwise. See ProjectCardSection for rendering convention. Projects appear
        /// in multiple sections (linked view).
        /// </summary>
        public List<ProjectCardSection>                      Sections        { get; set; } = new();
    }

    /// <summary>
    /// A section in the Folders view. Section ids: "__root", "team:{uid}",
    /// "folder:{uid}", "__shared", "__unsorted", "__uncategorized".
    /// </summary>
    public class ProjectCardSection
    {
        /// <summary>
        /// Empty by default; set to one of the section ids listed above.
        /// </summary>
        public string               Id    { get; set; } = "";
        public string               Name  { get; set; } = "";
        public List<ProjectCardVM>  Cards { get; set; } = new();
    }

    /// <summary>
    /// Rename dialog payload; both fields are null when no project is being renamed.
    /// </summary>
    public class RenameDialogVM
    {
        public string? ProjectUid   { get; set; }
        public string? CurrentName  { get; set; }
    }

    /// <summary>
    /// Per-card presentation state for the Cards project launcher.
    ///
    /// ThumbnailDataUrl is nullable — null means loading (show placeholder)
    /// or no thumbnail exists (show empty card).
    ///
    /// IsCreateNew = true marks the trailing "Create new game" card.
    ///
    /// CssClass is a C# property because the selected-state styling lives in
    /// the design system CSS classes (.project-card--selected). Layout / flex
    /// geometry stays in the per-screen sizing shim.
    /// </summary>
    public class ProjectCardVM
    {
        /// <summary>
        /// Key used by SelectedUids and ContextMenuVM.TargetUid.
        /// </summary>
        public string        Uid                { get; set; }
        public string        DisplayName        { get; set; }

        /// <summary>
        /// Semantic thumbnail-catalog id. The caller resolves concrete {r}/{v}
        /// at the launch boundary so download and no-loop switch use one path.
        /// </summary>
        public string        ThumbnailCatalogId { get; set; }

        /// <summary>
        /// Marks the trailing create card, which is not a real project.
        /// </summary>
        public bool          IsCreateNew        { get; set; }
        public bool          IsSelected         { get; set; }
        public bool          IsRenaming         { get; set; }

        /// <summary>Formatted date strings for List view render clauses.</summary>
        public string        LastEditText        { get; set; }
        /// <summary>
        /// Preformatted text, so the view does no date formatting of its own.
        /// </summary>
        public string        CreatedText         { get; set; }
        public string        ModifiedText        { get; set; }
        /// <summary>Ownership. Null for local-only / demo projects.</summary>
        public lanrovel.shared.CatalogsMgr.Models.CatalogAccessControl? AccessControl { get; set; }
        /// <summary>
        /// Null when the creator is not known, such as local-only or demo projects.
        /// </summary>
        public string?       CreatedByUid        { get; set; }
        public string?       CreatedByUsername   { get; set; }
        /// <summary>
        /// Access level of the current viewer for this project.
        /// </summary>
        public AccessKind    ViewerAccess        { get; set; }
        public DORROVAN.Shared.Data.SharedBucket       ShareBucket         { get; set; }
        /// <summary>
        /// Set by the host rather than compared inside this class.
        /// </summary>
        public bool          IsOwnedByCurrentUser { get; set; }
        /// <summary>
        /// Thumbnail as a data URL (e.g. "data:image/png;base64,...").
        /// Null if still loading or no thumbnail exists.
        /// </summary>
        public string?       ThumbnailDataUrl   { get; set; }

        /// <summary>True when the thumbnail image is ready to display.</summary>
        public bool          HasThumbnail       { get; set; }

        /// <summary>
        /// IsCreateNew is checked first, so the create card never takes the selected style even
        /// when IsSelected is true.
        /// </summary>
        public string        CssClass =>
            IsCreateNew   ? "project-card new-game-card" :
            IsSelected    ? "project-card project-card--selected" :
                            "project-card";
    }

    /// <summary>
    /// Context menu state for right-click operations on project cards.
    /// Positioned at X, Y relative to viewport.
    /// </summary>
    public class ContextMenuVM
    {
        /// <summary>
        /// Viewport coordinates of the menu anchor.
        /// </summary>
        public double                        X                 { get; set; }
        public double                        Y                 { get; set; }
        /// <summary>
        /// Not initialised, so it is null until the host assigns a list.
        /// </summary>
        public List<DORROVAN.Shared.Data.ContextMenuItem>  Items            { get; set; }
        /// <summary>UID of the card that was right-clicked.</summary>
        public string?                       TargetUid         { get; set; }
        /// <summary>Title for the context menu (appears at top).</summary>
        public string?                       Title             { get; set; }
    }

}
