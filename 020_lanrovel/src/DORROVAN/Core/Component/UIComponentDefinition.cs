/*
 * Describes each UI component the plugin places: its kind, id, name, screen layout, optional
 * card-holder layout and label settings, grouping indexes and, for custom decks, deck details.
 * Callers either use one of the three factory methods (game controller, standard deck, custom
 * deck) or chain a fresh builder's With… calls and finish with Build. Build is the only path to
 * the private constructor, and every property has a private setter, so a definition is not changed
 * through its own members once built. DefaultLandingPad is separate: it turns the tableau vectors
 * of a new VectorSettings into a card-holder layout.
 */
using lanrovel.plugins.models;

namespace DORROVAN.Core.Component;

/// <summary>
/// We want to mimic all components that the engine creates.
/// </summary>
internal class UIComponentDefinition
{
    /// <summary>
    /// Each kind has one fixed id, so every custom deck gets "custom_deck"; two custom decks are
    /// told apart by Name and the group, sequence and site indexes, not by ComponentId.
    /// </summary>
    const string KB_COMPONENT_ID_CONTROLLER = "controller";
    const string KB_COMPONENT_ID_DECK = "deck";
    const string KB_COMPONENT_ID_CUSTOM_DECK = "custom_deck";

    /// <summary>
    /// -1 marks an index that was never set, matching the builder's own defaults; the controller
    /// and standard deck factories leave all three at -1.
    /// </summary>
    public int SiteIndex { get; private set; } = -1;
    public int GroupIndex { get; private set; } = -1;
    public int SequenceIndex { get; private set; } = -1;

    /// <summary>
    /// Same values as the builder defaults and the x and y of VectorSettings.DefaultCardDimensions;
    /// changing one without the others makes them disagree.
    /// </summary>
    public float CardWidth { get; private set; } = 0.066f;
    public float CardHeight { get; private set; } = 0.09f;
    public UILayoutProperties UILayoutProperties { get; private set; }
    public LabelSettings LabelSettings { get; private set; }
    public UILayoutPropertiesForCardHolders UILayoutPropertiesForCardHolders { get; private set; }
    public DorrovanPrimitiveType ComponentType { get; private set; } = DorrovanPrimitiveType.None;
    public string Name { get; private set; } = string.Empty;
    public string ComponentId { get; private set; } = string.Empty;
    public string DeterministicGuid { get; private set; } //the comps can be used multiple times in the same game and will have their uid changed
    /// <summary>
    /// Set only through WithDeckDetails, which only the custom deck factory calls, so the
    /// controller and standard deck keep null here.
    /// </summary>
    public UIDeckDetails? DeckDetails { get; private set; } = null;

    /// <summary>
    /// Both constructors are private, so instances come only from Build or the factory methods.
    /// </summary>
    private UIComponentDefinition() { }

    /// <summary>
    /// Stores every argument as given with no checks; LabelSettings, the card-holder layout and
    /// DeckDetails can arrive null, and only the layout is checked, in Build.
    /// </summary>
    private UIComponentDefinition(
        float cardWidth,
        float cardHeight,
        int siteIndex,
        int groupIndex,
        int sequenceIndex,
        UILayoutProperties uiUILayoutProperties,
        LabelSettings labelSettings,
        UILayoutPropertiesForCardHolders uiLayoutPropertiesForCardHolders,
        DorrovanPrimitiveType componentType,
        string name,
        string componentId,
        string deterministicGuid,
        UIDeckDetails? deckDetails)
    {
        CardWidth = cardWidth;
        CardHeight = cardHeight;
        SiteIndex = siteIndex;
        GroupIndex = groupIndex;
        SequenceIndex = sequenceIndex;
        UILayoutProperties = uiUILayoutProperties;
        LabelSettings = labelSettings;
        UILayoutPropertiesForCardHolders = uiLayoutPropertiesForCardHolders;
        ComponentType = componentType;
        Name = name;
        ComponentId = componentId;
        DeterministicGuid = deterministicGuid;
        DeckDetails = deckDetails;
    }

