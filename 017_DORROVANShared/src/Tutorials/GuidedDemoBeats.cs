/*
 * Holds the guided first-run demo as static data, an ordered list of beats, and derives two
 * per-beat lookup tables from that order. Each beat gives a Key, a spotlight target, a completion
 * cue and optional staged targets with their own localization keys. StepNumbers gives every beat a
 * displayed number, and a beat flagged ContinuesPreviousStep reuses the number of the beat before
 * it. StepProgress gives each beat a fractional position along the same chains. Both tables are
 * built from All on first read and cached in static fields. CanShowMoreThanOneCard feeds the
 * lettered flag, and two helpers produce matching target and copy sets.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace DORROVAN.Shared.Tutorials;

/// <summary>
/// The ordered caption beats of the guided first-run demonstration. Data-driven, not imperative:
/// each beat is one caption, one spotlight target and one completion cue, plus the targets of the
/// stages that follow it. Instructions and titles are localization keys.
/// </summary>
public static class GuidedDemoBeats
{
    // Completion cues for gestures that are detected by sentinel rather than by a target's own event.
    public const string PrintPreviewOpenedSentinel  = "__print_preview_opened";
    /// <summary>
    /// Completion cue of beat pr3, paired with the opened cue above that ends beat pr2. These
    /// sentinels share a double-underscore prefix, unlike the dotted event cues such as
    /// card_editor.block_created that other beats wait for.
    /// </summary>
    public const string PrintPreviewClosedSentinel  = "__print_preview_closed";
    /// <summary>
    /// Completion cue of beat pr2b, the trim-marks press made inside the opened print preview.
    /// </summary>
    public const string PrintTrimMarksEnabledSentinel = "__print_trim_marks_enabled";
    /// <summary>
    /// Screen-change cues are this prefix followed by a screen name, as in __screen:GameComponents
    /// or __screen:Play2D. The beats in All write the prefix out in string literals instead of
    /// building it from this constant, so changing the value here leaves those cues unchanged.
    /// </summary>
    public const string ScreenReachedSentinelPrefix = "__screen:";

    // Library paths of the four suit pips used by the demo.
    public const string SuitPipPaths =
        "Automation/Poker Cards/Suits/Spade.svg\nAutomation/Poker Cards/Suits/Heart.svg\n" +
        "Automation/Poker Cards/Suits/Club.svg\nAutomation/Poker Cards/Suits/Diamond.svg";
    /// <summary>
    /// This resource name matches the Poker Cards folder segment of every path in SuitPipPaths.
    /// SuitPipPaths lists four paths separated by newline characters, with none after the last.
    /// </summary>
    public const string SuitPipResourceName = "Poker Cards";

    // The scripted pick: the Spade tile in the library dialog.
    public const string SpadePipName = "Spade";

    // ------------------------------------------------------------------ Step numbers
    /// <summary>One numbered step as the caption displays it: the spine number, whether the step
    /// carries a letter, whether it continues the step before it and whether a step continues it.</summary>
    public sealed record GuidedStepNumber(string Number, bool Lettered, bool ContinuesPrevious = false, bool HasSequel = false);

    /// <summary>
    /// Cache behind StepNumbers; null until the first read builds it from All.
    /// </summary>
    private static IReadOnlyDictionary<string, GuidedStepNumber> s_stepNumbers;
    /// <summary>
    /// Cache behind StepProgress, filled the same way on first read.
    /// </summary>
    private static IReadOnlyDictionary<string, double> s_stepProgress;

    /// <summary>Per-step completion fractions: the progress fill grows as the designer passes each
    /// step -- one step = one slot, its continuation members accruing evenly across it.</summary>
    public static IReadOnlyDictionary<string, double> StepProgress => s_stepProgress ??= BuildStepProgress();

    /// <summary>
    /// Splits All into chains: a beat plus every directly following beat flagged
    /// ContinuesPreviousStep. Each chain counts as one spine unit. Member k (counting from zero) of
    /// an n-member chain at spine position s gets s - 1 + (k + 1) / n, so the last member lands
    /// exactly on s and earlier members share the unit evenly. Values are in step units, not a
    /// 0-to-1 fraction. With this data the final beat, pr3, gets 27, which equals
    /// TotalNumberedSteps.
    /// </summary>
    private static IReadOnlyDictionary<string, double> BuildStepProgress()
    {
        // Keyed by GuidedBeat.Key through indexer assignment, so a repeated Key would not throw;
        // only the later beat's value would be kept.
        var dict = new Dictionary<string, double>();
        // Number of chains begun so far; after the loop it equals the chain count and the highest
        // value written.
        int spine = 0;
        // There is no increment clause: the body moves i past the whole chain. Each beat is
        // therefore visited once, as part of exactly one chain.
        for (int i = 0; i < All.Count; )
        {
            // j starts at the chain head. The loop below extends it while the next beat continues
            // the previous one, and it stops at the last index of All.
            int j = i;
            while (j + 1 < All.Count && All[j + 1].ContinuesPreviousStep) j++;
            // Every chain head starts a new spine unit. This holds even for a head flagged
            // ContinuesPreviousStep, which can only happen for the first beat, since any later
            // flagged beat is absorbed by the chain before it.
            spine++;
            // Chain length, always at least 1. For o1, which stands alone, n is 1; for the chain
            // c3, c4, c5, n is 3; for pr1 through pr3 it is 4.
            int n = j - i + 1;
            for (int k = 0; k < n; k++)
                dict[All[i + k].Key] = spine - 1 + (k + 1.0) / n;
            // The next chain starts right after this chain's last member.
            i = j + 1;
        }
        // One entry per beat of All, 46 with this data; StepProgress keeps it in s_stepProgress
        // for later reads.
        return dict;
    }

    /// <summary>The spine step count the fill denominates against (every chain is one unit).</summary>
    public static int TotalNumberedSteps => All.Count(b => !b.ContinuesPreviousStep);

    /// <summary>
    /// Each beat's displayed number, built once and cached. Beats in a chain share a number: c3, c4
    /// and c5 all show 11, and the six zone beats from t4b to t4e all show 21. The 27 distinct
    /// numbers match TotalNumberedSteps.
    /// </summary>
    public static IReadOnlyDictionary<string, GuidedStepNumber> StepNumbers => s_stepNumbers ??= BuildStepNumbers();

    /// <summary>
    /// A single pass over All that mirrors the chain rule of BuildStepProgress: a beat either
    /// starts a new spine number or, when it continues the previous beat, reuses the current one.
    /// Besides the number, it records whether the beat has chain neighbours on either side and
    /// whether it carries a letter.
    /// </summary>
    private static IReadOnlyDictionary<string, GuidedStepNumber> BuildStepNumbers()
    {
        var dict = new Dictionary<string, GuidedStepNumber>();
        // Current spine number. It is incremented before first use, so numbering starts at 1.
        int spine = 0;
        for (int i = 0; i < All.Count; i++)
        {
            var beat = All[i];
            // The i > 0 guard makes the first beat start step 1 even if it were flagged, the same
            // head rule BuildStepProgress applies.
            bool prevCont = i > 0 && beat.ContinuesPreviousStep;
            // Looks one beat ahead. It is true when the following beat joins this step, as for c3
            // (followed by c4) and d2 (followed by d2b), and false for the last beat of All.
            bool nextCont = i + 1 < All.Count && All[i + 1].ContinuesPreviousStep;
            // Only non-continuing beats advance the counter, so a chain of any length uses up a
            // single number.
            if (!prevCont) spine++;
            // A beat is lettered when its own stages show more than one distinct instruction, or
            // when it sits in a multi-beat chain on either side. c4 is lettered because it
            // continues c3 and is followed by c5. p1, alone in its step, is lettered because its
            // project target and its dialog.accept stage map to different instruction keys.
            bool lettered = CanShowMoreThanOneCard(beat) || prevCont || nextCont;
            // The number is stored as text formatted with the invariant culture, so it does not
            // depend on the thread's current culture. ContinuesPrevious and HasSequel take
            // prevCont and nextCont. For c3, c4 and c5 the records are (11, true, false, true),
            // (11, true, true, true) and (11, true, true, false).
            dict[beat.Key] = new GuidedStepNumber(spine.ToString(System.Globalization.CultureInfo.InvariantCulture), lettered, prevCont, nextCont);
        }
        // Like the progress table, this holds one entry per beat, keyed by Key.
        return dict;
    }

    /// <summary>
    /// Gathers the beat's Target and every NextTargets entry and drops empty addresses. It maps
    /// each address to an instruction key: the staged key if StageInstructionKeys has one for that
    /// address, otherwise the beat's InstructionKey. It returns true when more than one distinct
    /// key results. For c3, its target and DockPanelTab:layers both map to
    /// first_run_demo_c3_stage_panel. CardEditor.NamingTabButton has no staged instruction and
    /// falls back to the beat's InstructionKey, so there are two distinct keys at most and the
    /// result is true only if those two differ.
    /// </summary>
    public static bool CanShowMoreThanOneCard(GuidedBeat beat)
    {
        // The beat's target and its next targets may share an instruction; what counts is the
        // number of distinct instructions, not the number of addresses.
        static string InstructionFor(GuidedBeat beat, string target) =>
            beat.StageInstructionKeys.TryGetValue(target, out var staged) ? staged : beat.InstructionKey;
        // Empty strings are filtered before lookup, so an empty Target, such as the one on t7d,
        // adds no key. Ordinal comparison treats keys as exact, case-sensitive strings. For c2b,
        // the five next targets yield only four distinct staged keys, because the item grid and
        // the Spade tile share first_run_demo_c2b_stage_pick.
        return new[] { beat.Target }.Concat(beat.NextTargets)
            .Where(t => t.Length > 0).Select(t => InstructionFor(beat, t))
            .Distinct(StringComparer.Ordinal).Count() > 1;
    }

    // The corner stage cluster's three touches, one copy set for both block types
    // (Number and Symbol): the edit tool, the create-child tool and the "all" action.
    private static string[] CornerChildRingChain(string blockType) => new[]
    {
        "CardEditor.ContextualBtnOf:" + blockType + ":edit-block-tool",
        "CardEditor.ContextualBtnOf:" + blockType + ":create-child-tool",
        $"CardEditor.CtxAction:create-child:all",
    };

    /// <summary>
    /// Builds the instruction map for the three addresses from CornerChildRingChain using the same
    /// string construction, so every NextTargets entry of c1a and c2a finds a staged instruction.
    /// Only the copy varies with blockType: Symbol gets its own edit-block key, Number gets the c1a
    /// key for the all action, and any other value gets the generic corner keys. The all-action
    /// address omits blockType, so both chains share that third address. The beat's own BlockOfType
    /// target has no entry here and falls back to InstructionKey.
    /// </summary>
    private static IReadOnlyDictionary<string, string> CornerStageCopy(string blockType) => new Dictionary<string, string>
    {
        ["CardEditor.ContextualBtnOf:" + blockType + ":edit-block-tool"] = blockType == "Symbol" ? "first_run_demo_corner_stage_edit_block_symbol" : "first_run_demo_corner_stage_edit_block",
        ["CardEditor.ContextualBtnOf:" + blockType + ":create-child-tool"] = "first_run_demo_corner_stage_child",
        [$"CardEditor.CtxAction:create-child:all"] = blockType == "Number" ? "first_run_demo_c1a_stage_all" : "first_run_demo_corner_stage_all",
    };

    // The station goals: localization keys indexed by station number.
    public static IReadOnlyDictionary<int, string> StationKeys { get; } = new Dictionary<int, string>
    {
        [1] = "first_run_demo_station1",
        [2] = "first_run_demo_station2",
        [3] = "first_run_demo_station3",
        [4] = "first_run_demo_station4",
        [5] = "first_run_demo_station5",
    };

    /// <summary>The number of stations.</summary>
    public const int TotalStations = 5;

    /// <summary>
    /// The order of this list is the script. Both step tables derive from it, and a
    /// ContinuesPreviousStep beat joins whichever beat precedes it, so inserting, moving or
    /// removing a beat shifts every later number and progress value. With this data there are 46
    /// beats in 27 numbered steps. Key must stay unique because both tables are keyed by it.
    /// SkippedWhenKey (d3x for d3c, t7b for t7c) names another beat's Key, so renaming a Key means
    /// updating those references too. The leading constructor argument runs from 1 to 5, the same
    /// range as StationKeys and TotalStations.
    /// </summary>
    public static IReadOnlyList<GuidedBeat> All { get; } = new[]
    {
        // Station O -- show them where this is.
        new GuidedBeat(1, GuidedBeatKind.Narration, "first_run_demo_o1",
            "", "", "",
            250, "", "")
            { Key = "o1", TitleKey = "first_run_demo_o1_title",
              Backdrop = "full" },
          // The station's one workspace gesture: a new project, named in its dialog.
          new GuidedBeat(1, GuidedBeatKind.Gesture, "first_run_demo_p1",
            "GamesLibrary.CreateProject",
            "__screen:GameComponents",
            "",
            250, "", "")
            { Key = "p1", TitleKey = "first_run_demo_p1_title",
              NextTargets = new[] { "dialog.accept" },
              StageInstructionKeys = new Dictionary<string, string> { ["dialog.accept"] = "first_run_demo_p1_stage_name" },
              StageTitleKeys = new Dictionary<string, string> { ["dialog.accept"] = "first_run_demo_p1_stage_name_title" },
              WaitAfterRouteKey = "first_run_demo_p1_wait",
              MoreKey = "first_run_demo_p1_more" },
          new GuidedBeat(1, GuidedBeatKind.Narration, "first_run_demo_g1",
            "", "", "",
            250, "", "")
            { Key = "g1", TitleKey = "first_run_demo_g1_title",
              Backdrop = "none" },
          new GuidedBeat(1, GuidedBeatKind.Gesture, "first_run_demo_p2",
            "GameComponents.CreateDeck",
            "__screen:CardEditor-Cards",
            "",
            250, "", "")
            { Key = "p2", TitleKey = "first_run_demo_p2_title",
              NextTargets = new[] { "dialog.accept",
                                    "GameComponents.DeckSettingsAccept" },
              StageInstructionKeys = new Dictionary<string, string>
              {
                  ["dialog.accept"] = "first_run_demo_p2_stage_name",
                  ["GameComponents.DeckSettingsAccept"] = "first_run_demo_p2_stage_size",
              },
              StageTitleKeys = new Dictionary<string, string>
              {
                  ["dialog.accept"] = "first_run_demo_p2_stage_name_title",
                  ["GameComponents.DeckSettingsAccept"] = "first_run_demo_p2_stage_size_title",
              },
              WaitAfterRouteKey = "first_run_demo_p2_wait",
              MoreKey = "first_run_demo_p2_more",
              StageMoreKeys = new Dictionary<string, string>
              {
                  // The settings stage explains the deck size.
                  ["GameComponents.DeckSettingsAccept"] = "first_run_demo_p2_stage_size_more",
              } },
          // Station C -- she opens the blank face, reads it and draws her block
          new GuidedBeat(2, GuidedBeatKind.Narration, "first_run_demo_c0",
            "", "", "",
            250, "", "")
            { Key = "c0", TitleKey = "first_run_demo_c0_title",
              Backdrop = "none" },
          // AddNumber completes when the new block is created on the card.
          new GuidedBeat(2, GuidedBeatKind.Gesture, "first_run_demo_c1",
            "CardEditor.Tool.AddNumber",
            "card_editor.block_created",
            "",
            250, "", "")
            { Key = "c1", NextTargets = new[] { "CardEditor.DrawZoneWhenTool:Number" },
              StageInstructionKeys = new Dictionary<string, string>
              {
                  // draw stages share one copy set
                  ["CardEditor.DrawZoneWhenTool:Number"] = "first_run_demo_draw_stage_zone",
              },
              StageTitleKeys = new Dictionary<string, string>
              {
                  ["CardEditor.DrawZoneWhenTool:Number"] = "first_run_demo_c1_stage_draw_title",
              },
              TitleKey = "first_run_demo_c1_title",
              // the drag previewed on the card surface
              DrawHint = new GuidedDrawHint("CardEditor.CardSurface", 0.07f, 0.05f, 0.24f, 0.15f),
              DropTarget = "CardEditor.CardSurface" },
          new GuidedBeat(2, GuidedBeatKind.Gesture, "first_run_demo_c1a",
            $"CardEditor.BlockOfType:Number",
            "card_editor.child_block_created",
            "",
            250, "", "")
            { Key = "c1a", TitleKey = "first_run_demo_c1a_fallback_title",
              MoreKey = "first_run_demo_c1a_more",
              NextTargets = CornerChildRingChain("Number"),
              StageInstructionKeys = CornerStageCopy("Number"),
              StageTitleKeys = new Dictionary<string, string>
              {
                  ["CardEditor.ContextualBtnOf:Number:edit-block-tool"] = "first_run_demo_c1a_stage_edit_title",
                  [$"CardEditor.ContextualBtnOf:Number:create-child-tool"] = "first_run_demo_c1a_title",
                  [$"CardEditor.CtxAction:create-child:all"] = "first_run_demo_c1a_title",
              },
              StageMoreKeys = new Dictionary<string, string>
              {
                  ["CardEditor.ContextualBtnOf:Number:edit-block-tool"] = "first_run_demo_c1a_stage_edit_more",
                  [$"CardEditor.ContextualBtnOf:Number:create-child-tool"] = "first_run_demo_c1a_stage_child_more",
                  [$"CardEditor.CtxAction:create-child:all"] = "first_run_demo_c1a_stage_all_more",
              } },
          new GuidedBeat(2, GuidedBeatKind.Gesture, "first_run_demo_c2",
            "CardEditor.Tool.AddSymbol",
            "card_editor.block_created",
            "",
            250, "", "")
            { Key = "c2", NextTargets = new[] { "CardEditor.DrawZoneWhenTool:Symbol" },
              StageInstructionKeys = new Dictionary<string, string>
              {
                  ["CardEditor.DrawZoneWhenTool:Symbol"] = "first_run_demo_draw_stage_zone",
              },
              StageTitleKeys = new Dictionary<string, string>
              {
                  ["CardEditor.DrawZoneWhenTool:Symbol"] = "first_run_demo_c2_stage_draw_title",
              },
              TitleKey = "first_run_demo_c2_title",
              DrawHint = new GuidedDrawHint("CardEditor.CardSurface", 0.10f, 0.21f, 0.18f, 0.12f),
              DropTarget = "CardEditor.CardSurface" },
          new GuidedBeat(2, GuidedBeatKind.Gesture, "first_run_demo_c2b",
            "CardEditor.BlockOfType:Symbol",
            "card_editor.block_image_assigned",
            "",
            250, "", "")
            { Key = "c2b", TitleKey = "first_run_demo_c2b_title",
              MoreKey = "first_run_demo_c2b_more",
              NextTargets = new[] { "CardEditor.ContextualBtnOf:Symbol:edit-block-tool",
                                    "CardEditor.ContextualBtnOf:Symbol:image-searcher-tool",
                                    "LibraryManager.ItemGrid",
                                    // the Spade tile -- its own address
                                    "LibraryImportDialog.Item:Spade",
                                    "LibraryImportDialog.UseThis" },
              StageInstructionKeys = new Dictionary<string, string>
              {
                  ["CardEditor.ContextualBtnOf:Symbol:edit-block-tool"] = "first_run_demo_c2b_stage_edit_content",
                  ["CardEditor.ContextualBtnOf:Symbol:image-searcher-tool"] = "first_run_demo_c2b_stage_picture",
                  ["LibraryManager.ItemGrid"] = "first_run_demo_c2b_stage_pick",
                  ["LibraryImportDialog.Item:Spade"] = "first_run_demo_c2b_stage_pick",
                  ["LibraryImportDialog.UseThis"] = "first_run_demo_c2b_stage_use",
              },
              StageTitleKeys = new Dictionary<string, string>
              {
                  ["LibraryManager.ItemGrid"] = "first_run_demo_c2b_stage_pick_title",
                  ["LibraryImportDialog.Item:Spade"] = "first_run_demo_c2b_stage_pick_title",
                  ["LibraryImportDialog.UseThis"] = "first_run_demo_c2b_stage_use_title",
              },
              StageMoreKeys = new Dictionary<string, string>
              {
                  ["LibraryManager.ItemGrid"] = "first_run_demo_c2b_stage_pick_more",
                  ["LibraryImportDialog.Item:Spade"] = "first_run_demo_c2b_stage_pick_more",
                  ["LibraryImportDialog.UseThis"] = "",
              } },
          new GuidedBeat(2, GuidedBeatKind.Gesture, "first_run_demo_c2a",
            $"CardEditor.BlockOfType:Symbol",
            "card_editor.child_block_created",
            "",
            250, "", "")
            { Key = "c2a", TitleKey = "first_run_demo_c2a_title",
              NextTargets = CornerChildRingChain("Symbol"),
              StageInstructionKeys = CornerStageCopy("Symbol"),
              StageTitleKeys = new Dictionary<string, string>
              {
                  [$"CardEditor.ContextualBtnOf:Symbol:create-child-tool"] = "first_run_demo_c1a_title",
                  [$"CardEditor.CtxAction:create-child:all"] = "first_run_demo_c1a_title",
              } },
          // Station H -- naming the blocks: she opens the panel, then names rank and suit.
          new GuidedBeat(2, GuidedBeatKind.Gesture, "first_run_demo_c3",
            "CardEditor.LayersPanelButtonWhenClosed",
            "card_editor.semantic_mode_entered",
            "",
            250, "", "")
            { Key = "c3", SkipPressesTarget = true,
              TitleKey = "first_run_demo_c3_title",
              MoreKey = "first_run_demo_c3_more",
              NextTargets = new[] { $"DockPanelTab:layers", "CardEditor.NamingTabButton" },
              StageInstructionKeys = new Dictionary<string, string>
              {
                  ["CardEditor.LayersPanelButtonWhenClosed"] = "first_run_demo_c3_stage_panel",
                  [$"DockPanelTab:layers"] = "first_run_demo_c3_stage_panel",
              },
              StageMoreKeys = new Dictionary<string, string>
              {
                  ["CardEditor.NamingTabButton"] = "first_run_demo_c3_stage_naming_more",
              } },
          new GuidedBeat(2, GuidedBeatKind.Gesture, "first_run_demo_c4",
            "CardEditor.NamingBlockRowUnnamed:Number",
            "card_editor.keyword_assigned",
            "",
            250, "", "")
            { Key = "c4", ContinuesPreviousStep = true, TitleKey = "first_run_demo_c4_title", MoreKey = "first_run_demo_c4_more",
              NextTargets = new[] { "CardEditor.KeywordSelector.CreateNamed:rank" } },
          // The same step's twin on the Symbol block.
          new GuidedBeat(2, GuidedBeatKind.Gesture, "first_run_demo_c5",
            "CardEditor.NamingBlockRowUnnamed:Symbol",
            "card_editor.keyword_assigned",
            "",
            250, "", "")
            { Key = "c5", ContinuesPreviousStep = true, TitleKey = "first_run_demo_c5_title",
              NextTargets = new[] { "CardEditor.KeywordSelector.CreateNamed:suit" } },

          // Deck composer: open it, fill the pool, type a range, add from the library, multiply.
          new GuidedBeat(3, GuidedBeatKind.Gesture, "first_run_demo_d1",
            "nav-deck-composer-button", "__screen:DeckComposer",
            "",
            250, "", "")
            { Key = "d1", TitleKey = "first_run_demo_d1_title" },
          new GuidedBeat(3, GuidedBeatKind.Narration, "first_run_demo_d1a",
            "", "", "",
            250, "", "")
            { Key = "d1a", TitleKey = "first_run_demo_d1a_title",
              Backdrop = "none" },
          new GuidedBeat(3, GuidedBeatKind.Gesture, "first_run_demo_d2",
            $"DeckComposer.GhostCell",
            "deck_composer.value_added",
            "",
            250, "", "")
            { Key = "d2", TitleKey = "first_run_demo_d2_title",
              MoreKey = "first_run_demo_d2_more" },
          // Type a range into the column; completion is the range being committed.
          new GuidedBeat(3, GuidedBeatKind.Gesture, "first_run_demo_d2b",
            "DeckComposer.ColumnHeader", "deck_composer.range_committed",
            "",
            250, "", "")
            { Key = "d2b", ContinuesPreviousStep = true, NamesTheKeywords = true, TitleKey = "first_run_demo_d2b_stage_header_title", NextTargets = new[] { "DeckComposer.RangeInput" },
              StageInstructionKeys = new Dictionary<string, string> { ["DeckComposer.RangeInput"] = "first_run_demo_d2b_stage_type" },
              StageMoreKeys = new Dictionary<string, string> { ["DeckComposer.RangeInput"] = "first_run_demo_d2b_more" } },
          // An explicit add to the pool through the library dialog: add, pick, use this.
          new GuidedBeat(3, GuidedBeatKind.Gesture, "first_run_demo_d2c",
            $"DeckComposer.ColumnHeaderOfKind:Symbol", "deck_composer.pool_value_added",
            "",
            250, "", "")
            { Key = "d2c", ContinuesPreviousStep = true, NamesTheKeywords = true, TitleKey = "first_run_demo_d2c_title",
              DropTarget = "LibraryImportDialog",
              CardPlacement = "aside",
              NextTargets = new[] { "DeckComposer.PoolAddFromLibrary",
                                    "LibraryImportDialog.Items",
                                    "LibraryImportDialog.UseThisWhen:4" },
              StageInstructionKeys = new Dictionary<string, string>
              {
                  ["DeckComposer.PoolAddFromLibrary"] = "first_run_demo_d2c_stage_add",
                  ["LibraryImportDialog.Items"] = "first_run_demo_d2c_stage_pick",
                  ["LibraryImportDialog.UseThisWhen:4"] = "first_run_demo_d2c_stage_use",
              } },
          new GuidedBeat(3, GuidedBeatKind.Gesture, "first_run_demo_d3x",
            $"DeckComposer.ColumnHeader", "deck_composer.multiplication_added",
            "",
            250, "", "")
            { Key = "d3x", NamesTheKeywords = true,
              Backdrop = "none",
              TitleKey = "first_run_demo_d3x_title", MoreKey = "first_run_demo_d3x_more",
              NextTargets = new[] { "ContextMenu.Item:multiply-right" },
              StageInstructionKeys = new Dictionary<string, string> { ["ContextMenu.Item:multiply-right"] = "first_run_demo_d3x_stage_menu" } },
          new GuidedBeat(3, GuidedBeatKind.Narration, "first_run_demo_d3c",
            "", "", "",
            250, "", "")
            { Key = "d3c", NamesTheKeywords = true,
              SkippedInstructionKey = "first_run_demo_d3c_skipped",
              // told differently when the multiply step was skipped
              SkippedWhenKey = "d3x", Backdrop = "none",
              TitleKey = "first_run_demo_d3c_title" },

          // The play2d station: back to the components, create a playfield and open it.
          new GuidedBeat(4, GuidedBeatKind.Gesture, "first_run_demo_t0",
            "Header.Breadcrumb:GameComponents", "__screen:GameComponents",
            "",
            250, "", "")
            { Key = "t0", TitleKey = "first_run_demo_t0_title" },
          new GuidedBeat(4, GuidedBeatKind.Gesture, "first_run_demo_t1",
            "GameComponents.PlayfieldButton", "game_components.playfield_created",
            "",
            250, "", "")
            { Key = "t1", TitleKey = "first_run_demo_t1_title",
              NextTargets = new[] { "dialog.accept" },
              StageInstructionKeys = new Dictionary<string, string>
              {
                  ["dialog.accept"] = "first_run_demo_t1_stage_name",
              },
              WaitAfterRouteKey = "first_run_demo_t1_wait",
              MoreKey = "first_run_demo_t1_more",
              StageTitleKeys = new Dictionary<string, string>
              {
                  ["dialog.accept"] = "first_run_demo_t1_stage_name_title",
              },
              StageMoreKeys = new Dictionary<string, string>
              {
                  ["dialog.accept"] = "",
              } },
          new GuidedBeat(4, GuidedBeatKind.Gesture, "first_run_demo_t2",
            "GameComponents.ComponentCardOfKind:playfield", "__screen:Play2D",
            "",
            250, "", "")
            { Key = "t2", ContinuesPreviousStep = true, TitleKey = "first_run_demo_t2_title" },
          new GuidedBeat(4, GuidedBeatKind.Gesture, "first_run_demo_t3",
            "Felt.WizardSkip", "play2d.setup_wizard_closed",
            "",
            250, "", "")
            { Key = "t3", SkipPressesTarget = true,
              TitleKey = "first_run_demo_t3_title",
              MoreKey = "first_run_demo_t3_more" },
          new GuidedBeat(4, GuidedBeatKind.Narration, "first_run_demo_t3a",
            "", "", "",
            250, "", "")
            { Key = "t3a", TitleKey = "first_run_demo_t3a_title",
              Backdrop = "none" },
          // The zone steps: a pile, its capacity, a tableau and the foundations.
          new GuidedBeat(4, GuidedBeatKind.Gesture, "first_run_demo_t4b",
            "Felt.Container:pile", "play2d.zone_added",
            "",
            250, "", "")
            { Key = "t4b", TitleKey = "first_run_demo_t4b_title",
              MoreKey = "first_run_demo_t4b_more",
              CardPlacement = "above",
              DropTarget = "Felt.Stage" },
          new GuidedBeat(4, GuidedBeatKind.Gesture, "first_run_demo_t4c",
            "Felt.InspectMaxCards", "play2d.zone_capacity_one",
            "",
            250, "", "")
            { Key = "t4c", NextTargets = new[] { "Felt.InspectMaxCardsUnlimitedOn" },
              ContinuesPreviousStep = true,
              TitleKey = "first_run_demo_t4c_title",
              MoreKey = "first_run_demo_t4c_more" },
          new GuidedBeat(4, GuidedBeatKind.Gesture, "first_run_demo_t4",
            "Felt.Container:tableau", "play2d.zone_added",
            "",
            250, "", "")
            { Key = "t4", ContinuesPreviousStep = true, TitleKey = "first_run_demo_t4_title",
              MoreKey = "first_run_demo_t4_more",
              CardPlacement = "above",
              DropTarget = "Felt.Stage" },
          new GuidedBeat(4, GuidedBeatKind.Gesture, "first_run_demo_t4d",
            "Felt.Container:tableau", "play2d.foundation_authored",
            "",
            250, "", "")
            { Key = "t4d", ContinuesPreviousStep = true, TitleKey = "first_run_demo_t4d_title",
              CardPlacement = "above",
              DropTarget = "Felt.Stage",
              // every field the body names is a target she can stay on
              NextTargets = new[] { "Felt.FoundationStage:name",
                                    "Felt.FoundationStage:behavior",
                                    "Felt.FoundationStage:slots",
                                    "Felt.FoundationStage:multidrop",
                                    "Felt.FoundationStage:maxcards" } },
          new GuidedBeat(4, GuidedBeatKind.Narration, "first_run_demo_t5",
            "Felt.TimelineLastStep", "",
            "",
            250, "", "")
            { Key = "t5", ContinuesPreviousStep = true, TitleKey = "first_run_demo_t5_title" },
          new GuidedBeat(4, GuidedBeatKind.Gesture, "first_run_demo_t4e",
            "Felt.SceneRow:column", "play2d.zone_added",
            "",
            250, "", "")
            { Key = "t4e", ContinuesPreviousStep = true,
              NextTargets = new[] { "Felt.InspectDuplicateColumn" },
              DropTarget = "Felt.Stage",
              TitleKey = "first_run_demo_t7_title",
              MoreKey = "first_run_demo_t4e_more" },
          new GuidedBeat(4, GuidedBeatKind.Narration, "first_run_demo_t6",
            "", "", "",
            250, "", "")
            { Key = "t6", Backdrop = "full",
              TitleKey = "first_run_demo_t6_title",
              ContinueKey = "first_run_demo_t6_cta" },
          // The table fill, one phase caption per phase.
          new GuidedBeat(4, GuidedBeatKind.TableFill, "first_run_demo_t7",
            "", "", "",
            250, "", "")
            { Key = "t7", ContinuesPreviousStep = true, Backdrop = "none",
              TitleKey = "first_run_demo_t7_title",
              ModeKey = "first_run_demo_mode_table",
              PhaseKeys = new Dictionary<string, string>
              {
                  ["fill-read"] = "first_run_demo_phase_fill_read",
                  ["fill-snap"] = "first_run_demo_phase_fill_snap",
                  ["fill-columns"] = "first_run_demo_phase_fill_columns",
                  ["fill-piles"] = "first_run_demo_phase_fill_piles",
                  ["fill-written"] = "first_run_demo_phase_fill_written",
              } },
          new GuidedBeat(4, GuidedBeatKind.Gesture, "first_run_demo_t7b",
            "Felt.DeckLibItem", "play2d.deck_placed",
            "",
            250, "", "")
            { Key = "t7b", TitleKey = "first_run_demo_t7b_title",
              CardPlacement = "above",
              DropTarget = "Felt.Stage" },
          new GuidedBeat(4, GuidedBeatKind.Narration, "first_run_demo_t7c",
            "Felt.TimelineLastStep", "",
            "",
            250, "", "")
            { Key = "t7c", TitleKey = "first_run_demo_t7c_title",
              ContinuesPreviousStep = true,
              SkippedInstructionKey = "first_run_demo_t7c_skipped",
              SkippedWhenKey = "t7b" },
          new GuidedBeat(4, GuidedBeatKind.Gesture, "first_run_demo_t7d",
            "",
            "play2d.setup_deal_authored",
            "",
            250, "", "")
            { Key = "t7d", TitleKey = "first_run_demo_t7d_title",
              MoreKey = "first_run_demo_t7d_more",
              ContinuesPreviousStep = true,
              DropTarget = "Felt.Stage",
              DrawHint = new GuidedDrawHint("Felt.Stage", 0.1f, 0.45f, 0.86f, 0.2f),
              CardPlacement = "aside" },
          new GuidedBeat(4, GuidedBeatKind.Gesture, "first_run_demo_t7e",
            "Felt.RailTabWhenClosed:widgets", "play2d.deal_panel_shown",
            "",
            250, "", "")
            { Key = "t7e", TitleKey = "first_run_demo_t7e_title",
              MoreKey = "first_run_demo_t7e_more",
              ContinuesPreviousStep = true,
              NextTargets = new[] { "Felt.WidgetRowOff:dorrovan.system.deal" },
              SkipPressesTarget = true },
          new GuidedBeat(4, GuidedBeatKind.Gesture, "first_run_demo_t8",
            "Felt.ModePlay", "play2d.play_entered",
            "",
            250, "", "")
            { Key = "t8", ContinuesPreviousStep = true, SkipPressesTarget = true,
              TitleKey = "first_run_demo_t8_title",
              MoreKey = "first_run_demo_t8_more" },
          new GuidedBeat(4, GuidedBeatKind.Narration, "first_run_demo_t9",
            "", "", "",
            250, "", "")
            { Key = "t9", Backdrop = "none",
              TitleKey = "first_run_demo_t9_title" },
          new GuidedBeat(4, GuidedBeatKind.Gesture, "first_run_demo_t10",
            // the fresh random deal
            "Felt.NewDeal", "play2d.game_reset",
            "",
            250, "", "")
            { Key = "t10", TitleKey = "first_run_demo_t10_title",
              NextTargets = new[] { "Felt.NewDealArmed" },
              SkipPressesTarget = true },
          new GuidedBeat(4, GuidedBeatKind.Gesture, "first_run_demo_t11",
            "",
            "play2d.card_moved",
            "",
            250, "", "")
            { Key = "t11", ContinuesPreviousStep = true, DropTarget = "Felt.Stage",
              TitleKey = "first_run_demo_t11_title" },
          // Station P -- her deck moves into print preview: open it, turn on trim marks, close it.
          new GuidedBeat(5, GuidedBeatKind.Gesture, "first_run_demo_pr0",
            "Header.Breadcrumb:GameComponents", "__screen:GameComponents",
            "",
            250, "", "")
            { Key = "pr0", TitleKey = "first_run_demo_pr0_title",
              DropTarget = "Felt.Stage" },
          new GuidedBeat(5, GuidedBeatKind.Gesture, "first_run_demo_pr1",
            "GameComponents.ComponentCardOfKind:deck", "__screen:DeckComposer",
            "",
            250, "", "")
            { Key = "pr1", TitleKey = "first_run_demo_pr1_title" },
          new GuidedBeat(5, GuidedBeatKind.Gesture, "first_run_demo_pr2",
            "Header.PrintPreview", PrintPreviewOpenedSentinel,
            "",
            250, "", "")
            { Key = "pr2", ContinuesPreviousStep = true, SkipPressesTarget = true,
              TitleKey = "first_run_demo_pr2_title",
              MoreKey = "first_run_demo_pr2_more" },
          // Inside the opened page: pressing the trim-marks button turns trim marks on.
          new GuidedBeat(5, GuidedBeatKind.Gesture, "first_run_demo_pr2b",
            "PrintPreview.TrimIntersections", PrintTrimMarksEnabledSentinel,
            "",
            250, "", "")
            { Key = "pr2b", ContinuesPreviousStep = true, SkipPressesTarget = true,
              Backdrop = "none",
              TitleKey = "first_run_demo_pr2b_title" },
          // Leaving the page, not the app, ends the beat.
          new GuidedBeat(5, GuidedBeatKind.Gesture, "first_run_demo_pr3",
            "dialog.close", PrintPreviewClosedSentinel,
            "",
            250, "", "")
            { Key = "pr3", Backdrop = "none", TitleKey = "first_run_demo_pr3_title",
              ContinuesPreviousStep = true, MoreKey = "first_run_demo_pr3_more",
              StageMoreKeys = new Dictionary<string, string> { ["dialog.close"] = "first_run_demo_pr3_more" } },
    };
}
