/*
 * Runs the rule engine against an in-memory host, TableUpdates, which supplies a deck and landing
 * pads and records labels, sent turns and card moves. StartTable builds the engine through
 * RuleEngineFactory with optional legal-move rule factories and initializes a two-seat game for p1
 * and p2. CardsAt reads one container's cards from the engine state by site and group. Tests cover
 * applying a server turn, the turn payload codec, the game-flow FSM, the headless autoplay runner,
 * two dealing cases and the move sources used by the trick-taking helper.
 */
using lanrovel.lib.RuleEngine.Autoplay;
using lanrovel.plugins.interfaces;
using lanrovel.plugins.manipulators;
using lanrovel.plugins.models;
using lanrovel.plugins.ruleengine;

namespace lanrovel.Tests;

/// <summary>Part 020: the rule engine on a small table (a two-card deck at site 0, one pad per seat).</summary>
public class RuleEngineTests
{
    /// <summary>
    /// Links the deck component to the DeckInfo that lists its cards.
    /// </summary>
    private const string DeckGuid = "deck-1";

    /// <summary>
    /// Builds a location with component type 1 and sequence 0; the site becomes ContainerIndex and
    /// the group becomes GroupIndex.
    /// </summary>
    private static CardLocation Pile(int site, int group) =>
        new() { ComponentType = 1, ContainerIndex = site, GroupIndex = group, SequenceIndex = 0 };

    /// <summary>
    /// Uses the default host: a two-card deck at site 0 group 0 and pads at sites 1 and 2, group 1.
    /// </summary>
    private static (IRuleEngine engine, TableUpdates sink) StartTable(params ITypedRuleFactory<ILegalMoves>[] legalMoves) =>
        StartTable(new TableUpdates(), legalMoves);

    private static (IRuleEngine engine, TableUpdates sink) StartTable(TableUpdates sink, params ITypedRuleFactory<ILegalMoves>[] legalMoves)
    {
        var engine = RuleEngineFactory.Create(new RuleEngineOptions
        {
            SystemUtils = new QuietSystemUtils(),
            Updates = sink,
            LegalMoves = legalMoves.ToList(),
        });
        // p1 is the local player; the two players get indexes 1 and 2.
        engine.REng_GameState_Initialize("p1",
            [new Rule_Engine_Player { PlayerUid = "p1", PlayerIndex = 1, Name = "P1" },
             new Rule_Engine_Player { PlayerUid = "p2", PlayerIndex = 2, Name = "P2" }], "");
        return (engine, sink);
    }

    /// <summary>
    /// Single throws unless exactly one container sits at that site and group. The second and third
    /// ContainerAddress arguments in TableUpdates match the site and group looked up here.
    /// </summary>
    private static List<Card> CardsAt(IRuleEngine engine, int site, int group) =>
        engine.REng_GetState().Containers.Single(c => c.Address.SiteIndex == site && c.Address.GroupIndex == group).Cards;

    [Fact]
    public void ServerTurn_MovesCardFromDeckToPad()
    {
        var (engine, _) = StartTable();
        // The first card in the deck's list.
        var card = CardsAt(engine, 0, 0)[0];
        var move = new Move
        {
            MoveType = MoveTypes.MoveCardAction, Cards = [card], Source = Pile(0, 0), Destination = Pile(2, 1),
            Actions = new CardActions { Json = "{\"sl\":\"1\"}" },
        };

        // The turn is from p2, serialized with TurnPayloadJson the way the codec reads it.
        engine.ServerTableUpdate([new Rule_Engine_GameTurn(0, "t0", TurnPayloadJson.Serialize(move), "p2")]);

        var landed = Assert.Single(CardsAt(engine, 2, 1));
        // The moved card lands on pad 2 with the move's action JSON as its OtherAttributes.
        Assert.Equal((card.CardGuid, "{\"sl\":\"1\"}"), (landed.CardGuid, landed.OtherAttributes));
        // The deck had two cards and keeps one.
        Assert.Single(CardsAt(engine, 0, 0));
    }

