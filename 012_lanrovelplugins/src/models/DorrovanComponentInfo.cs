namespace lanrovel.plugins.models;

/// <summary>
/// Metadata snapshot for a Component in DORROVAN v2 state.
/// Unlike ContainerDto (which requires a List&lt;Card&gt; payload), this model works for any
/// Component including counters, dice, figures, and other non-container types.
/// </summary>
[Serializable]
public sealed class DorrovanComponentInfo
{
    /// <summary>e.g. "c:0-1-0-0", "c:2-0-0-1"</summary>
    public string ComponentId;
    /// <summary>e.g. "Pile", "Counter", "Die", "Figure", "Board"</summary>
    public string ComponentType;
    /// <summary>Component-level sub-type. May be empty.</summary>
    public string ComponentSubType;
    public ContainerAddress Address;
    public Dictionary<string, string> Properties;
    /// <summary>Card capacity: positive = bounded, -1 = unlimited, 0 = none (Counter/Die/etc.)</summary>
    public int Capacity;

    public DorrovanComponentInfo(
        string componentId, string componentType, string? componentSubType,
        ContainerAddress address, Dictionary<string, string>? properties = null, int capacity = -1)
    {
        ComponentId = componentId;
        ComponentType = componentType;
        // Sub-type and properties are never null after construction. Id, type and address are
        // stored as given.
        ComponentSubType = componentSubType ?? "";
        Address = address;
        Properties = properties ?? new Dictionary<string, string>();
        Capacity = capacity;
    }
}