    /// <summary>
    /// Each call returns a new builder, so settings chained for one definition never carry over
    /// into another.
    /// </summary>
    public static UIComponentDefinitionBuilder CreateBuilder()
    {
        return new UIComponentDefinitionBuilder();
    }

    /// <summary>
    /// Name comes from the component type itself, so name and type cannot drift apart; the fixed
    /// identity string stays the same each time this runs.
    /// </summary>
    public static UIComponentDefinition CreateGameControllerDefinition()
    {
        return CreateBuilder()
            .WithComponentType(DorrovanPrimitiveType.CardGameController)
            .WithComponentId(KB_COMPONENT_ID_CONTROLLER)
            .WithName(DorrovanPrimitiveType.CardGameController.GetComponentDTOName())
            .WithUILayoutProperties(LayoutConstants.OutsideTableTopLeft)
            .WithDeterministicGuid("controller-k2l6m9n3p7q1r5s8t4v0w3x7y1z5a9b3c6d0e4f8")
            .Build();
    }

    /// <summary>
    /// Built like the controller but placed at OutsideTableBottomLeft with its own fixed identity
    /// string.
    /// </summary>
    public static UIComponentDefinition CreateStd52CardDeckDefinition()
    {
        return CreateBuilder()
            .WithComponentType(DorrovanPrimitiveType.DeckOfCards)
            .WithComponentId(KB_COMPONENT_ID_DECK)
            .WithName(DorrovanPrimitiveType.DeckOfCards.GetComponentDTOName())
            .WithUILayoutProperties(LayoutConstants.OutsideTableBottomLeft)
            .WithDeterministicGuid("deck-a3b7c1d5e9f2g6h4j8k0l3m7n1p5q9r3s6t0v4w8x2y6")
            .Build();
    }

    /// <summary>
    /// Unlike the other factories this takes the name from the caller and sets no identity string,
    /// so DeterministicGuid keeps the builder's default; site and sequence default to 0 rather than
    /// -1. Example: passing details, "Tarot" and 2 gives GroupIndex 2, SequenceIndex 0, SiteIndex 0
    /// and ComponentId "custom_deck".
    /// </summary>
    public static UIComponentDefinition CreateCustomCardDeckDefinition(UIDeckDetails deckDetails, string name, int groupIndex, int sequenceIndex = 0, int siteIndex = 0)
    {
        return CreateBuilder()
            .WithComponentType(DorrovanPrimitiveType.DeckOfCustomCards)
            .WithComponentId(KB_COMPONENT_ID_CUSTOM_DECK)
            .WithName(name)
            .WithUILayoutProperties(LayoutConstants.OutsideTableBottomLeft)
            .WithDeckDetails(deckDetails)
            .WithSiteIndex(siteIndex)
            .WithGroupIndex(groupIndex)
            .WithSequenceIndex(sequenceIndex)
            .Build();
    }

    /// <summary>
    /// A new VectorSettings per call means changes made to some other VectorSettings instance do
    /// not reach this result. Cards get the tableau step (y -0.02 per card) and tableau rotation
    /// (5, 180, 0); fan angle and center are passed as 0, overriding the constructor defaults of 5
    /// and 90, and face-up and movability are not forced.
    /// </summary>
    public static UILayoutPropertiesForCardHolders DefaultLandingPad(int horz = 0,
        int vert = 0)
    {
        VectorSettings vectorSettings = new();

        return new UILayoutPropertiesForCardHolders(
            vectorSettings.TableauCardSpacing,
            vectorSettings.TableauRotation,
            vectorSettings.DefaultCardDimensions,
            horizontalAlignment: horz,
            verticalAlignment: vert,
            firstCardPosition: vectorSettings.TableauFirstCardPosition,
            singleCardMoves: false,
            behaviorType: 0,
            isPlayerHand: false,
            fanCards: false,
            allowOverlap: true,
            fanAnglePerCard: 0f,
            fanCenterAngle: 0f,
            fanPivotOffset: REngVector3.Zero,
            faceUpControlled: false,
            faceUpValue: true,
            isMovableControlled: false,
            isMovableValue: true);
    }

