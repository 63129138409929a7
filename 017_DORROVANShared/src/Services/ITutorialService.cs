using DORROVAN.Shared.Tutorials;

namespace DORROVAN.Shared.Services;

/// <summary>
/// The guided-tutorial coordinator contract: tracks the active tutorial and moves it between beats.
/// </summary>
public interface ITutorialService
{
    /// <summary>The current tutorial state, or null when no tutorial is active.</summary>
    ActiveTutorialState? Current { get; }

    /// <summary>Fires after the current beat changes or the current tutorial ends, with the new
    /// <see cref="ActiveTutorialState"/> or null once it's dismissed.</summary>
    event Action<ActiveTutorialState?>? OnCurrentStepChanged;

    /// <summary>
    /// Reports a tutorial event by its id.
    /// </summary>
    void TriggerEvent(string eventId);

    /// <summary>
    /// Fires after an event reported through <see cref="TriggerEvent"/> is recorded.
    /// </summary>
    event Action<string>? OnEventTriggered;

    /// <summary>When true every tutorial stays dormant until toggled off.</summary>
    bool SuppressTutorials { get; set; }

    /// <summary>Advance past the current beat.</summary>
    void Next();

    /// <summary>Go back one beat.</summary>
    void Previous();

    /// <summary>Dismiss the tutorial entirely.</summary>
    void Dismiss();

    /// <summary>
    /// Returns the coordinator to its initial state.
    /// </summary>
    void Reset();
}
