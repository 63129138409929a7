namespace DORROVAN.Shared.Tutorials;

/// <summary>
/// The registered tutorials and the event identifiers that can trigger them.
/// </summary>
public static class TutorialRegistry
{
    /// <summary>
    /// Delay before a screen-trigger tutorial shows its popup, in milliseconds.
    /// </summary>
    public const int ScreenEnterDelayMs = 800;

    /// <summary>
    /// All discoverable event identifiers. className.actionName, same shape as
    /// trigger values; a constants class rather than
    /// enum because identifiers need '.'.
    /// </summary>
    public static class Events
    {
        /// <summary>
        /// A node was just added to a card.
        /// </summary>
        public const string CardEditorBlockCreated = "card_editor.block_created";

        /// <summary>
        /// The color manager popup opened.
        /// </summary>
        public const string CardEditorColorManagerOpened = "card_editor.color_manager_opened";

        /// <summary>
        /// A child node was added underneath an existing node.
        /// </summary>
        public const string CardEditorChildBlockCreated = "card_editor.child_block_created";

        /// <summary>
        /// Semantic mode was switched on.
        /// </summary>
        public const string CardEditorSemanticModeEntered = "card_editor.semantic_mode_entered";

        /// <summary>
        /// A keyword was assigned to the selected node.
        /// </summary>
        public const string CardEditorKeywordAssigned = "card_editor.keyword_assigned";

        /// <summary>
        /// An image was assigned to the selected node.
        /// </summary>
        public const string CardEditorBlockImageAssigned = "card_editor.block_image_assigned";

        /// <summary>
        /// A value was added in the deck composer.
        /// </summary>
        public const string DeckComposerValueAdded = "deck_composer.value_added";

        /// <summary>
        /// One card cell was edited directly.
        /// </summary>
        public const string DeckComposerCellEdited = "deck_composer.cell_edited";

        /// <summary>
        /// A quantity was assigned to a value.
        /// </summary>
        public const string DeckComposerQuantitySet = "deck_composer.quantity_set";

        /// <summary>
        /// A multiplication was added.
        /// </summary>
        public const string DeckComposerMultiplicationAdded = "deck_composer.multiplication_added";

        /// <summary>
        /// A range was committed into sequence values.
        /// </summary>
        public const string DeckComposerRangeCommitted = "deck_composer.range_committed";

        /// <summary>
        /// A value was added to the active pool.
        /// </summary>
        public const string DeckComposerPoolValueAdded = "deck_composer.pool_value_added";

        /// <summary>
        /// The game was reset.
        /// </summary>
        public const string Play2DGameReset = "play2d.game_reset";

        /// <summary>
        /// A card was dragged and placed in a zone.
        /// </summary>
        public const string Play2DCardMoved = "play2d.card_moved";

        /// <summary>
        /// A project was renamed.
        /// </summary>
        public const string GamesLibraryProjectRenamed = "games_library.project_renamed";

        /// <summary>
        /// A playfield was added to the game's components.
        /// </summary>
        public const string GameComponentsPlayfieldCreated = "game_components.playfield_created";

        /// <summary>
        /// The setup wizard closed.
        /// </summary>
        public const string Play2DSetupWizardClosed = "play2d.setup_wizard_closed";

        /// <summary>
        /// A zone was added.
        /// </summary>
        public const string Play2DZoneAdded = "play2d.zone_added";

        /// <summary>
        /// Play mode was entered.
        /// </summary>
        public const string Play2DPlayEntered = "play2d.play_entered";

        /// <summary>
        /// A deck was placed.
        /// </summary>
        public const string Play2DDeckPlaced = "play2d.deck_placed";

        /// <summary>
        /// A setup deal was authored.
        /// </summary>
        public const string Play2DSetupDealAuthored = "play2d.setup_deal_authored";

        /// <summary>
        /// A zone's capacity was set to one.
        /// </summary>
        public const string Play2DZoneCapacityOne = "play2d.zone_capacity_one";
        
        /// <summary>
        /// A foundation was authored
        /// </summary>
        public const string Play2DFoundationAuthored = "play2d.foundation_authored";

        /// <summary>
        /// The deal panel was shown.
        /// </summary>
        public const string Play2DDealPanelShown = "play2d.deal_panel_shown";
    }

    /// <summary>
    /// The tutorial set.
    /// </summary>
    public static readonly IReadOnlyList<Tutorial> All = Array.Empty<Tutorial>();

    /// <summary>
    /// Ids of the guided tutorials, those whose Id starts with "guided_".
    /// </summary>
    public static readonly IReadOnlyList<string> GuidedTutorialIds =
        All.Where(t => t.Id.StartsWith("guided_", StringComparison.Ordinal))
           .Select(t => t.Id)
           .ToList();
}
