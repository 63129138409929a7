using System;
using System.Collections.Generic;
using System.Text.Json;

namespace DORROVAN.Shared.Data.Scripting;

/// <summary>
/// Display pacing of one editor-bridge verb: how long a player dwells on it
/// (see <see cref="InstructionPacingExtensions.ToMilliseconds"/>). It is separate
/// from <see cref="InstructionCategory"/>, which is semantic.
/// </summary>
public enum InstructionPacing
{
    /// <summary>Not player-paced.</summary>
    None,

    /// <summary>A fast edit (~50ms dwell).</summary>
    Quick,

    /// <summary>A typical UI edit (~500ms dwell).</summary>
    Standard,

    /// <summary>A visible change that needs a beat to land (~800ms dwell).</summary>
    Settle,

    /// <summary>Navigation / panel change (~1500ms dwell).</summary>
    Navigation,

    /// <summary>A slow operation (~3000ms dwell).</summary>
    Long
}

/// <summary>
/// The switch also covers values outside the enum, which can come from casts.
/// </summary>
public static class InstructionPacingExtensions
{
    /// <summary>Dwell time in milliseconds for a pacing value; 0 for None or unknown values.</summary>
    public static int ToMilliseconds(this InstructionPacing pacing) => pacing switch
    {
        InstructionPacing.None => 0,
        InstructionPacing.Quick => 50,
        InstructionPacing.Standard => 500,
        InstructionPacing.Settle => 800,
        InstructionPacing.Navigation => 1500,
        InstructionPacing.Long => 3000,
        _ => 0
    };
}

/// <summary>
/// Lifecycle state of one script row during a run.
/// </summary>
public enum InstructionRowState
{
    /// <summary>Projected, not yet executed.</summary>
    Projected = 0,

    /// <summary>Currently executing.</summary>
    Active = 1,

    /// <summary>Completed successfully.</summary>
    Done = 2,

    /// <summary>Completed with an error.</summary>
    Failed = 3,

    /// <summary>Passed over without a corresponding executed event.</summary>
    Skipped = 4,

    /// <summary>Was active when the run was aborted.</summary>
    Aborted = 5
}

/// <summary>One pending or executed operation in an editor-bridge script run.</summary>
public sealed class Instruction
{
    public required string Verb { get; set; }
    public required List<string> Args { get; set; }
    public string? Text { get; set; }
    public InstructionCategory Category { get; set; }

    /// <summary>
    /// Display pacing; <see cref="InstructionPacing.None"/> when unknown or unspecified.
    /// </summary>
    public InstructionPacing Pacing { get; set; } = InstructionPacing.None;

    /// <summary>Enclosing <c>[Section]</c> name (without brackets); null = top level.</summary>
    public string? Section { get; set; }

    /// <summary>1-based line in the script text; 0 = no stable source line.</summary>
    public int SourceLine { get; set; }

    /// <summary>Nesting depth from projection (0 = top level).</summary>
    public int Depth { get; set; }
}

/// <summary>
/// Shared mapping of projection JSON elements to <see cref="Instruction"/>. String args are
/// taken as text, other args as raw JSON. Unknown enum strings leave the defaults untouched.
/// </summary>
public static class InstructionJsonMapper
{
    /// <summary>
    /// Missing or wrongly typed fields fall back to empty or zero, so a verb that is not a string
    /// or number in another field never throws; "verb" itself must be a string or null when
    /// present.
    /// </summary>
    public static Instruction Map(JsonElement el, out string? error)
    {
        var args = new List<string>();
        if (el.TryGetProperty("args", out var argsEl) && argsEl.ValueKind == JsonValueKind.Array)
            foreach (var a in argsEl.EnumerateArray())
                args.Add(a.ValueKind == JsonValueKind.String ? (a.GetString() ?? "") : a.GetRawText());

        var instruction = new Instruction
        {
            Verb       = el.TryGetProperty("verb", out var vb) ? (vb.GetString() ?? "") : "",
            Args       = args,
            Text       = el.TryGetProperty("text", out var t)   && t.ValueKind == JsonValueKind.String ? t.GetString() : null,
            Section    = el.TryGetProperty("section", out var s) && s.ValueKind == JsonValueKind.String ? s.GetString() : null,
            SourceLine = el.TryGetProperty("sourceLine", out var sl) && sl.ValueKind == JsonValueKind.Number ? sl.GetInt32() : 0,
            Depth      = el.TryGetProperty("depth", out var dp) && dp.ValueKind == JsonValueKind.Number ? dp.GetInt32() : 0
        };
        // Enum.TryParse also accepts numeric strings and values outside the enum's range, so "7"
        // would parse; a category that is not a string is ignored.
        if (el.TryGetProperty("category", out var cat) && cat.ValueKind == JsonValueKind.String && Enum.TryParse<InstructionCategory>(cat.GetString(), out var catEnum))
            instruction.Category = catEnum;
        if (el.TryGetProperty("pacing", out var pace) && pace.ValueKind == JsonValueKind.String && Enum.TryParse<InstructionPacing>(pace.GetString(), out var paceEnum))
            instruction.Pacing = paceEnum;
        error = el.TryGetProperty("error", out var errEl) && errEl.ValueKind == JsonValueKind.String ? errEl.GetString() : null;
        return instruction;
    }

