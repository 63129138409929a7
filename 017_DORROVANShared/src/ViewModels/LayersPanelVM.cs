using System.Collections.Generic;

namespace DORROVAN.Shared.ViewModels
{
    /// <summary>
    /// VM for the Unity-style LayersPanel editor UI: a list of layers
    /// and groups with drag-to-reorder (drop line + folder animations),
    /// rename, per-layer FX / lock / visibility toggles, plus a bottom
    /// footer with blend-mode dropdown, opacity slider, and add-group.
    ///
    /// DORROVAN calls it "Z-order" internally; the UI surface speaks the
    /// Unity-style "Layers" vocabulary. IDs in this VM are the panel's
    /// per-element tokens — programs supply them when they build it.
    /// </summary>
    public class LayersPanelVM
    {
        /// <summary>Panel caption shown in the host overlay header. Defaults to "Layers".</summary>
        public string Title { get; set; } = "Layers";
        /// <summary>False when there's nothing to draw yet (empty mission).</summary>
        public bool                  IsVisible               { get; set; }
        /// <summary>Ordered list of entries. Index 0 renders at the top.</summary>
        public List<LayerEntryVM>    Entries                 { get; set; } = new();
        /// <summary>True when the editor has no user-facing entries to show.</summary>
        public bool                  IsEmpty                 { get; set; } = true;

        // ── Drag visuals ───────────────────────────────────────────────
        /// <summary>True mid-drag — controls drop-line and opacity styling.</summary>
        public bool                  IsDragActive            { get; set; }
        /// <summary>Client-owned preview label for the active layer drag.</summary>
        public string                DragPreviewText         { get; set; } = "layers";

        // ── Footer ─────────────────────────────────────────────────────
        /// <summary>Blend-mode options shown in the dropdown.</summary>
        public List<string>          BlendModeChoices        { get; set; }
            = new()
            {
                "Normal", "Multiply", "Darken", "Lighten", "Overlay",
                "Screen", "Color", "Luminosity", "SoftLight", "Difference"
            };
        /// <summary>
        /// Index into <see cref="BlendModeChoices"/> — drives the footer's
        /// dropdown.
        /// </summary>
        public int                   SelectedBlendModeIndex  { get; set; }
        /// <summary>Controls footer opacity label state.</summary>
        public int                   OpacityPercent          { get; set; } = 100;
        /// <summary>
        /// Text form of OpacityPercent, e.g. 100 gives "100%"; keep both in step because the view
        /// reads the label directly.
        /// </summary>
        public string                OpacityLabel            { get; set; } = "100%";
        /// <summary>
        /// Not the same flag as BlendOpacityBarVisible, which says whether the host can change
        /// blend and opacity.
        /// </summary>
        public bool                  ShowBlendOpacityBar     { get; set; }
        /// <summary>True when the active host can mutate proportional blend/opacity state.</summary>
        public bool                  BlendOpacityBarVisible  { get; set; } = true;
        /// <summary>True when the add-group button should be enabled.</summary>
        public bool                  AddGroupEnabled         { get; set; } = true;

        // ── Delete button (BACKLOG-546) ───────────────────────────────
        /// <summary>
        /// Footer delete button enable state. False when nothing is
        /// selected or the selection is locked.
        /// </summary>
        public bool DeleteEnabled { get; set; }

        // ── Panel-level context menu (right-click on blank list area) ──
        /// <summary>
        /// Panel-background context menu (right-click in blank list area — not on a
        /// row). Null hides the menu.
        /// </summary>
        public LayerContextMenuVM? ContextMenu { get; set; }

        /// <summary>True when the FX button is shown.</summary>
        public bool                  FXButtonVisible         { get; set; }

        /// <summary>ID to scroll-into-view after a load or external select. Asset reads + clears.</summary>
        public string?               ScrollToEntryId         { get; set; }

        /// <summary>
        /// One-shot drop-target id, drained by LayerEntryPanelComponent
        /// and pushed as the top-level drop-target directive's :DropTargetId.
        /// </summary>
        public string?               TailDropTargetId        { get; set; }
    }