    [Fact]
    public void PayloadCodec_RoundTripsCardMovesInsideATurn()
    {
        // The codec needs only logging and a seat roster, not an engine.
        var codec = new TurnPayloadCodec(new QuietSystemUtils(), new SeatRoster());
        var move = new Move
        {
            MoveType = MoveTypes.Autoplay,
            Cards = [new Card { CardGuid = "c1", DisplayName = "A", IsFaceUp = true, OtherAttributes = "{\"ff\":{}}" }],
            Source = Pile(0, 0), Destination = Pile(1, 1),
        };
        // A PlayTurn wraps the move, so decoding has to handle a nested move list.
        var turn = new PlayTurn { MoveType = MoveTypes.PlayTurn, Moves = [move], Steps = [] };

        var decoded = Assert.IsType<PlayTurn>(codec.NotationToMove(TurnPayloadJson.Serialize(turn)));
        var back = Assert.IsType<Move>(Assert.Single(decoded.Moves));

        Assert.Equal(MoveTypes.Autoplay, back.MoveType);
        // Compared through serialization, so every serialized field must survive the round trip.
        Assert.Equal(TurnPayloadJson.Serialize(move), TurnPayloadJson.Serialize(back));
        // An unknown MoveType decodes to null rather than throwing.
        Assert.Null(codec.NotationToMove("{\"MoveType\":9999}"));
    }

    [Fact]
    public void GameFlowFsm_ReachesGameWonInOrderOnly()
    {
        var (engine, sink) = StartTable();
        // The cast is needed to build the GameStatus that the FSM reports through.
        var impl = (RuleEngineImpl)engine;
        var fsm = new GameFlowFsm(new RuleEngineImpl.GameStatus(impl), impl);

        fsm.FireTrigger_GameWon(); // not permitted from GameSetup: ignored
        Assert.Equal(GameFlowState.GameSetup, fsm.CurrentState);
        // The order that reaches GameWon: initialized, then cards dealt, then won.
        fsm.FireTrigger_GameInitialized();
        fsm.FireTrigger_CardsDealt();
        fsm.FireTrigger_GameWon();

        Assert.Equal(GameFlowState.GameWon, fsm.CurrentState);
        // TableUpdates keeps labels by GroupIndex, so the FSM's status label is read at the
        // GameFSMState slot.
        Assert.Equal("Game FSM in State: GameWon", sink.Labels[(int)LabelSequenceID.GameFSMState].Text);
        Assert.True(sink.Labels[(int)LabelSequenceID.Victory].Visible);
        // NewGame returns to GameSetup and hides the victory label again.
        fsm.FireTrigger_NewGame();
        Assert.Equal(GameFlowState.GameSetup, fsm.CurrentState);
        Assert.False(sink.Labels[(int)LabelSequenceID.Victory].Visible);
    }

    [Fact]
    public async Task HeadlessRunner_DealsOutTheDeckToTheGameOverPhase()
    {
        // DealOutRules lets each seat take one card from the deck.
        var (engine, sink) = StartTable(new DealOutRules());
        // Derives the phase from the deck count: with 2 cards left it is Play and 2 % 2 + 1 = seat
        // 1; with 1 left it is seat 2; with 0 it is GameOver.
        HeadlessFsmSnapshot? Phase()
        {
            int left = CardsAt(engine, 0, 0).Count;
            return new HeadlessFsmSnapshot(left == 0 ? "GameOver" : "Play", left % 2 + 1, "");
        }

        // Both seats use the "first" strategy.
        var result = await new HeadlessGameRunner(engine, Phase, null, "p1").RunAsync(
            new HeadlessRunOptions { SeatStrategies = new Dictionary<int, string> { [1] = "first", [2] = "first" } });

        Assert.True(result.ReachedTerminal);
        Assert.Equal("GameOver", result.FinalPhase);
        // One action per card, after which the empty deck gives GameOver.
        Assert.Equal(2, result.ActionsExecuted);
        Assert.Single(CardsAt(engine, 1, 1));
        Assert.Single(CardsAt(engine, 2, 1));
        // Each executed action was also sent as a server move.
        Assert.Equal(2, sink.Sent.Count);
    }

    [Fact]
    public async Task DealNCards_DealsAroundASeatWithNoHand()
    {
        // Hands sit at sites 1 and 3 and site 2 has none; the deck holds three cards.
        var sink = new TableUpdates
        {
            Components =
            [
                new(DeckGuid, "DeckOfCards", null, new ContainerAddress(1, 0, 0, 0)),
                new("hand-1", "LandingPad", null, new ContainerAddress(1, 1, 0, 0)),
                new("hand-3", "LandingPad", null, new ContainerAddress(1, 3, 0, 0)),
            ],
            Cards = [.. Enumerable.Range(1, 3).Select(i => new CardInfo { CardGuid = $"c{i}", DisplayName = $"{i}" })],
        };
        var (engine, _) = StartTable(sink);

        Assert.True(await engine.REng_Core_DoManipulation(new ManipulationCommand
        {
            FunctionUID = "DEAL_N_CARDS", UserID = "p1", Context = "RIGHTCLICK",
            Parameters = new DealNCardsParameters { cardsPerHand = 1, playerCount = 3, sourceContainerIndex = 0, sourceGroupIndex = 0, sourceSequenceIndex = 0 },
        }));
        // Sites 1 and 3 each get a card, so the missing hand at site 2 does not stop the deal.
        Assert.Single(CardsAt(engine, 1, 0));
        Assert.Single(CardsAt(engine, 3, 0));
    }

