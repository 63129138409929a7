using System.Collections.Generic;

namespace DORROVAN.Shared.ViewModels
{
    /// <summary>
    /// Data-only VM for the interactive walkthrough overlay. No behavior
    /// lives here.
    /// </summary>
    public sealed class WalkthroughVM
    {
        /// <summary>
        /// Hides the whole overlay when false; the other fields stay as they were.
        /// </summary>
        public bool Visible { get; set; }

        /// <summary>Show the controller's "busy — please wait" cue.</summary>
        public bool IsBusy { get; set; }

        /// <summary>CSS selector (with the ! viewport-scoped prefix) of the control
        /// being highlighted, or empty for a page-wide or Done-only beat.</summary>
        public string Target { get; set; } = string.Empty;

        /// <summary>Heading shown on the overlay card (for example "Header").</summary>
        public string Title { get; set; } = string.Empty;

        /// <summary>Instruction copy for the current beat.</summary>
        public string Instruction { get; set; } = string.Empty;

        /// <summary>Friendly presentation mode label shown as part of the step line.</summary>
        public string ModeLabel { get; set; } = string.Empty;

        /// <summary>Friendly host-owned labels keyed by machine phase tokens.</summary>
        public IReadOnlyDictionary<string, string> PhaseLabels { get; set; }
            = new Dictionary<string, string>();

        /// <summary>Stable machine phase for generic harness orchestration.</summary>
        public string CurrentPhase { get; set; } = string.Empty;

        /// <summary>Script-authored tooltip placement relative to the target. Values:
        /// "auto", "above", "below", "left", "right".</summary>
        public string Placement { get; set; } = string.Empty;

        /// <summary>Optional semantic classes for the overlay-card theme.</summary>
        public string Backdrop { get; set; } = string.Empty;

        /// <summary>Target of a drag/drop beat, distinct from the ordinary click
        /// Target.</summary>
        public string DropTarget { get; set; } = string.Empty;

        /// <summary>Comma-separated targets the overlay routes the next clicks to, in
        /// list order (BACKLOG-445).</summary>
        public string NextTargets { get; set; } = string.Empty;

        /// <summary>csv of per-sentence instruction copy paged by the Next nav
        /// (BACKLOG-418). Sentence i sits over the i-th entry of
        /// <see cref="NextTargets"/>. Empty = the ordinary per-step nav.</summary>
        public string StageInstructions { get; set; } = string.Empty;

        /// <summary>csv of per-sentence headings paired with
        /// <see cref="StageInstructions"/>.</summary>
        public string StageTitles { get; set; } = string.Empty;

        /// <summary>
        /// Plain copy strings for stage pages; empty when not used.
        /// </summary>
        public string StageMore { get; set; } = string.Empty;
        /// <summary>
        /// Value used after a routed click; empty when there is none.
        /// </summary>
        public string WaitAfterRoute { get; set; } = string.Empty;

        /// <summary>Dismiss confirmation copy (lede + Stay/Leave).</summary>
        public string ExitConfirmTitle { get; set; } = string.Empty;
        /// <summary>
        /// Body text and button labels of the exit confirmation.
        /// </summary>
        public string ExitConfirmText { get; set; } = string.Empty;
        /// <summary>
        /// Label of the button that keeps the walkthrough open.
        /// </summary>
        public string ExitStayLabel { get; set; } = string.Empty;
        /// <summary>
        /// Label of the button that leaves the walkthrough.
        /// </summary>
        public string ExitLeaveLabel { get; set; } = string.Empty;

        /// <summary>CSS selector of the map felt to overlay a drawing hint on, or
        /// empty for no hint.</summary>
        public string DrawHintTarget { get; set; } = string.Empty;

        /// <summary>csv template of the drawing hint's property clauses.
        /// Empty = no draw hint.</summary>
        public string DrawHintRect { get; set; } = string.Empty;

        /// <summary>Progress fraction (0-1) behind the banner/card cue.</summary>
        public double ProgressValue { get; set; }

        /// <summary>1-based guide position for the plain-language banner.</summary>
        public int StepNumber { get; set; }

        /// <summary>Number of labeled beats in the resolved guide pass.</summary>
        public int TotalSteps { get; set; }

        /// <summary>Friendly banner copy such as "Step 2 of 8".</summary>
        public string ProgressLabel { get; set; } = string.Empty;

        /// <summary>BACKLOG-344: the step number as its own model element.</summary>
        public string StepLabel { get; set; } = string.Empty;

        /// <summary>BACKLOG-344: the template this beat uses. Empty when no beat
        /// is resolved.</summary>
        public string StepTemplate { get; set; } = string.Empty;

        /// <summary>BACKLOG-344: the step number this beat's count continues from.</summary>
        public string StepBaseNumber { get; set; } = string.Empty;

        /// <summary>Stable beat key ("1".."8", "5a"...) for tests / telemetry.</summary>
        public string BeatKey { get; set; } = string.Empty;

        /// <summary>Button labels carried with the model so the asset never
        /// re-invents copy.</summary>
        public string SkipLabel { get; set; } = string.Empty;
        /// <summary>
        /// Exit and continue button labels; empty strings keep the buttons without text.
        /// </summary>
        public string ExitLabel { get; set; } = string.Empty;
        /// <summary>
        /// Shown only when ShowContinue is true.
        /// </summary>
        public string ContinueLabel { get; set; } = string.Empty;

        /// <summary>Extra tooltip context shown under the main beat.</summary>
        public string MoreCopy { get; set; } = string.Empty;

        /// <summary>Short phrase behind the card info button, e.g. "Why this
        /// matters".</summary>
        public string MoreLabel { get; set; } = string.Empty;

        /// <summary>Command for hiding the listing that Info reveals.</summary>
        public string MoreLessLabel { get; set; } = string.Empty;

        /// <summary>Whether this step is a lettered continue beat.</summary>
        public bool StepLettered { get; set; }

        /// <summary>Whether this beat has a continued sequel.</summary>
        public bool StepContinues { get; set; }

        /// <summary>Whether this step is followed by any next step.</summary>
        public bool StepHasSequel { get; set; }

        /// <summary>Whether the host shows its skip button this beat.</summary>
        public bool ShowSkip { get; set; }

        /// <summary>Whether the controller shows the continue button.</summary>
        public bool ShowContinue { get; set; }
    }
}
