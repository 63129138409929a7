/*
 * Holds view-model state for a deck composer screen and its print preview. The screen model
 * carries the deck structure, the card size, a grouped card grid and a spreadsheet editor model.
 * The print models describe pages, card slots and marks in millimetres. Most members are plain
 * settable properties that other code fills. Derived members build CSS class strings, a render
 * fingerprint and kind checks from them. SpreadsheetVM keeps a RenderVersion counter that grows
 * only when its guarded selection and filter setters see a real change, or when BumpRenderVersion
 * is called.
 */
using System;
using System.Collections.Generic;
using DORROVAN.Shared.Data;
using DORROVAN.Shared.Models;
using DORROVAN.Shared.Preferences;
using DORROVAN.Shared.Services;
using DORROVAN.Shared.Geometry;
using DORROVAN.Shared.Localization;

namespace DORROVAN.Shared.ViewModels
{
    public class DeckComposerScreenVM
    {
        // Structure
        public string       DeckName             { get; set; } = "";
        public List<SubdeckVM> Subdecks             { get; set; } = new();
        public string?      SelectedSubdeckId    { get; set; }
        public bool         IsLoading            { get; set; }
        public string?      ErrorMessage         { get; set; }
        public string?      SaveErrorMessage     { get; set; }
        public string?      EmptyStateMessage    { get; set; }
        public string?      TransientHintMessage { get; set; }

        // Card dimensions
        public float        CardWidthMm          { get; set; } = 63f;
        public float        CardHeightMm         { get; set; } = 88f;
        /// <summary>
        /// This goes through CardCornerRadii's explicit conversion from one float, 2.5f. The card
        /// defaults to 63 by 88 mm.
        /// </summary>
        public CardCornerRadii CardCornerRadiiMm { get; set; } = (CardCornerRadii)2.5f;
        public ShapeData?   CardOutlineShape     { get; set; }

        // Card grid
        public List<CardGroupSectionVM> CardSections { get; set; } = new();
        public List<CardPreviewVM>      Cards { get; set; } = new();
        /// <summary>
        /// This is a separate settable count, not computed from Cards or CardSections. It can
        /// differ from Cards.Count unless it is set together with the lists.
        /// </summary>
        public int                      CardCount            { get; set; }
        /// <summary>
        /// Both version numbers are plain integers. Nothing in these classes increments them,
        /// unlike SpreadsheetVM.RenderVersion.
        /// </summary>
        public int                      ImageCacheVersion    { get; set; }
        public int                      CardGridVersion      { get; set; }

        // Spreadsheet
        public SpreadsheetVM Spreadsheet { get; set; } = new();
    }

    public class SubdeckVM
    {
        public string  Id                 { get; set; }
        public string  Letter             { get; set; }  // "A", "B", and so on
        public string  Name               { get; set; }
        public string? TemplateName       { get; set; }
        public string? TemplateEnvelopePath { get; set; }  // asset library path
        public int     CardCount          { get; set; }
        public bool    IsSelected         { get; set; }
        public bool    HasKeywords        { get; set; }
        public bool    IsTemplateEmpty    { get; set; }

        /// <summary>
        /// The base class is always present, and selection only appends the active class.
        /// </summary>
        public string CssClass => IsSelected
            ? "subdeck-item active"
            : "subdeck-item";
    }

    public class CardGroupSectionVM
    {
        public string GroupId { get; set; } = "";
        public string Letter { get; set; } = "";
        public string GroupName { get; set; } = "";
        public string TemplateId { get; set; } = "";
        public bool IsSelected { get; set; }
        public List<CardPreviewVM> Cards { get; set; } = new();

        /// <summary>
        /// Same pattern as SubdeckVM: the --active modifier is added only when IsSelected is true.
        /// </summary>
        public string CssClass => IsSelected
            ? "deck-cards-section deck-cards-section--active"
            : "deck-cards-section";
    }

