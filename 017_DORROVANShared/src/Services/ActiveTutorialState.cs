using DORROVAN.Shared.Tutorials;

namespace DORROVAN.Shared.Services;

/// <summary>
/// Snapshot returned by <see cref="ITutorialOps.GetActiveStateAsync"/> so the
/// UI can render the current step + a progress footer without re-walking the
/// store on every read.
/// </summary>
public sealed record ActiveTutorialState(Tutorial Tutorial, int StepIndex)
{
    /// <summary>
    /// Throws when StepIndex is outside the step list; the record does not check it.
    /// </summary>
    public TutorialStep CurrentStep => Tutorial.Steps[StepIndex];
    /// <summary>
    /// Count of the tutorial's steps, independent of StepIndex.
    /// </summary>
    public int TotalSteps => Tutorial.Steps.Count;
    /// <summary>
    /// One-based for display: index 0 shows as step 1.
    /// </summary>
    public int StepNumber => StepIndex + 1;
    /// <summary>
    /// Uses &gt;= so an index past the end still reads as last, and an empty list counts as last.
    /// </summary>
    public bool IsLastStep => StepIndex >= Tutorial.Steps.Count - 1;
}