    /// <summary>
    /// Convenience overload for callers that do not need the error text.
    /// </summary>
    public static Instruction Map(JsonElement el) => Map(el, out _);
}

/// <summary>
/// One row of a script run's plan: the instruction, its state and error, and whether it
/// was inserted because no projected row matched.
/// </summary>
public sealed class InstructionRow
{
    public required Instruction Instruction { get; set; }
    public InstructionRowState State { get; set; } = InstructionRowState.Projected;
    public string? Error { get; set; }
    public bool Inserted { get; set; }
}

/// <summary>
/// Lines executed events up against the projected plan: each event either claims a nearby projected
/// row or is inserted at the cursor.
/// </summary>
public sealed class InstructionRunTracker
{
    private readonly List<InstructionRow> _rows = new();
    /// <summary>
    /// The cursor is the first row after the last match; rows before it are never matched again.
    /// </summary>
    private int _cursor;
    private int _activeIndex = -1;
    private const int Lookahead = 8;

    public IReadOnlyList<InstructionRow> Rows => _rows;
    public int ActiveIndex => _activeIndex;
    public int ExecutedCount { get; private set; }

    public void Reset(IReadOnlyList<Instruction>? projection)
    {
        _rows.Clear();
        _cursor = 0;
        _activeIndex = -1;
        ExecutedCount = 0;
        if (projection != null)
            foreach (var p in projection)
                _rows.Add(new InstructionRow { Instruction = p, State = InstructionRowState.Projected });
    }

    public void OnExecuted(Instruction executed, string? error = null)
    {
        // Settle the previously active row before the new one becomes active.
        SettleActive(InstructionRowState.Done, null);

        int match = FindMatch(executed);
        if (match >= 0)
        {
            // Projected rows jumped over by the match become Skipped; rows already settled keep
            // their state.
            for (int j = _cursor; j < match; j++)
                if (_rows[j].State == InstructionRowState.Projected) _rows[j].State = InstructionRowState.Skipped;
            _rows[match].Instruction = executed;
            _rows[match].State = InstructionRowState.Active;
            _rows[match].Error = error;
            _activeIndex = match;
            _cursor = match + 1;
        }
        else
        {
            var inserted = new InstructionRow
            {
                Instruction = executed,
                State = InstructionRowState.Active,
                Error = error,
                Inserted = true
            };
            // Inserted at the cursor, so it sits right after the last matched row and the
            // projected rows that follow keep their order.
            _rows.Insert(_cursor, inserted);
            _activeIndex = _cursor;
            _cursor++;
        }

        // A failing event is marked Failed at once instead of Active, so the next settle leaves it
        // as it is.
        if (error != null)
        {
            _rows[_activeIndex].State = InstructionRowState.Failed;
            _rows[_activeIndex].Error = error;
        }
        ExecutedCount++;
    }

    public void Complete(bool ok)
    {
        SettleActive(ok ? InstructionRowState.Done : InstructionRowState.Failed, null);
        if (ok)
        {
            // Only a successful run marks the untouched rows Skipped; after a failure they stay
            // Projected.
            for (int i = 0; i < _rows.Count; i++)
                if (_rows[i].State == InstructionRowState.Projected) _rows[i].State = InstructionRowState.Skipped;
        }
    }

    public void Abort()
    {
        // Only a row that is still Active is marked; rows that already failed keep their state.
        if (_activeIndex >= 0 && _rows[_activeIndex].State == InstructionRowState.Active)
            _rows[_activeIndex].State = InstructionRowState.Aborted;
        _activeIndex = -1;
    }

    private void SettleActive(InstructionRowState settled, string? error)
    {
        if (_activeIndex < 0) return;
        var settledRow = _rows[_activeIndex];
        if (settledRow.State != InstructionRowState.Active) return;
        // An error recorded on the row while it was active takes precedence over the state
        // requested here.
        settledRow.State = settledRow.Error != null ? InstructionRowState.Failed : settled;
        if (error != null)
        {
            settledRow.State = InstructionRowState.Failed;
            settledRow.Error = error;
        }
    }

    // Looks at most Lookahead rows ahead of the cursor among projected rows: first by
    // source line and verb, then by verb and first argument.
    private int FindMatch(Instruction executed)
    {
        // For example, with the cursor at 3, rows 3 to 10 are searched; a step further ahead is
        // treated as inserted rather than matched.
        int end = Math.Min(_rows.Count, _cursor + Lookahead);

        // A source line of 0 means no stable line, so only the verb and first-argument pass
        // applies.
        if (executed.SourceLine > 0)
        {
            for (int j = _cursor; j < end; j++)
                if (_rows[j].State == InstructionRowState.Projected &&
                    _rows[j].Instruction.SourceLine == executed.SourceLine &&
                    _rows[j].Instruction.Verb == executed.Verb)
                    return j;
        }

        string? exFirst = executed.Args.Count > 0 ? executed.Args[0] : null;
        for (int j = _cursor; j < end; j++)
        {
            if (_rows[j].State != InstructionRowState.Projected) continue;
            var row = _rows[j].Instruction;
            if (row.Verb != executed.Verb) continue;
            string? rowFirst = row.Args.Count > 0 ? row.Args[0] : null;
            // The first arguments are compared as strings by ordinal value.
            if (rowFirst == exFirst) return j;   // covers null == null
        }
        return -1;
    }
}
