namespace DORROVAN.Shared.Data;

/// <summary>
/// Constants defining well-known button group sequence indexes used by the playfield renderer
/// and the button command system. Index semantics are intentionally unchanged from their
/// historical values so legacy a_buttonidx commands remain valid.
/// </summary>
public static class ButtonGroupIndex
{
    /// <summary>Pass the current player's turn (button group 7)</summary>
    public const int Pass = 7;

    /// <summary>Restart the current game (button group 50)</summary>
    public const int RestartGame = 50;

    /// <summary>Surrender the game (button group 51)</summary>
    public const int Surrender = 51;

    /// <summary>Offer a draw to the opponent (button group 52)</summary>
    public const int OfferDraw = 52;

    /// <summary>Accept a pending draw offer (button group 53)</summary>
    public const int AcceptDraw = 53;

    /// <summary>Decline a pending draw offer (button group 54)</summary>
    public const int DeclineDraw = 54;

    /// <summary>Request a hint (button group 55)</summary>
    public const int Hint = 55;

    /// <summary>Undo the last move (button group 60)</summary>
    public const int Undo = 60;

    /// <summary>Accept a pending undo request (button group 61)</summary>
    public const int AcceptUndo = 61;

    /// <summary>Decline a pending undo request (button group 62)</summary>
    public const int DeclineUndo = 62;

    /// <summary>
    /// Refresh the cell groups that back the details panel's type dropdowns
    /// (BlockTypesGroup 70, LandingPadTypeGroup 71, LandingPadBehaviorTypeGroup 72,
    /// LabelTypeGroup 73, ButtonTypeGroup 74). Re-runs SetCellGroup on each so a
    /// freshly loaded ColorScheme reaches the data-bound dropdowns on the player.
    /// </summary>
    public const int SelectionRefresh = 99;
}
