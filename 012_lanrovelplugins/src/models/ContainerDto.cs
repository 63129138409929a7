namespace lanrovel.plugins.models;

/// <summary>
/// Type-agnostic snapshot of a single container in V2 state.
/// Props carries container-level properties as string values.
/// </summary>
[Serializable]
public sealed class ContainerDto(
    string containerId,
    string containerType,
    string containerSubType,
    ContainerAddress address,
    List<Card> cards,
    Dictionary<string, string>? props = null)
{
    public string ContainerId = containerId;
    public string ContainerType = containerType;
    /// <summary>
    /// Null sub-type, cards and props are replaced with empty values. The id, type and address are
    /// stored unchecked.
    /// </summary>
    public string ContainerSubType = containerSubType ?? "";
    public ContainerAddress Address = address;
    public List<Card> Cards = cards ?? new List<Card>();
    public Dictionary<string, string> Props = props ?? new Dictionary<string, string>();
}
