using System;
using System.Collections.Generic;
using System.Linq;

namespace DORROVAN.Shared.Tutorials;

// The static guided-tour CATALOGUE — the content of what teaches, separate from
// the engine (TutorialDirector) that runs it. An addition's author writes their
// course as one of these (the way a plugin supplies DartStrategy or AnalysisPlugin),
// passes it to LessonRegistry.Add — which validates the spine — from its own
// TutorialHost's BeginPlay. The blessed reference course, the walkthrough, lives in
// the first-class DORROVAN.Addons.Walkthrough addon.
// Resolved from anywhere via TutorialHost.Content.
//
// NOVICE FIDELITY: every label / instruction body / readback narration the guide
// shows is NOT hardcoded English — it is a SIGNAL KEY resolved through the loaded
// Lang file by the client (the server fires the key in the cue; the client asks
// Lang.T). A course is language-agnostic data; a languages addition translates a
// course by shipping a Lang file. So the string properties below (Title,
// Instruction, ModeTitle, ModeHowTo, additional-action text, wait-advance text,
// readback narration) HOLD KEYS, not English.
//
// Two body families an addition picks per beat:
//   • Key / ModeKey — a LEAF body (one instruction_body); no mode screen asks,
//     dismissed by its own WaitEffect.
//   • PhaseKeys (+ ModeKey + ContinueKey) — phased body: the beat pauses, asks the
//     player for a mode via a card, knocks off that mode's effects, then runs the
//     beat with ONLY the chosen one(s). Access is {ALONE, BOTH}; readability is
//     {IN, OUT} (IN = back in from hands-off, OUT = back out). Keys: Key (the
//     instruction shown up front), ModeKey (the question), ContinueKey (the advance
//     button), ONE PhaseKeys entry per ACCESS|READ combo (e.g. "ALONE|IN").
//
// Backdrops: a beat's Backdrop is the key of a BACKDROP PRESET — a named,
// registered set of the visual/interaction flags (translucent / uiInteractive /
// tableLocked). The two stock presets are "full" (BackdropFull) and "none"
// (BackdropNone). See BeatDrawer / writing-tutorials for the key glossary.

public sealed record GuidedDrawHint(string Target, float X, float Y, float W, float H)
{
    /// <summary>
    /// Prints X, Y, W and H joined by commas, using the invariant culture so a comma-decimal locale
    /// can't add separators of its own. The format "0.####" keeps at most four decimals and drops
    /// trailing zeros, so (0.25, 0.5, 0.125, 1) prints as "0.25,0.5,0.125,1". Target is left out.
    /// </summary>
    public string ToFractionString()
        => string.Join(",", new[] { X, Y, W, H }.Select(v => v.ToString("0.####", System.Globalization.CultureInfo.InvariantCulture)));
}