    public class CardPreviewVM
    {
        public string InstancePath { get; set; }
        public string GroupId { get; set; } = "";
        public int    Index        { get; set; }
        public int    Quantity     { get; set; } = 1;
        public string FrontImagePath { get; set; }
        public bool   IsSelected        { get; set; }
        public int CardIndexInGroup { get; set; }
        public bool   HasAnyOverride { get; set; }
        public bool   HasSavedRender { get; set; }
        public string FrontRenderHash { get; set; } = "";
        public string BackRenderHash  { get; set; } = "";
        /// <summary>
        /// Joins the two hashes with a pipe. For example, front "ab" and back "cd" give "ab|cd".
        /// With both hashes at their empty defaults, the result is just "|".
        /// </summary>
        public string RenderFingerprint => FrontRenderHash + "|" + BackRenderHash;

        /// <summary>
        /// Selection appends the --selected modifier to the base cell class.
        /// </summary>
        public string CssClass => IsSelected
            ? "deck-card-cell deck-card-cell--selected"
            : "deck-card-cell";

        public CardDefinition          CardDef { get; set; }
        public List<CardValueEntry>    CardValues { get; set; }
        public AtlasInfo?              Atlas       { get; set; }
        public AtlasInfo?              BackAtlas   { get; set; }
    }

    /// <summary>
    /// Holds columns, rows and pooled cell values for the spreadsheet editor. Selection and editing
    /// positions are nullable integer indices whose unset state is null.
    /// </summary>
    public class SpreadsheetVM
    {
        public List<SpreadsheetColumnVM> Columns  { get; set; } = new();
        public List<SpreadsheetRowVM>    Rows     { get; set; } = new();
        public string DataModeLabel { get; set; } = "Selection";
        public List<AvailableBadgeVM> AvailableBadges { get; set; } = new();

        public int TotalCardCount { get; set; }
        public bool ShowQuantityColumn { get; set; }

        /// <summary>
        /// Starts at the enum's default value, and RenderVersion starts at 0.
        /// </summary>
        private SpreadsheetSideFilter _sideFilter;
        public SpreadsheetSideFilter SideFilter
        {
            get => _sideFilter;
            // RenderVersion rises only when the value actually differs, so reassigning the same
            // filter leaves the counter unchanged.
            set { if (_sideFilter != value) { _sideFilter = value; RenderVersion++; } }
        }

        public bool HasBackSideColumns { get; set; }

        public bool TemplateHasBackContent { get; set; }

        public bool HasOuterProduct { get; set; }

        public int OuterProductLeftCount { get; set; }

        /// <summary>
        /// Starts at 0 and only grows. Each real change to SideFilter, SelectedColumn, SelectedRow,
        /// EditingRow or EditingCol adds one, and so does each BumpRenderVersion call. Changes to
        /// Rows, Columns or the other flags leave it as it is.
        /// </summary>
        public int RenderVersion { get; private set; }

        /// <summary>
        /// Use this for changes that the guarded setters cannot detect, such as replacing Rows or
        /// Columns.
        /// </summary>
        public void BumpRenderVersion() => RenderVersion++;

        private int? _selectedColumn;
        public int? SelectedColumn
        {
            get => _selectedColumn;
            // This is a nullable comparison. Going from 2 to null, or from null to 0, counts as a
            // change and adds one. Setting 2 again adds nothing.
            set { if (_selectedColumn != value) { _selectedColumn = value; RenderVersion++; } }
        }

        private int? _selectedRow;
        public int? SelectedRow
        {
            get => _selectedRow;
            // Same guarded bump as SelectedColumn, applied to the row index.
            set { if (_selectedRow != value) { _selectedRow = value; RenderVersion++; } }
        }

        /// <summary>
        /// EditingRow and EditingCol are set separately. Moving the edit cell from (1,2) to (3,4)
        /// therefore adds two to RenderVersion, one per setter, while (1,2) to (1,4) adds one.
        /// </summary>
        private int? _editingRow;
        public int? EditingRow
        {
            get => _editingRow;
            set { if (_editingRow != value) { _editingRow = value; RenderVersion++; } }
        }

