/*
 * Sends LandingPad highlight updates through the host's rule-engine update channel, with one fixed
 * colour, intensity and mode per purpose: a ring for selection and capture, and a dot for move
 * targets. Each helper addresses a pad by site, group and sequence index. The ContainerAddress
 * overloads only unpack the address into those three indices. Off sends Highlight.Off instead of
 * building a new highlight.
 */
using lanrovel.plugins.interfaces;
using lanrovel.plugins.models;

namespace lanrovel.plugins.helpers;

/// <summary>
/// Landing-pad highlight shortcuts: selected, move target, capture target and off.
/// </summary>
public static class NewspaperHighlights
{
    public const string SelectedHex = "#f7ec59";
    public const string MoveTargetHex = "#64c864";
    public const string CaptureHex = "#dc3232";

    /// <summary>
    /// Selection is shown at full intensity, and move targets are dimmer than captures.
    /// </summary>
    public const float SelectedIntensity = 1f;
    public const float MoveTargetIntensity = 0.5f;
    public const float CaptureIntensity = 0.6f;

    /// <summary>
    /// Selection and capture share the ring mode and differ only in colour and intensity.
    /// </summary>
    public static void Selected(ISortHandManipulatorHost host, int siteIndex, int groupIndex, int sequenceIndex)
        => Emit(host, siteIndex, groupIndex, sequenceIndex, HighlightMode.Ring, SelectedHex, SelectedIntensity);

    public static void MoveTarget(ISortHandManipulatorHost host, int siteIndex, int groupIndex, int sequenceIndex)
        => Emit(host, siteIndex, groupIndex, sequenceIndex, HighlightMode.Dot, MoveTargetHex, MoveTargetIntensity);

    public static void CaptureTarget(ISortHandManipulatorHost host, int siteIndex, int groupIndex, int sequenceIndex)
        => Emit(host, siteIndex, groupIndex, sequenceIndex, HighlightMode.Ring, CaptureHex, CaptureIntensity);

    /// <summary>
    /// Built separately from Emit because it sends the shared Off value rather than a mode, colour
    /// and intensity.
    /// </summary>
    public static void Off(ISortHandManipulatorHost host, int siteIndex, int groupIndex, int sequenceIndex)
        => host.ruleEngineUpdates.UpdateUIState(new UIUpdate
        {
            ComponentType = "LandingPad",
            ContainerIndex = siteIndex,
            GroupIndex = groupIndex,
            SequenceIndex = sequenceIndex,
            Highlight = Highlight.Off,
        });

    public static void Selected(ISortHandManipulatorHost host, ContainerAddress addr)
        => Selected(host, addr.SiteIndex, addr.GroupIndex, addr.SequenceIndex);

    public static void MoveTarget(ISortHandManipulatorHost host, ContainerAddress addr)
        => MoveTarget(host, addr.SiteIndex, addr.GroupIndex, addr.SequenceIndex);

    public static void CaptureTarget(ISortHandManipulatorHost host, ContainerAddress addr)
        => CaptureTarget(host, addr.SiteIndex, addr.GroupIndex, addr.SequenceIndex);

    public static void Off(ISortHandManipulatorHost host, ContainerAddress addr)
        => Off(host, addr.SiteIndex, addr.GroupIndex, addr.SequenceIndex);

    /// <summary>
    /// Every coloured highlight passes through here, so changing the component type or addressing
    /// affects all of them except Off.
    /// </summary>
    private static void Emit(ISortHandManipulatorHost host, int siteIndex, int groupIndex, int sequenceIndex,
                             HighlightMode mode, string color, float intensity)
        => host.ruleEngineUpdates.UpdateUIState(new UIUpdate
        {
            ComponentType = "LandingPad",
            ContainerIndex = siteIndex,
            GroupIndex = groupIndex,
            SequenceIndex = sequenceIndex,
            Highlight = new Highlight { Mode = mode, Color = color, Intensity = intensity },
        });
}
