namespace DORROVAN.Shared.Data;

/// <summary>
/// Base interface for definitions that can have multiple visual sides (Symbol, CardTemplate, future chips).
/// Provides the side info metadata that all multi-sided blocks share; concrete sub-interfaces
/// (e.g. <see cref="IMultipleLayoutsBlockDefinition"/>) add their own layout-storage shape.
/// </summary>
public interface IMultiSidedBlockDefinition
{
    /// <summary>Number of sides this block has (1..4).</summary>
    int SideCount { get; }

    /// <summary>Scope metadata for each side (order matches side index).</summary>
    IReadOnlyList<SideMetadata> SideInfos { get; }

    /// <summary>
    /// Storage mode chosen at creation. ScopedElements: blocks carry a SideScope; reads filter
    /// via <see cref="GetElementsForScope"/>. MultipleLayouts: each side has its own
    /// <see cref="CardLayoutData"/> via <see cref="IMultipleLayoutsBlockDefinition.GetLayoutData"/>.
    /// </summary>
    MultiSideStorage StorageMode { get; }

    /// <summary>
    /// Returns the scope that <paramref name="elementId"/> belongs to. ScopedElements-only;
    /// MultipleLayouts returns <see cref="ElementSideScope.AllSides"/>.
    /// </summary>
    ElementSideScope GetScope(string elementId);

    /// <summary>
    /// Assigns or updates the visibility scope for <paramref name="elementId"/>.
    /// ScopedElements-only; MultipleLayouts ignores the call.
    /// </summary>
    void SetScope(string elementId, ElementSideScope scope);

    /// <summary>
    /// Returns every element whose scope touches <paramref name="scope"/>.
    /// For MultipleLayouts, returns elements from the <see cref="IMultipleLayoutsBlockDefinition.SharedLayoutData"/>
    /// plus the per-side layouts implied by the scope.
    /// </summary>
    IEnumerable<CardElementData> GetElementsForScope(ElementSideScope scope);
}
