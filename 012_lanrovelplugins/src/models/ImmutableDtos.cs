using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Text.Json.Serialization;

namespace lanrovel.plugins.models;

/// <summary>
/// Immutable container DTO with read-only collections for hierarchical state.
/// </summary>
public sealed class ImmutableContainerDto
{
    public string ContainerId { get; }
    public string ContainerType { get; }
    public string ContainerSubType { get; }
    public ContainerAddress Address { get; }
    
    /// <summary>
    /// Cards in the container. Readonly list prevents mutation.
    /// </summary>
    public IReadOnlyList<Card> Cards { get; }
    
    /// <summary>
    /// Properties dictionary. Read-only wrapper prevents mutation.
    /// </summary>
    public IReadOnlyDictionary<string, string> Props { get; }

    /// <summary>
    /// Converts an immutable container back to a mutable ContainerDto (for testing and post-processing).
    /// Creates mutable copies of Cards and Props collections.
    /// </summary>
    /// <param name="immutableContainer">Immutable container to convert</param>
    /// <returns>Mutable ContainerDto with copied collections</returns>
    public static ContainerDto ToMutable(ImmutableContainerDto immutableContainer)
    {
        // Props is copied into a new dictionary, so changes to the mutable copy do not reach the
        // read-only wrapper.
        var mutableProps = new Dictionary<string, string>();
        foreach (var kvp in immutableContainer.Props)
            mutableProps[kvp.Key] = kvp.Value;
        var copy = new ContainerDto(
            immutableContainer.ContainerId,
            immutableContainer.ContainerType,
            immutableContainer.ContainerSubType,
            immutableContainer.Address,
            immutableContainer.Cards.ToList(),
            mutableProps
        );
        return copy;
    }
    
    /// <summary>
    /// JSON constructor. Null cards or props become empty collections.
    /// </summary>
    [JsonConstructor]
    public ImmutableContainerDto(
        string containerId,
        string containerType,
        string containerSubType,
        ContainerAddress address,
        IReadOnlyList<Card> cards,
        IReadOnlyDictionary<string, string> props)
    {
        ContainerId = containerId;
        ContainerType = containerType;
        ContainerSubType = containerSubType;
        Address = address;
        // Null collections are replaced so readers never need null checks; non-null collections
        // are stored as given, not copied.
        Cards = cards ?? Array.Empty<Card>();
        Props = props ?? new ReadOnlyDictionary<string, string>(new Dictionary<string, string>());
    }
    
    /// <summary>
    /// Creates an immutable container DTO from a mutable ContainerDto.
    /// Converts List to array for cards and Dictionary to ReadOnly wrapper for props.
    /// </summary>
    /// <param name="dto">Mutable container to convert</param>
    public ImmutableContainerDto(in ContainerDto dto)
    {
        ContainerId = dto.ContainerId;
        ContainerType = dto.ContainerType;
        ContainerSubType = dto.ContainerSubType;
        Address = dto.Address;
        
        // Convert List to array (immutable reference)
        if (dto.Cards != null && dto.Cards.Count > 0)
        {
            // Copying to a new array makes later changes to dto.Cards invisible here; the cards
            // themselves are shared.
            Cards = dto.Cards.ToArray();
        }
        else
        {
            Cards = System.Array.Empty<Card>();
        }
        
        // Create ReadOnly wrapper around dictionary - prevents external mutation
        if (dto.Props != null && dto.Props.Count > 0)
        {
            // Copying before wrapping matters, because a ReadOnlyDictionary over dto.Props would
            // still show changes made to it.
            var propsCopy = new Dictionary<string, string>(dto.Props);
            Props = new ReadOnlyDictionary<string, string>(propsCopy);
        }
        else
        {
            Props = new ReadOnlyDictionary<string, string>(new Dictionary<string, string>());
        }
    }
}

/// <summary>
/// Immutable game state wrapper for plugin execution.
/// Prevents plugins from mutating shared state objects.
/// </summary>
public sealed class ImmutableStateV2
{
    /// <summary>
    /// Immutable list of containers.
    /// Each container itself is immutable (readonly collections).
    /// </summary>
    public IReadOnlyList<ImmutableContainerDto> Containers { get; }
    
    /// <summary>
    /// Immutable list of actions performed since game start.
    /// </summary>
    public IReadOnlyList<PlayerActionDTO> ActionsSinceStart { get; }
    
    /// <summary>
    /// Random seed for deterministic behavior.
    /// </summary>
    public int Seed { get; }
    
    public ImmutableStateV2(
        IReadOnlyList<ImmutableContainerDto> containers,
        IReadOnlyList<PlayerActionDTO> actionsSinceStart,
        int seed)
    {
        // Null inputs become empty arrays; non-null lists are kept by reference.
        Containers = containers ?? Array.Empty<ImmutableContainerDto>();
        ActionsSinceStart = actionsSinceStart ?? Array.Empty<PlayerActionDTO>();
        Seed = seed;
    }

    /// <summary>
    /// Converts an immutable state back to a mutable StateV2 (for testing and post-processing).
    /// Creates mutable copies of Containers and ActionsSinceStart; the move list starts empty.
    /// </summary>
    /// <param name="immutableState">Immutable state to convert</param>
    /// <returns>Mutable StateV2 with copied collections</returns>
    public static StateV2 ToMutable(ImmutableStateV2 immutableState)
    {
        // Create mutable copies of immutable collections
        var mutableContainers = new List<ContainerDto>();
        foreach (var immutableContainer in immutableState.Containers)
            mutableContainers.Add(ImmutableContainerDto.ToMutable(immutableContainer));

        // Moves are not part of the immutable state, so the round trip always yields an empty move
        // list.
        var mutableState = new StateV2(mutableContainers, new List<MoveBase>(), immutableState.Seed);
        
        // Copy ActionsSinceStart
        mutableState.ActionsSinceStart.AddRange(immutableState.ActionsSinceStart);
        
        return mutableState;
    }

    /// <summary>
    /// Creates an immutable state from a mutable StateV2.
    /// Copies all containers into immutable containers.
    /// </summary>
    /// <param name="state">Mutable state to convert</param>
    /// <returns>Immutable state</returns>
    public static ImmutableStateV2 FromMutable(StateV2 state)
    {
        // Each container is copied into read-only collections, and actions are copied into a new
        // list, so later changes to state do not alter the snapshot.
        var immutableContainers = state.Containers.Select(c => new ImmutableContainerDto(c)).ToList();
        return new ImmutableStateV2(immutableContainers, state.ActionsSinceStart.ToList(), state.Seed);
    }
}
