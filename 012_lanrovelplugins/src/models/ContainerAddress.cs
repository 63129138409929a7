namespace lanrovel.plugins.models;

/// <summary>
/// Identifies a container (pile) by its full address in the surface hierarchy.
/// </summary>
[Serializable]
public sealed class ContainerAddress
{
    public int ComponentType { get; set; }
    public int SiteIndex { get; set; }
    public int GroupIndex { get; set; }
    public int SequenceIndex { get; set; }

    public ContainerAddress() { }

    /// <summary>
    /// 4-param constructor with explicit component type.
    /// </summary>
    public ContainerAddress(int componentType, int siteIndex, int groupIndex, int sequenceIndex)
    {
        ComponentType = componentType;
        SiteIndex = siteIndex;
        GroupIndex = groupIndex;
        SequenceIndex = sequenceIndex;
    }

    /// <summary>
    /// 3-param constructor that defaults ComponentType to 0.
    /// </summary>
    public ContainerAddress(int siteIndex, int groupIndex, int sequenceIndex)
    {
        // Component type 0 is assumed for callers that only know the site, group and sequence.
        ComponentType = 0;
        SiteIndex = siteIndex;
        GroupIndex = groupIndex;
        SequenceIndex = sequenceIndex;
    }
}
