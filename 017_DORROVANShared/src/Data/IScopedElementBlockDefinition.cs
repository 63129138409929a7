namespace DORROVAN.Shared.Data;

/// <summary>
/// Multi-sided block whose elements live in one layout and carry a side scope
/// (<see cref="MultiSideStorage.ScopedElements"/>); the sibling of
/// <see cref="IMultipleLayoutsBlockDefinition"/>. Dice are the implementation today.
/// </summary>
public interface IScopedElementBlockDefinition : IMultiSidedBlockDefinition
{
}