        private int? _editingCol;
        public int? EditingCol
        {
            get => _editingCol;
            // Same guard as EditingRow: an unchanged value does not bump the counter.
            set { if (_editingCol != value) { _editingCol = value; RenderVersion++; } }
        }

        public string?                       SelectedColumnRawInput    { get; set; }
        public string?                       SelectedColumnKind        { get; set; }

        public int OrphanedOverrideCount { get; set; }

        public bool   SelectedColumnIsFormula { get; set; }
        public string? SelectedColumnFormulaText { get; set; }

        public KeywordManifest? KeywordManifest { get; set; }
        public SpreadsheetConfig? SpreadsheetConfig { get; set; }
        public List<FormulaNode>? FormulaNodes { get; set; }
        public List<string>?     OutputBindingIds { get; set; }
        public List<SpreadsheetCellVM> ContentPoolValues { get; set; } = new();
        public List<SpreadsheetCellVM> AllKeywordPoolValues { get; set; } = new();
    }

    public class SpreadsheetColumnVM
    {
        public string? KeywordName      { get; set; }
        public string? BindingId        { get; set; }
        public string? Kind             { get; set; }  // "Symbol" | "Text" | "Image" | "Color" | "ColorSet" | null
        public bool    IsOutput         { get; set; }
        public bool    IsSelected       { get; set; }
        public bool    IsFormula        { get; set; }
        public string? FormulaText      { get; set; }
        public SpreadsheetColumnType ColumnType { get; set; }
        public bool    HasAnyColumnOverride { get; set; }
        public bool    IsSideHidden     { get; set; }
        /// <summary>
        /// Both side flags default to true, so a new column is not back-only.
        /// </summary>
        public bool    AffectsFront     { get; set; } = true;
        public bool    AffectsBack      { get; set; } = true;
        /// <summary>
        /// True only when AffectsBack is true and AffectsFront is false. A column with both flags
        /// false is not back-only either.
        /// </summary>
        public bool    IsBackOnly => AffectsBack && !AffectsFront;

        public string CssClass
        {
            get
            {
                // Modifiers are appended in a fixed order after the base class. A selected output
                // formula column gives "spreadsheet-col spreadsheet-col--output
                // spreadsheet-col--formula spreadsheet-col--selected". IsSideHidden does not
                // change the string.
                var c = IsOutput ? "spreadsheet-col spreadsheet-col--output" : "spreadsheet-col";
                if (IsFormula) c += " spreadsheet-col--formula";
                if (IsSelected) c += " spreadsheet-col--selected";
                if (IsBackOnly) c += " spreadsheet-col--back-side";
                return c;
            }
        }
    }

    public class SpreadsheetRowVM
    {
        public int                      RowIndex         { get; set; }
        /// <summary>
        /// A row starts with quantity 1 and an empty override key, not null.
        /// </summary>
        public int                      Quantity         { get; set; } = 1;
        public bool                     IsGhostRow       { get; set; }
        public int                      CartesianBlockIndex { get; set; }
        public bool                     HasAnyOverride   { get; set; }
        public List<SpreadsheetCellVM>  Cells            { get; set; } = new();
        public string                   OverrideRowKey   { get; set; } = "";
    }

    public class AvailableBadgeVM
    {
        public string Name { get; set; }
        public string Kind { get; set; } = "Text";  // "Symbol" | "Text" | "Image" | "Color"

        /// <summary>
        /// Kind is lowercased with invariant culture to form the modifier. The default "Text" gives
        /// "keyword-badge keyword-badge--text", and "Symbol" gives "keyword-badge
        /// keyword-badge--symbol".
        /// </summary>
        public string CssClass => $"keyword-badge keyword-badge--{Kind.ToLowerInvariant()}";
    }

