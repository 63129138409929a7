namespace lanrovel.plugins.models;

/// <summary>
/// The board a rule reads while one move is judged or played: every container, the cards the
/// move carries with their source, the moves so far, the validated turns and label values, and
/// the acting seat. Plugins add the UI updates they want published to <see cref="UIUpdates"/>.
/// </summary>
public sealed class BoardContextForMove
{
    public List<ContainerDto> AllContainers { get; }
    public List<(CardLocation location, Card card)> MovesMade { get; }
    public List<MoveBase> MoveHistory { get; }
    public int ValidatedTurnCount { get; }
    public List<Rule_Engine_GameTurn>? GameTurns { get; }
    public Dictionary<string, string>? LabelValues { get; }
    public int LocalPlayerIndex { get; }
    public List<GridRuntime>? GridRuntimes { get; }
    public List<UIUpdate> UIUpdates { get; } = new();

    /// <summary>Wraps the lists as given; the context shares them with the caller.</summary>
    public BoardContextForMove(
        List<ContainerDto> allContainers,
        List<(CardLocation location, Card card)> movesMade,
        List<MoveBase> moveHistory,
        int validatedTurnCount,
        List<Rule_Engine_GameTurn>? gameTurns,
        Dictionary<string, string>? labelValues,
        int localPlayerIndex,
        List<GridRuntime>? gridRuntimes)
    {
        AllContainers = allContainers ?? new List<ContainerDto>();
        MovesMade = movesMade ?? new List<(CardLocation location, Card card)>();
        MoveHistory = moveHistory ?? new List<MoveBase>();
        ValidatedTurnCount = validatedTurnCount;
        GameTurns = gameTurns;
        LabelValues = labelValues;
        LocalPlayerIndex = localPlayerIndex;
        GridRuntimes = gridRuntimes;
    }

    /// <summary>
    /// A context over copies: containers, their cards and props, the carried cards and the grid
    /// runtimes are cloned, so a rule that changes (or redacts) its board leaves the engine's state
    /// alone. The move, turn and label lists are copied; the moves and turns in them are shared.
    /// </summary>
    public static BoardContextForMove CreateCloned(
        List<ContainerDto> allContainers,
        List<(CardLocation location, Card card)> movesMade,
        List<MoveBase> moveHistory,
        int validatedTurnCount,
        List<Rule_Engine_GameTurn>? gameTurns,
        Dictionary<string, string>? labelValues,
        int localPlayerIndex,
        List<GridRuntime>? gridRuntimes)
    {
        return new BoardContextForMove(
            allContainers?.Select(CloneContainer).ToList()!,
            movesMade?.Select(p => (CloneLocation(p.location), CloneCard(p.card))).ToList()!,
            moveHistory?.ToList()!,
            validatedTurnCount,
            gameTurns?.ToList(),
            labelValues != null ? new Dictionary<string, string>(labelValues) : null,
            localPlayerIndex,
            gridRuntimes?.Select(CloneGridRuntime).ToList());
    }

    private static ContainerDto CloneContainer(ContainerDto c) => c == null ? null! : new ContainerDto(
        c.ContainerId,
        c.ContainerType,
        c.ContainerSubType,
        c.Address == null ? null! : new ContainerAddress(c.Address.ComponentType, c.Address.SiteIndex, c.Address.GroupIndex, c.Address.SequenceIndex),
        c.Cards?.Select(CloneCard).ToList()!,
        c.Props != null ? new Dictionary<string, string>(c.Props) : null);

    private static Card CloneCard(Card c) => c == null ? null! : new Card
    {
        CardGuid = c.CardGuid,
        DisplayName = c.DisplayName,
        IsFaceUp = c.IsFaceUp,
        IsMovable = c.IsMovable,
        OtherAttributes = c.OtherAttributes,
    };

    private static CardLocation CloneLocation(CardLocation l) => l == null ? null! : new CardLocation
    {
        ComponentType = l.ComponentType,
        ContainerIndex = l.ContainerIndex,
        GroupIndex = l.GroupIndex,
        SequenceIndex = l.SequenceIndex,
        CardIndex = l.CardIndex,
    };

    private static GridRuntime CloneGridRuntime(GridRuntime g) => g == null ? null! : new GridRuntime(g.GridGuid, g.Descriptor)
    {
        Instantiated = g.Instantiated?.ToList() ?? new(),
    };
}
