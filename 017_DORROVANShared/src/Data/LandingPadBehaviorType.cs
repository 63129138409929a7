namespace DORROVAN.Shared.Data;

/// <summary>
/// Enumeration defining specific landing pad behavior types.
/// All positioning logic, update strategies, and token interactions
/// are determined by these behavior types rather than by hardcoded indexes.
/// </summary>
public enum LandingPadBehaviorType
{
    /// <summary>
    /// Unknown or unset behavior.
    /// </summary>
    Unknown = 0,

    /// <summary>
    /// Hand area for direct token management.
    /// Arc positioning with configurable cycling, center-out opacity, and wrap arc.
    /// </summary>
    Hand = 1,

    /// <summary>
    /// Spatial layout management for game tokens to organize on visual field.
    /// Token positioning and layout management behavior.
    /// XY positioning on field with depth Z-axis offset.
    /// </summary>
    FreePlacement = 2,

    /// <summary>
    /// Initial game state pile for some kinds of games.
    /// Stacking at same origin with configurable offsets.
    /// </summary>
    StockPile = 3,

    /// <summary>
    /// Resolution area for tokens during game play.
    /// Multi-card side-by-side layout with managed horizontal spacing.
    /// </summary>
    TrickArea = 4,

    /// <summary>
    /// Trick winner location with prominent display and leaderboard positioning.
    /// Visual prominence staging before movement to personal scoring piles.
    /// </summary>
    TricksWon = 5,

    /// <summary>
    /// Deck-specific tokens only, typically face down initial state.
    /// Stacking with flip markers.
    /// </summary>
    DrawPile = 6,

    /// <summary>
    /// Card building area with alternating colors, complex placement rules.
    /// Configurable lateral movement, wrapping with vertical offsets.
    /// </summary>
    Tableau = 7,

    /// <summary>
    /// Card completion sequence with index sorting validation (1,2,3...10,J,Q,K).
    /// Grid positioning within defined dimensions with boundary checking.
    /// </summary>
    Foundation = 8,

    /// <summary>
    /// Non-tokenized target blocks for game location definition.
    /// LandingPad without child tokens - just a container.
    /// </summary>
    Holder = 9,

    /// <summary>
    /// Target blocks for generating visual aids.
    /// </summary>
    VisualAidHolder = 10,

    /// <summary>
    /// Pre-flipped tablau cards on the top or bottom of the pile.
    /// </summary>
    FaceUpStockPile = 11,

    /// <summary>
    /// Fixed-grid holder: gains a 2D geometry (GridWidth/GridHeight, both > 0) and serves
    /// explicit token moves on board games (distinct from the tableau-columns Grid behavior).
    /// </summary>
    Grid = 12,

    /// <summary>
    /// Hex-grid holder - the hex-grid counterpart of <see cref="Grid"/>. Same dual role
    /// (virtual container + geometry), cells laid out on an odd-r offset hex grid.
    /// </summary>
    HexGrid = 13,

    /// <summary>
    /// A cell created under a Grid holder. Inherits its parent's layout/placement code but
    /// carries explicit grid cell-address properties and uses single Add pushes (no batch
    /// restack).
    /// </summary>
    GridItem = 14,

    /// <summary>
    /// A cell created under a HexGrid holder. The hex-grid counterpart of <see cref="GridItem"/>.
    /// </summary>
    HexGridItem = 15,

    /// <summary>
    /// Vertical column of cards keyed by game Context, modeling TempPiles[] pickup/restore.
    /// Bottom line is the synthetic source sentinel; cards ride Hold (Direction +
    /// HoldOffset raised by TokenGroup) and never stack. The VirtualHolder holding it
    /// busy-wraps stack-slot walks (cards only land on Context 0 origins).
    /// </summary>
    Heap = 16,

    /// <summary>
    /// Numbered line store: one LandingPad instance per Stalled line, an ordered
    /// line.put.k destination. Like Heap, bottom card is a designer-drawn vertical
    /// sentinel; cards ride Hold and never stack, and the block busy-wraps
    /// stack-slot walks. StorePosition = 1-indexed store number rendered at bottom-left.
    /// </summary>
    LineStore = 17,

    /// <summary>
    /// A bank: the single LandingPad that owns every player's money ledger
    /// (Context = a bank ID). A VirtualHolder, like PlayerScore, so it is not
    /// participant infrastructure. Bank accounts are server-side game state - this
    /// block's tokens are mint visuals only (added, removed, vanished; never positioned
    /// as ledger truth). ValidTokenColor, when set (keyword value of
    /// MoneyBanksKeywords.MoneyCurrency), denies other currencies entry - the
    /// enforced one-bank-one-currency rule.
    /// </summary>
    Bank = 18,

    /// <summary>
    /// A game's wallets: one LandingPad per player, Context = that player's ID.
    /// A VirtualHolder, like PlayerScore, so it is not participant
    /// infrastructure. The game fills tokens into pockets through its ledger.
    /// Tokens sit in the wallet block's own space, uncentered, with player
    /// offsets applied as deltas.
    /// The block carries an invisible pad area dimension (PadWidth/PadHeight) over a floor
    /// (Height 0): tokens are positioned by StackSlot within that pad, so the rule is
    /// authored as zeros and the arithmetic is identical for any card size.
    /// </summary>
    Wallet = 19,

    /// <summary>
    /// The shared money pot: one LandingPad, a sibling of Bank. The ledger's
    /// ContextType.Game account, its one BET fund: the ante lives here, and every bet
    /// routes through it.
    /// The block carries a fixed pad of 5 slot cells (PadWidth x PadSlots).
    /// </summary>
    Pot = 20,

    /// <summary>
    /// A placeholder "stream" block: a flow that cascades coins to another location.
    /// StreamSource records the Parent it represents so the block can be grown from it.
    /// Empty pair: no own cells, no pass, the infrastructure convention of Heap /
    /// LineStore / VirtualHolder.
    /// </summary>
    River = 21,
}