    public class SpreadsheetCellVM
    {
        public string DisplayLabel { get; set; }
        public string Text         { get; set; } = "";
        public string Kind         { get; set; } = "Text";
        public int    ValueIndex   { get; set; } = -1;   // -1 = no value selected
        /// <summary>
        /// ColumnIndex starts at -1 like ValueIndex, so a new cell is tied to no column until one
        /// is assigned.
        /// </summary>
        public int    ColumnIndex  { get; set; } = -1;
        public string? ColorHex    { get; set; }
        public string? ImageUrl    { get; set; }
        public bool    IsSelected  { get; set; }
        public string? KeywordValueId { get; set; }
        public bool    IsCycling   { get; set; }
        /// <summary>
        /// Both checks compare Kind exactly and case-sensitively. "color" matches neither, and the
        /// default "Text" is neither color nor image.
        /// </summary>
        public bool   IsColor => Kind == "Color" || Kind == "ColorSet";
        public bool   IsImage => Kind == "Symbol" || Kind == "Image";

        public bool   IsNoValue        { get; set; }
        public bool   IsComputed       { get; set; }
        public bool   IsCellFormula    { get; set; }
        public bool   IsExplicitOverride { get; set; }
        public string? CellFormulaText { get; set; }
        public bool   IsNull           { get; set; }
        public string? ErrorCode       { get; set; }
        public string? ComputedTooltip { get; set; }
        public bool   IsHidden         { get; set; }
        public bool   IsAddCell { get; set; }

        /// <summary>
        /// Override data sits beside the display flags. HasOverride is a stored flag and is not
        /// derived from the key fields.
        /// </summary>
        public bool    HasOverride          { get; set; }
        public string? OverrideRowKey       { get; set; }
        public string? OverrideOutputBindingId { get; set; }
    }

    // =========================================================================
    // Game Components / Print Preview
    // =========================================================================

    public class DeckPrintPreviewVM
    {
        /// <summary>
        /// Page size, spacing and margin defaults below are literals. The selected preset "A4" is
        /// the first entry of PageSizePresets.
        /// </summary>
        public bool IsVisible { get; set; }

        // Page size presets: "A4", "A3", "Letter", etc.
        public List<string>? PageSizePresets { get; set; } = new() { "A4", "A3", "Letter", "Legal", "Custom" };
        public string? SelectedPageSizePreset { get; set; } = "A4";

        /// <summary>
        /// Spacing and margin modes are bare integers that default to 1. Nothing here limits their
        /// range.
        /// </summary>
        public int SpacingMode { get; set; } = 1;
        public int MarginMode { get; set; } = 1;

        // Field enablement
        public bool MarginFieldsEnabled { get; set; } = true;

        // Toggle panels enable/disable
        public bool PageSetupEnabled       { get; set; } = true;
        public bool LayoutEnabled          { get; set; } = true;
        public bool GuidesEnabled          { get; set; } = true;

        // Preview state
        public int CurrentPage { get; set; }
        public int TotalPages  { get; set; }
        /// <summary>
        /// These navigation flags are stored values, not derived from CurrentPage and TotalPages.
        /// They keep their value until reassigned.
        /// </summary>
        public bool CanGoPrevious { get; set; }
        public bool CanGoNext     { get; set; }
        public bool IsPrinting    { get; set; }
        public bool IsRenderingCards { get; set; }
        /// <summary>
        /// Raw progress counts, for example 12 of 40 cards rendered. No percentage is derived here.
        /// </summary>
        public int  RenderCompleted  { get; set; }
        public int  RenderTotal      { get; set; }
        public bool IsProcessing     { get; set; }

        // Title and status
        public string Title       { get; set; } = "Deck Print Preview";
        public string StatusMessage { get; set; } = "";

        // Composed page geometry (mm)
        public List<PrintPageVM> Pages { get; set; } = new();

        // Settings
        public PrintPreviewSettings Settings { get; set; } = new();
        public bool ExactCardMode { get; set; }

