namespace DORROVAN.Shared.Data;

/// <summary>
/// Multi-sided block whose visual data lives in one <see cref="CardLayoutData"/> per side
/// (<see cref="MultiSideStorage.MultipleLayouts"/>). <c>CardTemplate</c> is the only implementation
/// today; sprite/chip multi-sided types should opt into this shape when they're ready.
/// </summary>
public interface IMultipleLayoutsBlockDefinition : IMultiSidedBlockDefinition
{
    /// <summary>Returns the <see cref="CardLayoutData"/> for the requested side index.</summary>
    CardLayoutData GetLayoutData(int sideIndex);

    /// <summary>Elements that render on every side (visible scope == <see cref="ElementSideScope.AllSides"/>).</summary>
    CardLayoutData SharedLayoutData { get; }
}
