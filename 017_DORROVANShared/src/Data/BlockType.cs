namespace DORROVAN.Shared.Data;

/// <summary>
/// Defines the specific type of a block within the DORROVANStudio playfield system.
/// Enhanced from binary Image/Text to include Symbol, LandingPad, Deck, Group, and Grid types.
/// </summary>
[Serializable]
public enum BlockType
{
    /// <summary>
    /// Undefined/unknown block type (e.g., deck cards created from .bdat files).
    /// </summary>
    Undefined = 0,

    /// <summary>
    /// Pure text block with font, size, and color properties.
    /// </summary>
    Text = 1,

    /// <summary>
    /// Image block with asset reference for PNG or SVG graphics.
    /// </summary>
    Image = 2,

    /// <summary>
    /// Symbol block with color set references (ColorSet, ColorFolder, Unsorted).
    /// Supports 1-4 side content with currently selected side tracking.
    /// </summary>
    Symbol = 3,

    /// <summary>
    /// Number block with binary (Number/Value) differentiation.
    /// Number: symbolic representation, Value: numeric computational data.
    /// </summary>
    Number = 4,

    /// <summary>
    /// Complex container block for token placement with sophisticated positioning behaviors.
    /// Over twenty sub-types: Hand, FreePlacement, TrickArea, Foundation, Tableau, etc.
    /// Each variant maintains distinct positioning behaviors, token flow logic, and layout constraints.
    /// Supports hierarchical parent-child relationships.
    /// </summary>
    LandingPad = 5,

    /// <summary>
    /// Specialized container block for deck-based tokens with deck integration.
    /// Contains CardTemplate reference and Deck reference for card generation.
    /// </summary>
    Deck = 6,

    /// <summary>
    /// Organization block for grouping multiple blocks within a playfield.
    /// Provides visual organization and participates in hierarchical structure.
    /// </summary>
    Group = 7,

    /// <summary>
    /// Rectangular grid layout block for arranging child blocks in a rectangular grid pattern with configurable cell size and spacing.
    /// </summary>
    Grid = 8,

    /// <summary>
    /// Hexagonal grid layout block for arranging child blocks in a hexagonal grid pattern (odd-R offset coordinates).
    /// </summary>
    HexGrid = 9,

    /// <summary>
    /// Pure text block with left-to-right label group sequencing.
    /// Updates text from keyword/label group sequences with 500ms timing.
    /// </summary>
    Label = 10,

    /// <summary>
    /// Interactive button block that triggers game commands when clicked.
    /// Defines button positions on the playfield that send specific commands to the game engine.
    /// </summary>
    Button = 11,

    /// <summary>
    /// Playfield-level background image placeholder.
    /// Differs from Image blocks by having an undetermined array size that gets populated
    /// based on the first playfield loaded and handled as a special case during compilation.
    /// </summary>
    PlayfieldImage = 12,

    /// <summary>
    /// Dice block: a child of a Track. Flips a die of seedless random and plays the
    /// resulting face image in place. The die's faces rule which outcomes are
    /// available; the track order decides which die is eligible next.
    /// </summary>
    Dice = 13,

    /// <summary>
    /// Layout block behaves as a Group and has no single side.
    /// </summary>
    Layout = 14,

    /// <summary>
    /// Cutout block that carves holes into its body
    /// </summary>
    Cutout = 15,

    /// <summary>
    /// Path child blocks traversal: moves a target child through this track's
    /// children in left-to-right order along one moves_to path (A1 onboarding).
    /// </summary>
    Track = 16
}
