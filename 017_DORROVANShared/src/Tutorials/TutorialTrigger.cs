namespace DORROVAN.Shared.Tutorials;

/// <summary>
/// Why a tutorial is being offered to a user. The kind tells the host what
/// <see cref="Value"/> means.
/// </summary>
/// <param name="Kind">
/// <list type="bullet">
/// <item><see cref="TutorialTriggerKind.Screen"/> — fires the first time the
/// named screen appears (for example <c>Screen_CardEditor</c>). Value is
/// the screen identifier.</item>
/// <item><see cref="TutorialTriggerKind.Event"/> — fires when something
/// happens in the app. Identified by className.actionName (for example
/// <c>deck_composer.value_added</c>).</item>
/// </list>
/// </param>
/// <param name="Value">
/// What <paramref name="Kind"/> means: a screen name for
/// <see cref="TutorialTriggerKind.Screen"/> or a className.actionName event
/// identifier for the other kinds.
/// </param>
public sealed record TutorialTrigger(TutorialTriggerKind Kind, string Value);