    /// <summary>One row in the LayersPanel list — either a layer or a group.</summary>
    public class LayerEntryVM
    {
        /// <summary>
        /// Per-element token supplied by the program that builds the panel; referenced by
        /// ScrollToEntryId and the drop-target ids.
        /// </summary>
        public string                Id                      { get; set; }
        /// <summary>"Group" rows expand to show their children; "Layer" rows don't.</summary>
        public bool                  IsGroup                 { get; set; }
        /// <summary>
        /// The Can* flags default to true, so a row allows rename, drag, delete and duplicate
        /// unless the host turns them off.
        /// </summary>
        public bool                  IsSelected              { get; set; }
        public bool                  CanRename               { get; set; } = true;
        public bool                  CanDrag                 { get; set; } = true;
        public bool                  CanDelete               { get; set; } = true;
        public bool                  CanDuplicate            { get; set; } = true;

        /// <summary>
        /// Only one row is expected to be renaming at a time.
        /// </summary>
        public bool                  IsRenaming              { get; set; }
        /// <summary>
        /// FX + lock icon-button visibility. Default true — these buttons
        /// appear on every layer row unless a host turns them off.
        /// </summary>
        public bool                  ShowFX                  { get; set; } = true;
        /// <summary>
        /// Lock button visibility; defaults to shown, like ShowFX.
        /// </summary>
        public bool                  ShowLock                { get; set; } = true;

        /// <summary>
        /// Element property names surfaced as small chips under the layer name
        /// (e.g. "Kind", "GuiId", "NameLabel").
        /// </summary>
        public List<AttributeChipVM> AttributeChips          { get; set; }

        /// <summary>
        /// Toggles the per-layer attribute bar — the small chip row under
        /// the layer name.
        /// </summary>
        public bool                  ShowAttributes          { get; set; }

        /// <summary>
        /// CSS classes for the row root and its visibility / lock / FX buttons.
        /// </summary>
        public string?               RootCssClass            { get; set; }
        /// <summary>
        /// Null lets the button keep its default styling.
        /// </summary>
        public string?               VisibilityCssClass      { get; set; }
        public string?               LockCssClass            { get; set; }
        public string?               FxCssClass              { get; set; }

        /// <summary>
        /// Shows the shared toggle; IsShared and the SharedToggle* fields only matter when this is
        /// true.
        /// </summary>
        public bool                  ShowSharedToggle        { get; set; }
        /// <summary>
        /// True while the edited deck layer is shared to all billets.
        /// Drives the shared toggle button label (BACKLOG-1027).
        /// </summary>
        public bool                  IsShared                { get; set; }
        /// <summary>
        /// Tooltip and CSS class for the shared toggle; null keeps the defaults.
        /// </summary>
        public string?               SharedToggleTooltip     { get; set; }
        public string?               SharedToggleCssClass    { get; set; }
        /// <summary>Button metric label for the shared toggle.</summary>
        public string?               SharedToggleLabel       { get; set; }
        /// <summary>CSS class of the vertical separator wall.</summary>
        public string?               ZSepCssClass            { get; set; }
        /// <summary>
        /// Shows the separator wall; ZSepCssClass and ZSepTooltip style it.
        /// </summary>
        public bool                  ShowZSep                { get; set; }
        public string?               ZSepTooltip             { get; set; }

