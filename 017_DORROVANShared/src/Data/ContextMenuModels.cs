namespace DORROVAN.Shared.Data;

/// <summary>
/// One row in a context menu popup. An item with <see cref="Children"/> is a
/// submenu.
/// </summary>
public class ContextMenuItem
{
    /// <summary>
    /// Identifies the row when it is chosen. Ignored for submenus and separators.
    /// </summary>
    public string ActionId { get; set; } = "";

    /// <summary>
    /// Ignored for separators, which draw only a rule.
    /// </summary>
    public string Label { get; set; } = "";

    /// <summary>
    /// Emoji or plain text shown in the icon slot. Unset leaves the slot empty.
    /// </summary>
    public string Icon { get; set; }

    /// <summary>
    /// Whether the row is shown as checked.
    /// </summary>
    public bool IsChecked { get; set; }

    /// <summary>
    /// Whether the row is shown as disabled.
    /// </summary>
    public bool IsDisabled { get; set; }

    /// <summary>
    /// Draws a horizontal rule instead of a row.
    /// </summary>
    public bool IsSeparator { get; set; }

    /// <summary>
    /// Marks the row as a destructive action.
    /// </summary>
    public bool IsDestructive { get; set; }

    /// <summary>
    /// An empty list behaves as a plain item, because IsSubmenu requires at least one child.
    /// </summary>
    public List<ContextMenuItem>? Children { get; set; }

    /// <summary>
    /// Keyboard shortcut text shown alongside the row.
    /// </summary>
    public string ShortcutHint { get; set; }

    /// <summary>True when this item opens a child popup instead of firing.</summary>
    public bool IsSubmenu => Children is { Count: > 0 };

    /// <summary>
    /// Builds a regular actionable row. Null icon or shortcut leaves those slots empty.
    /// </summary>
    public static ContextMenuItem Item(
        string actionId,
        string label,
        bool isDisabled = false,
        string icon = null,
        bool isChecked = false,
        string shortcutHint = null,
        bool isDestructive = false) =>
        new()
        {
            ActionId = actionId,
            Label = label,
            IsDisabled = isDisabled,
            Icon = icon,
            IsChecked = isChecked,
            ShortcutHint = shortcutHint,
            IsDestructive = isDestructive,
        };

    /// <summary>
    /// Has no ActionId, because choosing a submenu opens its children instead of firing.
    /// </summary>
    public static ContextMenuItem Submenu(string label, List<ContextMenuItem> children) =>
        new()
        {
            Label = label,
            Children = children,
        };

    public static ContextMenuItem Separator() =>
        new()
        {
            IsSeparator = true,
        };
}

/// <summary>
/// A request to show a context menu at <see cref="X"/>/<see cref="Y"/>.
/// </summary>
public class ContextMenuRequest
{
    /// <summary>Position at which the menu opens.</summary>
    public double X { get; set; }
    public double Y { get; set; }

    /// <summary>
    /// Null means the menu has no title.
    /// </summary>
    public string? Title { get; set; }

    public List<ContextMenuItem> Items { get; set; } = new();
}