/// <summary>
/// InstructionKey holds a Lang signal key rather than English text, and so do the other key-bearing
/// strings here. Target, SignalEvent, ScriptPath and the readback fields default to empty, so a
/// beat may leave any of them unset.
/// </summary>
public sealed record GuidedBeat(int Number, GuidedBeatKind Kind, string InstructionKey,
                                string Target = "", string SignalEvent = "", string ScriptPath = "",
                                // The DEMO's playback pace (a script step's realMs) — how QUICKLY the operator's own SendScript replays, so the VISUALS are readable. Independent of the gate's dwell-scaled embed pace. Defaults to 250ms.
                                int ScriptSpeedMs = 250,
                                string ReadbackTool = "", string ReadbackMustContain = "")
{
    // Shared empty default for the per-stage key maps.
    static readonly IReadOnlyDictionary<string, string> EmptyStageKeys = new Dictionary<string, string>();

    /// <summary>
    /// Stock preset keys for Backdrop. They are matched case-insensitively, so "Full" resolves to
    /// the same preset as "full".
    /// </summary>
    public const string BackdropFull = "full";
    public const string BackdropNone = "none";

    /// <summary>
    /// Never null by default; an empty array means the readback tool gets no arguments.
    /// </summary>
    public string[] ReadbackArgs { get; init; } = Array.Empty<string>();
    /// <summary>
    /// Defaults to empty rather than null, so callers can compare against string.Empty.
    /// </summary>
    public string TitleKey { get; init; } = string.Empty;
    /// <summary>
    /// Defaults to false.
    /// </summary>
    public bool NamesTheKeywords { get; init; }
    /// <summary>
    /// When true, the beat continues without a gate prompt.
    /// </summary>
    public bool ContinuesPreviousStep { get; init; }  // the client continues past quiet: no gate-prompt, advance on a trigger / realized signal / next PutHand
    // --- leaf body (one instruction_body) ---
    public string Key { get; init; } = string.Empty;      // key shown alone; no mode screen asks
    // --- phased body ---
    public string ModeKey { get; init; } = string.Empty;  // key for the mode-CHOOSING question
    /// <summary>
    /// Used only by the phased body family, together with ModeKey and PhaseKeys. A leaf beat leaves
    /// it empty.
    /// </summary>
    public string ContinueKey { get; init; } = string.Empty; // key for the "ok, proceed" advance button (per-family)
    /// <summary>
    /// One entry per ACCESS|READ combination, keyed like "ALONE|IN". Unlike the stage maps, each
    /// beat gets its own new empty dictionary by default.
    /// </summary>
    public IReadOnlyDictionary<string, string> PhaseKeys { get; init; } = new Dictionary<string, string>();
    // `Backdrop` is the key of a BACKDROP PRESET (stock presets: key `full`, key `none`),
    // OR a COMPOSED COMBINE EXPRESSION (leaf ids joined by + / -) for a backdrop with no named
    // preset. Resolved case-insensitively against the active Framework addon's BackdropPresets,
    // so an addition may name its own preset instead. Slip DISMISSES the backdrop, so a beat
    // that needs the full board-burst underneath says so explicitly.
    public string Backdrop { get; init; } = string.Empty;
    /// <summary>
    /// Empty means the beat keeps its correlated actuator, so a blank value is meaningful and
    /// shouldn't be treated as missing.
    /// </summary>
    public string DropTarget { get; init; } = string.Empty; // the DraggableProp a DragTo cue literally DRAGS (-> DragPropTo); empty = an otherwise-unchanged beat keeps its correlated actuator
    /// <summary>
    /// Never null by default; an empty list means there are no further targets.
    /// </summary>
    public IReadOnlyList<string> NextTargets { get; init; } = Array.Empty<string>();
    // Per-stage instruction overrides for a `groupcast` host (a stage's text differs per stage).
    // Keys are Group1..GroupN; a missing / empty stage FALLS BACK to the flat `InstructionKey`,
    // so every other beat (and mission-style single-card tutorials) is unchanged. Only a GroupCast-host beat sets it.
    public IReadOnlyDictionary<string, string> StageInstructionKeys { get; init; } = EmptyStageKeys;
    // Per-stage HEADLINE labels for a `groupcast` host's arrow labels — the stage's short
    // titled phase name (e.g. "Dismiss"), printed bold on that stage's own label so the kept
    // left stage self-announces (a single card could only promise one & mislabel the other). Keyed
    // by stage id Group1..GroupN. Empty / missing → the beat half is just the stage name (the
    // correlated KeywordMessage read).
    public IReadOnlyDictionary<string, string> StageTitleKeys { get; init; } = EmptyStageKeys;
    /// <summary>
    /// Holds a key and defaults to empty.
    /// </summary>
    public string WaitAfterRouteKey { get; init; } = string.Empty; // freeform knob — a mid-step hold after the cues land
    /// <summary>
    /// Null means the beat has no highlight rectangle.
    /// </summary>
    public GuidedDrawHint? DrawHint { get; init; }
    /// <summary>
    /// This key and SkippedWhenKey both default to empty.
    /// </summary>
    public string SkippedInstructionKey { get; init; } = string.Empty;
    public string SkippedWhenKey { get; init; } = string.Empty;
    /// <summary>
    /// NoSkip and SkipPressesTarget are plain flags that default to false.
    /// </summary>
    public bool NoSkip { get; init; }
    public bool SkipPressesTarget { get; init; }
    // Where the dismissable instruction card sits. Empty = the server's own default (the
    // legacy center spawn). A host that draws a framing backdrop (GroupCast) reserves the
    // card a fixed, non-overlapping spot:
    //   "bottom"      — single centered at the bottom (a middle of each stage's region).
    //   "bottom.inner"/"bottom.outer" — the drawn, reading-ordered overlapping pair: one card
    //                   per centered region (higher-clearance = .inner, nearer the prompt).
    public string CardPlacement { get; init; } = string.Empty;
    // A SECOND body revealed behind a disclosure affordance ("more info ⋄" on the card) — the
    // top-down read: the card leads with one clear single point (InstructionKey) and the
    // affordance, when pressed, adds the deeper mixed detail. Empty = no affordance, the
    // card is the whole story (every beat today). A host that supplies MoreKey also supplies
    // the affordance target; the client's scripted pointer stops there (it cannot press
    // browser buttons), so a scripted demo of a beat with detail IS the collapsed half.
    public string MoreKey { get; init; } = string.Empty;
    // Per-stage overrides for MoreKey, like StageInstructionKeys: a host whose cards
    // read per region (GroupCast) gives each leading card its own collapsed detail copy.
    // Missing / empty stage falls back to the flat MoreKey. Empty map = today's behaviour.
    public IReadOnlyDictionary<string, string> StageMoreKeys { get; init; } = EmptyStageKeys;
}
