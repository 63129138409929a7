namespace DORROVAN.Shared.Data;

/// <summary>
/// Purpose the claiming system assigns to a file inside an envelope's internal tree.
/// Extends the pre-D200 Original/Thumbnail vocabulary with type-owned canonical
/// roles. Values and ordering are persisted; append new roles only.
/// </summary>
public enum EnvelopeRole
{
    /// <summary>The envelope's design sheet or version archive: the work itself.</summary>
    Original,

    /// <summary>Bitmap preview owned by the envelope; never a classification path.</summary>
    Thumbnail,

    /// <summary>The image's canonical card_image.json definition file.</summary>
    TemplateDefinition,

    /// <summary>The card size's canonical CardSizeDefinition.json.</summary>
    CardSizeDefinition,

    /// <summary>The deck's canonical DeckDefinition.json.</summary>
    DeckDefinition,

    /// <summary>The deck release's canonical DeckReleaseDefinition.json.</summary>
    DeckReleaseDefinition,

    /// <summary>The playfield's canonical PlayfieldDefinition.json.</summary>
    PlayfieldDefinition,

    /// <summary>Primary image payload for an image type (browser thumbnails read this).</summary>
    Image,

    /// <summary>Primary image payload for a symbol type.</summary>
    Symbol,

    /// <summary>A deck's card template references, keyed by card type.</summary>
    CardTemplate,

    /// <summary>An original card face, keyed by card value (KingClubs, AceSpades, ...).</summary>
    CardImage,

    /// <summary>A deck card instance entry inside an artist's output envelope (image type=original).</summary>
    CardInstance,

    /// <summary>The widget's canonical WidgetDefinition.json (flipbook or mosaic).</summary>
    WidgetDefinition,

    /// <summary>The widget's canonical card_image.json carrying its context sequences.</summary>
    DiceDefinition,

    /// <summary>The widget's 2D die-face atlas image (flipbook widgets).</summary>
    DiceFaceAtlas,

    /// <summary>The token's canonical TokenDefinition.json.</summary>
    TokenDefinition,

    /// <summary>The playmat's canonical PlaymatDefinition.json.</summary>
    PlaymatDefinition,

    /// <summary>The board's canonical BoardDefinition.json (grid or hex).</summary>
    BoardDefinition,

    // D200 file-per-purpose roster: consolidated project files inside the GameProject
    // envelope, keyed 1:1 with the GameCanvas preview's runtime triggers. New roles are
    // APPENDED (numeric persistence).

    /// <summary>game_rules.json: the rule engine's GameImplementation (KeyFragments + AIPlayers).</summary>
    GameRules,

    /// <summary>The .dorrovan script source.</summary>
    DorrovanImplementation,

    /// <summary>The artist file, face images, screenshots and photos (ProjectResources.json).</summary>
    ProjectResources,

    /// <summary>HTML player page sources.</summary>
    HtmlPlayers,

    /// <summary>C# plugin sources and assemblies.</summary>
    Plugins,

    /// <summary>Exported designer conversations.</summary>
    Conversations,

    /// <summary>The daily MCP session logs for this project (D199), written by
    /// DORROVANStudio's McpActivityLogger. Captured under designer-led MCP work
    /// so a completed project ships its own build record inside the DORROVAN file. BGLSDK
    /// projects do not log; the category stays empty for SDK-authored saves.</summary>
    McpActivity,

    /// <summary>Project-local shared .cs files compiled into every implementation,
    /// the source-only auto-compile lane (D211): any scripts/**/*.cs beside the .dorrovan
    /// is compiled into Implementation.DynamicAssemblies without ever being listed
    /// in the project JSON.</summary>
    Scripts,

    /// <summary>Additional markdown rule-book pages carried with the project (D219).</summary>
    RuleBook
}
