/*
 * PluginTypeSection names the twelve plugin interface sections. Each one pairs an interface name
 * with a display label, a badge colour and a badge letter. The static instances are created once,
 * and AllSections gathers them in declaration order. PluginInfoExtensions.GetSection searches
 * AllSections for an exact, case-sensitive match between InterfaceName and an entry's recorded
 * Section string. A section missing from that array is never found by that lookup.
 */
namespace DORROVAN.Shared.Data;

/// <summary>
/// Canonical registry of plugin interface sections.
/// Each section has a unique interface name used for scanning,
/// a display name for UI, and a badge color for section headers.
/// </summary>
public sealed class PluginTypeSection
{
    public readonly string InterfaceName;
    public readonly string DisplayName;
    public readonly DORROVANColor BadgeColor;
    public readonly string BadgeLetter;

    public PluginTypeSection(string interfaceName, string displayName, DORROVANColor badgeColor, string badgeLetter)
    {
        InterfaceName = interfaceName;
        DisplayName = displayName;
        BadgeColor = badgeColor;
        BadgeLetter = badgeLetter;
    }

    /// <summary>
    /// Each of the twelve InterfaceName values and each of the twelve BadgeLetter values is
    /// distinct. Several letters, such as T, H, X and P, are not the initial of the display name.
    /// </summary>
    public static readonly PluginTypeSection Constraints = new("IContainerConstraint", "Constraints", new DORROVANColor(0.2f, 0.5f, 0.9f, 1f), "C");
    public static readonly PluginTypeSection AutoPlay = new("IAutoPlay", "Auto Play", new DORROVANColor(0.9f, 0.33f, 0.24f, 1f), "A");
    public static readonly PluginTypeSection AutoComplete = new("IAutoComplete", "Auto Complete", new DORROVANColor(0.9f, 0.5f, 0.2f, 1f), "T");
    public static readonly PluginTypeSection SortHand = new("ISortHand", "Sort Hand", new DORROVANColor(0.3f, 0.8f, 0.4f, 1f), "S");
    /// <summary>
    /// This section has a different interface name from SortHand, so a plugin recorded under
    /// IUiSortHand resolves here and not to Sort Hand.
    /// </summary>
    public static readonly PluginTypeSection UiSortHand = new("IUiSortHand", "Hand Sort (UI only)", new DORROVANColor(0.3f, 0.7f, 0.6f, 1f), "U");
    public static readonly PluginTypeSection Shuffle = new("IShuffleDeck", "Shuffle", new DORROVANColor(0.9f, 0.6f, 0.2f, 1f), "H");
    public static readonly PluginTypeSection Manipulation = new("IManipulation", "Manipulation", new DORROVANColor(0.7f, 0.3f, 0.8f, 1f), "M");
    public static readonly PluginTypeSection Deal = new("IDealCards", "Deal", new DORROVANColor(0.9f, 0.3f, 0.3f, 1f), "D");
    public static readonly PluginTypeSection VisualHints = new("IVisualHint", "Visual Hints", new DORROVANColor(0.9f, 0.9f, 0.3f, 1f), "V");
    public static readonly PluginTypeSection AutoplayAdvisor = new("IAutoplayAdvisor", "Autoplay Advisor", new DORROVANColor(0.4f, 0.75f, 0.95f, 1f), "X");
    public static readonly PluginTypeSection LegalMoves = new("ILegalMoves", "Legal Moves", new DORROVANColor(0.55f, 0.85f, 0.55f, 1f), "L");
    /// <summary>
    /// The UI label "Pickup" differs from the field name and from the interface name
    /// ICardMovability.
    /// </summary>
    public static readonly PluginTypeSection CardMovability = new("ICardMovability", "Pickup", new DORROVANColor(0.35f, 0.6f, 0.85f, 1f), "P");

    /// <summary>
    /// Array order follows declaration order, and FirstOrDefault in GetSection returns the first
    /// matching entry.
    /// </summary>
    public static readonly PluginTypeSection[] AllSections = new[]
    {
        Constraints, AutoPlay, AutoComplete, SortHand, UiSortHand,
        Shuffle, Manipulation, Deal, VisualHints, AutoplayAdvisor, LegalMoves, CardMovability
    };
}
