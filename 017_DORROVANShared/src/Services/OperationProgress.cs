namespace DORROVAN.Shared.Services;

/// <summary>
/// Per-phase progress payload for an asynchronous IGameComponentsOps operation.
/// Reported by long-running deletes (e.g. the deck/playfield/release deletes)
/// whose phases take enough time that the designer benefits from seeing
/// step-by-step motion instead of a static spinner.
/// </summary>
public class OperationProgress
{
    /// <summary>
    /// No range is enforced; nothing stops CurrentStep exceeding TotalSteps.
    /// </summary>
    public int CurrentStep { get; set; }
    public int TotalSteps { get; set; }
    /// <summary>
    /// Null until set.
    /// </summary>
    public string StatusText { get; set; }
}