    /// <summary>
    /// Each setter overwrites one field and returns the same builder, so the last call for a field
    /// wins and calls can come in any order; none of them validate input.
    /// </summary>
    public class UIComponentDefinitionBuilder
    {
        private float _cardWidth = 0.066f;
        private float _cardHeight = 0.09f;
        private int _siteIndex = -1;
        private int _groupIndex = -1;
        private int _sequenceIndex = -1;
        private UILayoutProperties _uiLayoutProperties;
        private LabelSettings _labelSettings;
        private UILayoutPropertiesForCardHolders _uiLayoutPropertiesForCardHolders;
        private DorrovanPrimitiveType _componentType = DorrovanPrimitiveType.None;
        private string _name = string.Empty;
        private string _componentId = string.Empty;
        private string _deterministicGuid = string.Empty;
        private UIDeckDetails _deckDetails = null;

        public UIComponentDefinitionBuilder WithCardWidth(float cardWidth)
        {
            _cardWidth = cardWidth;
            return this;
        }

        public UIComponentDefinitionBuilder WithCardHeight(float cardHeight)
        {
            _cardHeight = cardHeight;
            return this;
        }

        public UIComponentDefinitionBuilder WithSiteIndex(int siteIndex)
        {
            _siteIndex = siteIndex;
            return this;
        }

        public UIComponentDefinitionBuilder WithGroupIndex(int groupIndex)
        {
            _groupIndex = groupIndex;
            return this;
        }

        public UIComponentDefinitionBuilder WithSequenceIndex(int sequenceIndex)
        {
            _sequenceIndex = sequenceIndex;
            return this;
        }

        public UIComponentDefinitionBuilder WithUILayoutProperties(UILayoutProperties uiLayoutProperties)
        {
            _uiLayoutProperties = uiLayoutProperties;
            return this;
        }

        public UIComponentDefinitionBuilder WithLabelSettings(LabelSettings labelSettings)
        {
            _labelSettings = labelSettings;
            return this;
        }

        public UIComponentDefinitionBuilder WithUILayoutPropertiesForCardHolders(UILayoutPropertiesForCardHolders uiLayoutPropertiesForCardHolders)
        {
            _uiLayoutPropertiesForCardHolders = uiLayoutPropertiesForCardHolders;
            return this;
        }

        public UIComponentDefinitionBuilder WithComponentType(DorrovanPrimitiveType componentType)
        {
            _componentType = componentType;
            return this;
        }

        public UIComponentDefinitionBuilder WithName(string name)
        {
            _name = name;
            return this;
        }

        public UIComponentDefinitionBuilder WithComponentId(string componentId)
        {
            _componentId = componentId;
            return this;
        }
        public UIComponentDefinitionBuilder WithDeterministicGuid(string deterministicGuid)
        {
            _deterministicGuid = deterministicGuid;
            return this;
        }

        public UIComponentDefinitionBuilder WithDeckDetails(UIDeckDetails deckDetails)
        {
            _deckDetails = deckDetails;
            return this;
        }

        /// <summary>
        /// Only the screen layout is required; every other field falls back to the defaults above.
        /// Build can run more than once, and each result gets the same layout, label and deck
        /// objects the builder holds.
        /// </summary>
        public UIComponentDefinition Build()
        {
            // Every factory sets a layout, so this throws only for hand-built chains that never
            // call WithUILayoutProperties.
            if (_uiLayoutProperties == null)
            {
                throw new InvalidOperationException("UILayoutProperties is required");
            }

            return new UIComponentDefinition(
                _cardWidth,
                _cardHeight,
                _siteIndex,
                _groupIndex,
                _sequenceIndex,
                _uiLayoutProperties,
                _labelSettings,
                _uiLayoutPropertiesForCardHolders,
                _componentType,
                _name,
                _componentId,
                _deterministicGuid,
                _deckDetails);
        }
    }
}