        /// <summary>
        /// Eye icon disabled state. Per-row flag instead of a host-level disable
        /// so a host can disable selected rows and leave others interactive.
        /// </summary>
        public bool                  IsVisibilityDisabled    { get; set; }
        /// <summary>
        /// Icon used for the lock button; null leaves the default icon in place.
        /// </summary>
        public string?               LockIconPath            { get; set; }
        /// <summary>
        /// Not initialised, so the host must set it before rendering.
        /// </summary>
        public string                Name                    { get; set; }
        /// <summary>
        /// Tooltips for the visibility, lock and FX buttons; null means no tooltip.
        /// </summary>
        public string?               VisibilityTooltip       { get; set; }
        public string?               LockTooltip             { get; set; }
        public string?               FxTooltip               { get; set; }
        /// <summary>
        /// Text on the FX button; defaults to "fx".
        /// </summary>
        public string                FxLabel                 { get; set; } = "fx";
        /// <summary>
        /// Visibility-toggle eye icon path (SVG). Defaults to
        /// eye-icon.svg.
        /// </summary>
        public string                VisibilityIconPath      { get; set; } = "assets/icons/eye-icon.svg";
        /// <summary>
        /// Left indent for nested rows, set by the host from the row's depth.
        /// </summary>
        public int                   IndentMarginLeft        { get; set; }
        /// <summary>
        /// Expand and folder icons, used for group rows.
        /// </summary>
        public string?               ExpandIconPath          { get; set; }
        public string?               FolderIconPath          { get; set; }
        /// <summary>
        /// Extra CSS class for the row item; null adds nothing.
        /// </summary>
        public string?               RowItemCssClass         { get; set; }

        /// <summary>
        /// Thumbnail type discriminator — one of "TextThumbnail",
        /// "ObjectThumbnail", "RectangleSwatchThumbnail", "GuiThumbnail",
        /// or "TextureThumbnail".
        /// The asset switches on this to load the right thumbnail component.
        /// </summary>
        public string                ThumbnailType           { get; set; }
        /// <summary>
        /// Asset guid or virtual-path of the source texture (Kind=Texture).
        /// Null for non-Texture thumbnail types (or Texture without an image).
        /// </summary>
        public string?               ThumbnailTextureGuid    { get; set; }

        /// <summary>
        /// True when this entry has the stateful child-card block to its
        /// right (parent and child live in the same row, separated by a
        /// centre line).
        /// </summary>
        public bool                  IsParentBlock           { get; set; }

        /// <summary>
        /// True when this entry IS the stateful child-card block (the
        /// right half of a parent+child row).
        /// </summary>
        public bool                  IsChildBlock            { get; set; }

        /// <summary>
        /// True when this element is a reference — it surfaces its target's
        /// property values as a little picture-in-picture thumbnail inside the row.
        /// </summary>
        public bool                  IsReferencePip          { get; set; }

        /// <summary>
        /// True when this row shows the convert button, which turns a
        /// reference into a concrete copy of the referenced target.
        /// </summary>
        public bool                  ShowConvertButton       { get; set; }

        /// <summary>
        /// Tools-palette drag indicator (BACKLOG-409 V2): before or after
        /// this row. Null = no indicator on this row.
        /// </summary>
        public string?               DropLinePosition        { get; set; }

        /// <summary>
        /// Drop-target style. null/empty = normal drop line; "soft", "refill"
        /// and "suppress" select the alternative styles.
        /// </summary>
        public string?               DropLineStyle           { get; set; }

        /// <summary>
        /// True when this row's card container is the current drop target
        /// (hover-while-dragging). The asset outlines the whole card.
        /// </summary>
        public bool                  IsDropTarget            { get; set; }

        /// <summary>
        /// True when the row shows a table color swatch.
        /// </summary>
        public bool                  ShowTableColorSwatch    { get; set; }
        /// <summary>
        /// Swatch colour used only when ShowTableColorSwatch is true.
        /// </summary>
        public string?               TableColorHex           { get; set; }
    }

    /// <summary>
    /// A small attribute chip displayed under a layer's name. C# owns the
    /// label and styling class.
    /// </summary>
    public class AttributeChipVM
    {
        /// <summary>
        /// Element property name (e.g. "Kind", "GuiId", "NameLabel").
        /// </summary>
        public string PropertyName { get; set; }

        /// <summary>Display text — typically the property value.</summary>
        public string Label { get; set; }

        /// <summary>CSS class (default "attribute-chip").</summary>
        public string CssClass { get; set; } = "attribute-chip";
    }