    [Fact]
    public async Task DealNCards_DealsFromTheGivenStockPile()
    {
        // This deck sits at group 1, and the hands at group 0.
        var sink = new TableUpdates
        {
            Components =
            [
                new(DeckGuid, "DeckOfCards", null, new ContainerAddress(1, 0, 1, 0)),
                new("hand-1", "LandingPad", null, new ContainerAddress(1, 1, 0, 0)),
                new("hand-2", "LandingPad", null, new ContainerAddress(1, 2, 0, 0)),
            ],
        };
        var (engine, _) = StartTable(sink);

        Assert.True(await engine.REng_Core_DoManipulation(new ManipulationCommand
        {
            FunctionUID = "DEAL_N_CARDS", UserID = "p1", Context = "RIGHTCLICK",
            Parameters = new DealNCardsParameters { cardsPerHand = 1, playerCount = 2, sourceContainerIndex = 0, sourceGroupIndex = 1, sourceSequenceIndex = 0 },
        }));
        Assert.Single(CardsAt(engine, 1, 0));
        Assert.Single(CardsAt(engine, 2, 0));
        // Both default cards were dealt, one per hand, emptying the deck.
        Assert.Empty(CardsAt(engine, 0, 1));
    }

    [Fact]
    public async Task TakeContractPhase2_NamesTheTrickPileAsEachMovesSource()
    {
        // Captures the host that the engine hands to its manipulations.
        var probe = new HostProbe();
        var sink = new TableUpdates
        {
            Components =
            [
                new(DeckGuid, "DeckOfCards", null, new ContainerAddress(1, 0, 3, 0)),
                new("tricks-1", "LandingPad", null, new ContainerAddress(1, 1, 1, 0)),
            ],
        };
        // No legal-move rules are needed; the probe only has to be initialized so its host can be
        // taken.
        var engine = RuleEngineFactory.Create(new RuleEngineOptions { SystemUtils = new QuietSystemUtils(), Updates = sink, Manipulations = [probe] });
        engine.REng_GameState_Initialize("p1", [new Rule_Engine_Player { PlayerUid = "p1", PlayerIndex = 1, Name = "P1" }], "");

        // Runs the helper directly on the captured host.
        Assert.True(await ((ITakeTrick)new TakeTrickImpl(probe.Host!)).TakeContractPhase2(1, 1, 0, 1));
        // Two moves, one per default deck card.
        Assert.Equal(2, sink.Moved.Count);
        // The deck sits at group 3 here, and every recorded move names it as its source.
        Assert.All(sink.Moved, m => Assert.Equal((0, 3, 0), (m.Source.ContainerIndex, m.Source.GroupIndex, m.Source.SequenceIndex)));
    }

    /// <summary>Test rules: a seat with an empty pad may take the deck's top card to it.</summary>
    private sealed class DealOutRules : ILegalMoves, ITypedRuleFactory<ILegalMoves>
    {
        public string Name => "DealOut";
        public string GameName => "DealOut";
        /// <summary>
        /// Serves as its own factory, so the engine uses this very instance.
        /// </summary>
        public ILegalMoves CreateInstance(PluginConfig config) => this;
        /// <summary>
        /// Accepts any move; legality is decided only in GetLegalMoves.
        /// </summary>
        public bool IsLegalMove(BoardContextForMove context, int playerSite, AutoplayAction move) => true;

