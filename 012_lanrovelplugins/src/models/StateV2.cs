namespace lanrovel.plugins.models;

/// <summary>
/// V2 state: flat list of container snapshots. Each DTO carries its address,
/// so no linear index computation is needed.
/// </summary>
[Serializable]
public sealed class StateV2(List<ContainerDto> containers, List<MoveBase> movesSinceStart, int seed)
{
    public List<ContainerDto> Containers { get; set; } = containers ?? new List<ContainerDto>();
    public List<MoveBase> MovesSinceStart { get; set; } = movesSinceStart ?? new List<MoveBase>();
    public int Seed { get; set; } = seed;
    /// <summary>
    /// These lists are not constructor parameters. They start empty on every new instance.
    /// </summary>
    public List<PlayerActionDTO> ActionsSinceStart { get; set; } = new();
    public List<GridRuntime> GridRuntimes { get; set; } = new();
}