    /// <summary>
    /// Panel right-click menu attached to <see cref="LayersPanelVM.ContextMenu"/>.
    /// </summary>
    public class LayerContextMenuVM
    {
        /// <summary>
        /// The element under the cursor when the menu was right-
        /// clicked, or <c>null</c> if the click happened on empty
        /// panel background.
        /// </summary>
        public string? TargetId { get; set; }

        /// <summary>Screen X (in CSS pixels) — top-left of the menu's click-anchor.</summary>
        public double X { get; set; }

        /// <summary>Screen Y (in CSS pixels) — top-left of the menu's click-anchor.</summary>
        public double Y { get; set; }

        /// <summary>Menu rows, top-to-bottom.</summary>
        public List<ContextMenuItemVM> Items { get; set; } = new();
    }

    /// <summary>
    /// One row in a context menu. Shared across every panel-context-menu
    /// surface.
    ///
    /// Conventions:
    ///  - Either <see cref="Id"/> + <see cref="Label"/> set, OR
    ///    <see cref="IsSeparator"/> is true — never both empty / both set.
    ///  - <see cref="Enabled"/> false renders the row in a Disabled state
    ///    but doesn't fire the click handler.
    /// </summary>
    public class ContextMenuItemVM
    {
        /// <summary>
        /// Stable per-item id sent in the panel-context-menu RPC.
        /// </summary>
        public string Id { get; set; }

        /// <summary>Visible label string.</summary>
        public string Label { get; set; }

        /// <summary>
        /// True for the inter-section divider. No click fires.
        /// </summary>
        public bool IsSeparator { get; set; }

        /// <summary>
        /// When false, the row renders in Disabled state and the click
        /// handler doesn't fire.
        /// </summary>
        public bool Enabled { get; set; } = true;

        /// <summary>
        /// Optional icon for the row.
        /// </summary>
        public string? Icon { get; set; }

        /// <summary>
        /// When true the row renders with the destructive treatment.
        /// </summary>
        public bool IsDestructive { get; set; }

        /// <summary>
        /// One-level submenu children. Leave null / empty for flat rows.
        /// </summary>
        public List<ContextMenuItemVM>? Children { get; set; }

        /// <summary>True when this row should open a nested flyout.</summary>
        public bool IsSubmenu => Children != null && Children.Count > 0;
    }

    /// <summary>
    /// Typed row for the main editor <em>Library blocked</em> dialog – whole
    /// deck or piece definition delete blocked by live references (BACKLOG-630
    /// J5).
    /// </summary>
    public sealed class LibraryDeleteBlockedRow
    {
        /// <summary>
        /// All six members are required, so a row cannot be built with one missing.
        /// </summary>
        public required string AssetName { get; init; }
        public required string TypeLabel { get; init; }
        public required string ContainerName { get; init; }
        public required string Detail { get; init; }
        public required string FixHint { get; init; }
        /// <summary>Path opened for the detail pane (BACKLOG-629 D4).</summary>
        public required string OpenPath { get; init; }
    }

    /// <summary>
    /// Rows is required but may still be empty, so the view should handle a dialog with no rows.
    /// </summary>
    public sealed class LibraryDeleteBlockedVM
    {
        /// <summary>
        /// Heading and body text are required; the confirm fields default to empty, which leaves
        /// out the "Delete anyway" action.
        /// </summary>
        public required string Title { get; init; }
        public required string Message { get; init; }
        public required List<LibraryDeleteBlockedRow> Rows { get; init; }
        /// <summary>
        /// Non-empty when the dialog offers "Delete anyway" (J6).
        /// </summary>
        public string ConfirmLabel { get; init; } = "";
        /// <summary>
        /// Action id sent with the confirm action; only meaningful when ConfirmLabel is non-empty.
        /// </summary>
        public string ConfirmActionId { get; init; } = "";
        /// <summary>Footer clarification (spells out checks the row list does not show).</summary>
        public string FooterNote { get; init; } = "";
    }
}