        public LegalMoveSet GetLegalMoves(BoardContextForMove context, int playerSite, MoveBudget budget)
        {
            var deck = context.AllContainers.Single(c => c.Address.SiteIndex == 0 && c.Address.GroupIndex == 0);
            var pad = context.AllContainers.Single(c => c.Address.SiteIndex == playerSite && c.Address.GroupIndex == 1);
            // Nothing is offered once the deck is empty or the seat's pad already has a card, so
            // each seat takes at most one card.
            if (deck.Cards.Count == 0 || pad.Cards.Count > 0) return LegalMoveSet.Empty;
            // Offers the last card in the deck's list as the top card.
            var move = new Move { Cards = [deck.Cards[^1]], Source = Pile(0, 0), Destination = Pile(playerSite, 1) };
            return new LegalMoveSet([new LegalMove { Action = AutoplayAction.MakePlayCard(move) }]);
        }
    }

    /// <summary>Keeps the host the engine hands its manipulations.</summary>
    private sealed class HostProbe : IManipulation
    {
        /// <summary>
        /// Null until the engine initializes its manipulations, which is why the test dereferences
        /// it with `!`.
        /// </summary>
        public ISortHandManipulatorHost? Host;
        public void InitializeFromPlugin(ISortHandManipulatorHost host) => Host = host;
        public List<ManipulationFunction> GetFunctions() => [];
        /// <summary>
        /// Declares no functions and refuses every command.
        /// </summary>
        public Task<bool> ExecuteFunction(ManipulationCommand command, PluginConfig config) => Task.FromResult(false);
    }

    /// <summary>
    /// Discards all log output.
    /// </summary>
    private sealed class QuietSystemUtils : ISystemUtils
    {
        public void consolePrint(string output, int loglevel = 2) { }
        public void LogConsolePrintWithCaller(string output, int loglevel, string memberName, string filePath, int lineNumber, string playerName) { }
    }

    /// <summary>The host side of the engine: the table's components and deck, and what the engine sends back.</summary>
    private sealed class TableUpdates : IRuleEngineUpdates
    {
        /// <summary>
        /// Holds only Label updates, keyed by GroupIndex; a later update replaces an earlier one.
        /// </summary>
        public readonly Dictionary<int, UIUpdate> Labels = new();
        public readonly List<IStandaloneTurn> Sent = new();
        public readonly List<Move> Moved = new();

        /// <summary>
        /// The default table, replaced by tests that set Components in an initializer.
        /// </summary>
        public List<DorrovanComponentInfo> Components =
        [
            new(DeckGuid, "DeckOfCards", null, new ContainerAddress(1, 0, 0, 0)),
            new("pad-1", "LandingPad", null, new ContainerAddress(1, 1, 1, 0)),
            new("pad-2", "LandingPad", null, new ContainerAddress(1, 2, 1, 0)),
        ];
        public List<CardInfo> Cards = [new CardInfo { CardGuid = "c1", DisplayName = "A" }, new CardInfo { CardGuid = "c2", DisplayName = "B" }];

        public List<DorrovanComponentInfo> GetDorrovanComponentsInfoV2() => Components;

        /// <summary>
        /// A single deck under DeckGuid whose cards are the Cards list.
        /// </summary>
        public List<DeckInfo> GetDecksInformation() => [new DeckInfo { DeckGuid = DeckGuid, DeckName = "Deck", Cards = Cards }];

        public void UpdateUIState(UIUpdate update)
        {
            if (update.ComponentType == "Label") Labels[update.GroupIndex] = update;
        }

        public Task SendServerMove(IStandaloneTurn standAloneTurn) { Sent.Add(standAloneTurn); return Task.CompletedTask; }
        public Task SendServerGameOver() => Task.CompletedTask;
        public void AddComponent(string componentType, string jsonSettings) { }
        public void ExecuteCommand(string command, bool isUndo) { }
        public void LoadPrefabComponents() { }
        /// <summary>
        /// Reports one pad for any site and group.
        /// </summary>
        public int GetNumLandingPads(int siteIndex, int groupIndex) => 1;
        public void UpdateCardState(Card card, CardLocation source) { }
        public void UpdateScene(StateV2 state) { }
        public void DebugScene(StateV2 state) { }
        public void ResetGameToInitialState(StateV2 originalState) { }
        public void SetOrderOfCardsInDeck(int deckGroupIndex, List<Card> cards) { }
        /// <summary>
        /// Records each move and reports success.
        /// </summary>
        public bool MoveCard(Move move) { Moved.Add(move); return true; }
        /// <summary>
        /// A fixed random value keeps runs repeatable.
        /// </summary>
        public int GetNextRandomNumber() => 0;
        public void ResetSeed(int seed) { }
        public void SyncGameState_v2(StateV2 stateV2) { }
        public void UpdateCardStateV2(Card card, ContainerAddress containerAddress) { }
    }
}
