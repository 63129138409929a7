namespace DORROVAN.Shared.Data;

/// <summary>
/// How a multi-sided block stores its per-side visuals.
/// </summary>
public enum MultiSideStorage
{
    /// <summary>
    /// Single <see cref="CardLayoutData"/>; each element carries a <see cref="ElementSideScope"/>
    /// that filters which sides it renders on. Lightweight; recommended moving forward.
    /// </summary>
    ScopedElements,

    /// <summary>
    /// Each side has its own <see cref="CardLayoutData"/>; optional shared layout for elements
    /// rendered on every side. Heavier; preserves the legacy DORROVANDesigner "create attribute on
    /// all clubs" workflow.
    /// </summary>
    MultipleLayouts
}