        // Arrangement
        public int ArrangementMode { get; set; }

        // Toggle-dependent spacing fields enabled state
        public bool SpacingFieldsEnabled { get; set; }
        public int  CardSidesMode        { get; set; }

        // Page Extras toggles
        public bool CutCropEnabled       { get; set; }
        public bool OppositionEnabled    { get; set; }
        public bool PageNumberEnabled    { get; set; }
        public bool TrimIntersectionsEnabled { get; set; }

        // Color Profile modes
        public List<string> ColorModes { get; set; } = new() { "RGB", "CMYK Fogra 39" };
        /// <summary>
        /// Defaults to "RGB", the first entry of ColorModes. SelectedImageQuality likewise defaults
        /// to the first quality mode.
        /// </summary>
        public string SelectedColorMode { get; set; } = "RGB";

        // Image Quality modes
        public List<string> ImageQualityModes { get; set; } = new() { "Lossless", "JPEG 95", "JPEG 85" };
        public string SelectedImageQuality { get; set; } = "Lossless";

        // Disclaimer text
        public string DisclaimerText { get; set; } = "";
    }

    public class PrintPageVM
    {
        public List<PrintCardSlotVM> CardSlots { get; set; } = new();
        public int    PageIndex    { get; set; }
        public string PageLabel    { get; set; } = "";
        public float  PageWidthMm  { get; set; }
        public float  PageHeightMm { get; set; }
        public bool   IsBack       { get; set; }

        /// <summary>
        /// Both overlays are optional and stay null until assigned.
        /// </summary>
        public PrintOppositionFrameVM? OppositionFrame { get; set; }
        public PrintPageNumberVM?      PageNumber      { get; set; }

        // Crop and trim mark lines in mm, page-local coordinates.
        public List<PrintGuideLineVM> CropMarks { get; set; } = new();
        public List<PrintTrimMarkVM>  TrimMarks { get; set; } = new();
    }

    public class PrintCardSlotVM
    {
        public string CardUid   { get; set; } = "";
        /// <summary>
        /// Slot position and size are in millimetres, matching the page dimensions in PrintPageVM.
        /// </summary>
        public float  X_Mm      { get; set; }
        public float  Y_Mm      { get; set; }
        public float  WidthMm   { get; set; }
        public float  HeightMm  { get; set; }
        public bool   IsBack    { get; set; }
        public CardPrintOutline? Outline { get; set; }
        public bool ShowCutLine { get; set; }
        public string ImageUrl  { get; set; } = "";
    }

    public class PrintGuideLineVM
    {
        /// <summary>
        /// A segment from (X1,Y1) to (X2,Y2). PrintPageVM uses this type for CropMarks, which are
        /// page-local millimetres.
        /// </summary>
        public float X1 { get; set; }
        public float Y1 { get; set; }
        public float X2 { get; set; }
        public float Y2 { get; set; }
    }

    public class PrintTrimMarkVM
    {
        /// <summary>
        /// A trim mark is a single point, not a segment like the crop mark lines.
        /// </summary>
        public float X_Mm { get; set; }
        public float Y_Mm { get; set; }
    }

    public class PrintOppositionFrameVM
    {
        public float X_Mm      { get; set; }
        public float Y_Mm      { get; set; }
        public float WidthMm   { get; set; }
        public float HeightMm  { get; set; }
        /// <summary>
        /// Describes the frame rectangle by its position and size plus a stroke thickness, all in
        /// millimetres.
        /// </summary>
        public float ThicknessMm { get; set; }
    }

    public class PrintPageNumberVM
    {
        /// <summary>
        /// The page label text defaults to empty, and the position strings default to "Bottom" and
        /// "Center".
        /// </summary>
        public string Text      { get; set; } = "";
        public string VPos      { get; set; } = "Bottom"; // "Top" / "Bottom"
        public string HPos      { get; set; } = "Center"; // "Left" / "Center" / "Right"
    }
}
