using System.Collections.Generic;

namespace DORROVAN.Shared.ViewModels
{
    /// <summary>
    /// Naming-tags sidebar panel — a right-side column that mirrors the MapCreator's
    /// semantic-block tree. Top list: one row per placed block card, labelled with
    /// the resolved semantic keyword's display name; child rows indent beneath their
    /// parent card row. Bottom region: one row per ColorSet.
    /// </summary>
    public class NamingTagsPanelVM
    {
        /// <summary>
        /// True when per-project ownership blocks edits.
        /// </summary>
        public bool IsReadOnly { get; set; }

        /// <summary>Card-block rows, in LANROVEL block order.</summary>
        public List<NamingTagsBlockItemVM> BlockItems        { get; set; } = new();

        /// <summary>Element id of the currently tapped block, or null = nothing selected.</summary>
        public string? SelectedElementId { get; set; }

        /// <summary>ColorSetId for the currently tapped ColorSet, or null = nothing selected.</summary>
        public string? SelectedColorSetId { get; set; }

        /// <summary>
        /// Active filter keys; a set, so adding the same filter twice keeps one entry.
        /// </summary>
        public HashSet<string>       ActiveFilters           { get; set; } = new();

        /// <summary>True when the table has no mapcreator block to place. Drives an "empty" hand-off message.</summary>
        public bool                  IsEmpty               { get; set; } = true;

        /// <summary>Table-global color sets, in authored order — feeds the bottom region.</summary>
        public List<ColorSetItemVM>  ColorSetItems         { get; set; } = new();
    }

    /// <summary>One card-block row. IsChild rows indent beneath their parent card.</summary>
    public class NamingTagsBlockItemVM
    {
        /// <summary>Stable token of the block element — the client addresses it to scroll it into view.</summary>
        public string  ElementId    { get; set; }

        /// <summary>The ELEMENT's own NAME (not the keyword's display name).</summary>
        public string  ElementName  { get; set; }

        /// <summary>The LANROVEL block kind (Start / Finish / Band / Discipline / …) — feeds the CSS row background.</summary>
        public string? BlockType    { get; set; }

        /// <summary>True only on the section parents themselves.</summary>
        public bool IsSection { get; set; }

        /// <summary>Canonical label: Singleton, Start, Band, Discipline.</summary>
        public string? SectionLabel { get; set; }

        /// <summary>Section-parent face keyword/family id.</summary>
        public string? FaceFolderId { get; set; }

        /// <summary>
        /// Active state for the row's section-parent face.
        /// </summary>
        public bool IsSectionActive { get; set; }

        /// <summary>
        /// True while this section parent's descendants are hidden.
        /// </summary>
        public bool IsSectionCollapsed { get; set; }

        // ── Semantic channel ─────────────────────────────────────────────

        /// <summary>
        /// Resolved semantic keyword id, or null when the element carries no
        /// semantic. The client renderer falls back to
        /// <see cref="KeywordDisplayName"/> for closed logic words.
        /// </summary>
        public string? KeywordId { get; set; }

        /// <summary>Closed logic-word label, e.g. "B" or "W".</summary>
        public string? KeywordDisplayName { get; set; }

        /// <summary>True when the card carries no semantic — renders the AI icon.</summary>
        public bool    IsNoSemantic { get; set; } = false;

        /// <summary>True when this card carries a semantic — renders the keyword tag label.</summary>
        public bool    IsTagged     { get; set; } = false;

        /// <summary>Semantic state for color.</summary>
        public string  NamingState  { get; set; } = "NeedsAction";

        /// <summary>CSS class of the semantic icon shown on the row.</summary>
        public string  SemanticIconCssClass { get; set; } = "nt-ai-icon";

        /// <summary>
        /// True when this card has direct children in the element tree.
        /// </summary>
        public bool    IsExpanded   { get; set; } = false;

        /// <summary>True when this block is rendered as a child of an IsExpanded parent card — the row indents beneath its parent.</summary>
        public bool    IsChild              { get; set; } = false;

        /// <summary>For a child row (IsChild = true): the parent card's element id.</summary>
        public string? ParentElementId      { get; set; }

        /// <summary>Drives the active-filter chip styling.</summary>
        public bool                  IsSelected          { get; set; }

        /// <summary>Drives the inline rename mode.</summary>
        public bool                  IsRenaming          { get; set; }

        /// <summary>False when this card is hidden from the canvas.</summary>
        public bool                  IsVisible           { get; set; } = true;

        /// <summary>Child rows of this card.</summary>
        public List<NamingTagsBlockItemVM> Children      { get; set; } = new();

        /// <summary>Visibility toggle row background. Empty = default.</summary>
        public string?               VisibilityCssClass  { get; set; } = "";

        /// <summary>
        /// C#-owned render classes for the row and its tag.
        /// </summary>
        public string? RowCssClass { get; set; } = "";
        /// <summary>
        /// Empty string by default, so the tag adds no extra class unless one is set.
        /// </summary>
        public string? TagCssClass { get; set; } = "";
    }

    /// <summary>
    /// One ColorSet row in the bottom region: the set's name and a
    /// colour swatch.
    /// </summary>
    public class ColorSetItemVM
    {
        /// <summary>
        /// Key matched by NamingTagsPanelVM.SelectedColorSetId.
        /// </summary>
        public string         ColorSetId  { get; set; }

        /// <summary>The color set's display name — the row's left text.</summary>
        public string         DisplayName { get; set; }

        /// <summary>The swatch's colors (#rrggbbaa), painted left→right.</summary>
        public List<string>   SwatchColors { get; set; } = new();

        /// <summary>True when this set is the group's color definition — renders the "as color" badge.</summary>
        public bool           IsTagged     { get; set; } = false;

        /// <summary>Drives row highlight.</summary>
        public bool           IsSelected   { get; set; }

        /// <summary>Drives the inline rename mode.</summary>
        public bool           IsRenaming   { get; set; }
    }
}
