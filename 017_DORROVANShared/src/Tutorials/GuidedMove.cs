namespace DORROVAN.Shared.Tutorials
{
    /// <summary>
    /// Discriminates the kind of a tutorial beat.
    /// </summary>
    public enum GuidedBeatKind
    {
        /// <summary>
        /// Beat kinds are declared in this order; keep new kinds at the end if values are persisted
        /// by number.
        /// </summary>
        Scaffold,
        Script,
        Gesture,
        Narration,
        TableFill
    }

    /// <summary>Position of the tutorial popup window.</summary>
    public enum TutorialPopupPosition
    {
        TopLeft,
        TopRight,
        BottomLeft,
        BottomRight,
        Center
    }

    /// <summary>What starts a tutorial step.</summary>
    public enum TutorialTriggerKind
    {
        /// <summary>
        /// ScreenEnter starts a step on entering a screen; Event starts it on a reported event id.
        /// </summary>
        ScreenEnter,
        Event
    }
}
