namespace lanrovel.plugins.models;

/// <summary>
/// V2 drag result: valid targets stored as ContainerAddress, plus per-target
/// rejection reasons for targets that do not accept the card.
/// </summary>
[Serializable]
public sealed class DragResultV2(
    List<ContainerAddress> validTargets,
    Dictionary<string, string>? targetReasons = null)
{
    public List<ContainerAddress> ValidTargets = validTargets ?? new List<ContainerAddress>();
    /// <summary>
    /// Keys are strings, so each rejection reason is tied to a target by a string form of its
    /// address.
    /// </summary>
    public Dictionary<string, string> TargetReasons = targetReasons ?? new Dictionary<string, string>();
}
