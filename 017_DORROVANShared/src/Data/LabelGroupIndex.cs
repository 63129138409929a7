namespace DORROVAN.Shared.Data;

/// <summary>
/// Index constants for label group sequences used in text block CellText updates.
/// Each index corresponds to a specific state-driven text display purpose.
/// Used by DORROVANScripting.TextConfigManager for text updates via CellText with sequence names.
///
/// Replaces the enum-form LabelSequenceID; the underlying group indices are unchanged
/// so persisted keys still resolve.
/// </summary>
public static class LabelGroupIndex
{
    /// <summary>Title display text (group 0).</summary>
    public const int Title = 0;

    /// <summary>Status display text (group 1).</summary>
    public const int Status = 1;

    /// <summary>Game FSM state display text (group 2).</summary>
    public const int GameFSMState = 2;

    /// <summary>Other general purpose text (group 3).</summary>
    public const int Other = 3;

    /// <summary>Victory state display text (group 4).</summary>
    public const int Victory = 4;

    /// <summary>Whose move display text (group 5).</summary>
    public const int WhoseMove = 5;

    /// <summary>Player name display text (group 6).</summary>
    public const int PlayerName = 6;

    /// <summary>Pass turn display text (group 7).</summary>
    public const int PassTurn = 7;

    /// <summary>Player score display text (group 8).</summary>
    public const int PlayerScore = 8;

    /// <summary>Game score display text (group 9).</summary>
    public const int GameScore = 9;

    /// <summary>Trick count display text (group 10).</summary>
    public const int TrickCount = 10;

    /// <summary>Player card count display text (group 11).</summary>
    public const int PlayerCardCount = 11;

    /// <summary>Play direction display text (group 12).</summary>
    public const int PlayDirection = 12;

    /// <summary>Autoplay strategy display text (group 14).</summary>
    public const int AutoplayStrategy = 14;

    /// <summary>Grid top-edge column header labels (group 15). CellY = 0,
    ///   CellX = per-column index. Designer fills these to title each
    ///   column above the Grid region below.</summary>
    public const int GridTopLabels = 15;

    /// <summary>Grid bottom-edge column footer labels (group 16). CellY =
    ///   region.Y + region.H + 1, CellX = per-column index. Designer
    ///   fills these for footer content below each column.</summary>
    public const int GridBottomLabels = 16;

    /// <summary>Grid left-edge row header labels (group 17). CellX = 0,
    ///   CellY = per-row index. Designer fills these to title each
    ///   row to the left of the Grid region.</summary>
    public const int GridLeftLabels = 17;

    /// <summary>Grid right-edge row footer labels (group 18). CellX =
    ///   region.X + region.W + 1, CellY = per-row index. Designer
    ///   fills these for trailing row content (e.g., a wallet
    ///   denomination on the right edge).</summary>
    public const int GridRightLabels = 18;

    /// <summary>The single Label block whose RowItems hold the 8
    /// per-direction board-move prompts (group 19).
    /// Hit by GameLabelUpdater.RebuildBoardMovePrompts.</summary>
    public const int MoveBoard = 19;

    /// <summary>Reserved for designer-driven autoplay-depth announcements. No
    /// producer yet; held here so block ordering stays stable when a
    /// message function eventually wires it.</summary>
    public const int AutoplayDepth = 20;

    /// <summary>The game's seed for this deal (group 13).</summary>
    public const int Seed = 13;

    /// <summary>Reserved for designer-driven current-selection echoes. No
    /// producer wires this group today. Held here so block ordering stays
    /// stable if a player ever needs to display a designer-chosen selection.</summary>
    public const int CurrentSelection = 90;
}
