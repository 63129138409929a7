namespace DORROVAN.Shared.Tutorials;

/// <param name="Id">
/// Stable identifier.
/// </param>
/// <param name="Trigger">When the tutorial is offered.</param>
/// <param name="Steps">
/// Ordered pages shown in the popup. A one-page intro and a multi-page walkthrough
/// are the same type.
/// </param>
/// <param name="DoneButtonKey">
/// Localization key overriding the popup's "Got it" button label, or null
/// to use the default.
/// </param>
public sealed record Tutorial(
    string Id,
    TutorialTrigger Trigger,
    IReadOnlyList<TutorialStep> Steps,
    string? DoneButtonKey = null);
