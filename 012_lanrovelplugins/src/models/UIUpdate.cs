namespace lanrovel.plugins.models;

/// <summary>
/// One change to a UI component, addressed by container, group and sequence index.
/// ComponentType names the component kind ("Label", "LandingPad", "Dialog", "Toast",
/// "PlaybackStream"…); the fields a kind does not use stay null.
/// </summary>
[Serializable]
public sealed class UIUpdate
{
    public string ComponentType { get; set; } = "";
    public int ContainerIndex { get; set; }
    public int GroupIndex { get; set; }
    public int SequenceIndex { get; set; }
    public string? Text { get; set; }
    public bool? Enabled { get; set; }
    public bool? Visible { get; set; }
    public Highlight? Highlight { get; set; }

    /// <summary>
    /// Key under which a label's text is cached: "group:sequence" for container 0 (e.g. "5:0", as
    /// EngineDiagnostics reads it), with "container:" in front for any other container.
    /// </summary>
    public static string LabelCacheKey(int containerIndex, int groupIndex, int sequenceIndex)
        => (containerIndex == 0 ? "" : $"{containerIndex}:") + $"{groupIndex}:{sequenceIndex}";

    public string LabelCacheKey() => LabelCacheKey(ContainerIndex, GroupIndex, SequenceIndex);
}

/// <summary>A highlight drawn on a component; <see cref="Off"/> clears it.</summary>
[Serializable]
public sealed class Highlight
{
    public HighlightMode Mode { get; set; }
    public string Color { get; set; } = "";
    public float Intensity { get; set; }

    public static Highlight Off => new() { Mode = HighlightMode.None };
}
