namespace DORROVAN.Shared.Tutorials;

/// <param name="TitleKey">Localization key for the step's heading.</param>
/// <param name="BodyKey">Localization key for the step's explanation text.</param>
/// <param name="ImagePath">
/// Optional path to a picture shown alongside the text, or null for
/// text-only steps. Stored exactly as written.
/// </param>
public sealed record TutorialStep(
    string TitleKey,
    string BodyKey,
    string? ImagePath = null,
    TutorialPopupPosition Position = TutorialPopupPosition.BottomRight);
