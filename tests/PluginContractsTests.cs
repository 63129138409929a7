using lanrovel.plugins.ai;
using lanrovel.plugins.ai.agents;
using lanrovel.plugins.ai.search;
using lanrovel.plugins.ai.testing;
using lanrovel.plugins.models;
using lanrovel.plugins.stateupdater;

namespace lanrovel.Tests;

public class PluginContractsTests
{
    // Two piles at site 0, group 2, sequences 0 and 1 (component type 1, as the engine addresses piles).
    private static CardLocation Pile(int sequence) =>
        new() { ComponentType = 1, ContainerIndex = 0, GroupIndex = 2, SequenceIndex = sequence };

    private static Card C(string guid) => new() { CardGuid = guid, DisplayName = guid };

    /// <summary>
    /// Container "a" at sequence 0 holds the given cards; container "b" at sequence 1 holds only
    /// "x".
    /// </summary>
    private static StateV2 Board(params string[] sourceCards)
    {
        var containers = new List<ContainerDto>
        {
            new("a", "Pile", "", new ContainerAddress(1, 0, 2, 0), sourceCards.Select(C).ToList()),
            new("b", "Pile", "", new ContainerAddress(1, 0, 2, 1), new List<Card> { C("x") }),
        };
        return new StateV2(containers, new List<MoveBase>(), 0);
    }

    /// <summary>
    /// Indexes the container list, not an address, so inserting a container shifts what each index
    /// means.
    /// </summary>
    private static string[] Guids(StateV2 s, int i) => s.Containers[i].Cards.Select(c => c.CardGuid).ToArray();

    [Fact]
    public void MoveCards_moves_the_requested_cards_onto_the_destination_pile()
    {
        var state = Board("1", "2", "3");
        // Cards land on the destination in the order requested ("3" then "1"), on top of "x"; the
        // source keeps the rest in order.
        var moved = CardLocationHelper.CoreMoveCards(state.Containers, new List<Card> { C("3"), C("1") }, Pile(0), Pile(1));

        Assert.True(moved);
        Assert.Equal(new[] { "2" }, Guids(state, 0));
        Assert.Equal(new[] { "x", "3", "1" }, Guids(state, 1));
    }

    [Fact]
    public void MoveCards_rejects_a_missing_card_or_destination_and_leaves_the_piles()
    {
        var state = Board("1", "2");

        // One missing card fails the whole move, so "1" stays put as well.
        Assert.False(CardLocationHelper.CoreMoveCards(state.Containers, new List<Card> { C("1"), C("9") }, Pile(0), Pile(1)));
        // No container sits at sequence 7, so the move fails.
        Assert.False(CardLocationHelper.CoreMoveCards(state.Containers, new List<Card> { C("1") }, Pile(0), Pile(7)));
        Assert.Equal(new[] { "1", "2" }, Guids(state, 0));
        Assert.Equal(new[] { "x" }, Guids(state, 1));
    }

    [Fact]
    public void MoveCards_from_an_address_shared_with_an_empty_container_takes_the_cards_out_of_the_one_holding_them()
    {
        var state = Board("1", "2");
        // Inserted at index 0, so list indexes become: 0 empty, 1 "a", 2 "b".
        state.Containers.Insert(0, new("empty", "Pile", "", new ContainerAddress(1, 0, 2, 0), new List<Card>()));

        Assert.True(CardLocationHelper.CoreMoveCards(state.Containers, new List<Card> { C("1") }, Pile(0), Pile(1)));
        Assert.Empty(Guids(state, 0));
        Assert.Equal(new[] { "2" }, Guids(state, 1));
        Assert.Equal(new[] { "x", "1" }, Guids(state, 2));
    }

    [Fact]
    public void MoveCards_within_one_pile_puts_the_cards_on_top()
    {
        var state = Board("1", "2", "3");
        Assert.True(CardLocationHelper.CoreMoveCards(state.Containers, new List<Card> { C("1") }, Pile(0), Pile(0)));
        Assert.Equal(new[] { "2", "3", "1" }, Guids(state, 0));
    }

    [Fact]
    public void ApplyMoves_replays_recorded_moves_in_order()
    {
        var state = Board("1", "2");
        // Moves apply in list order: "2" leaves pile 0 before "x" is moved onto it, and the seed
        // move sets state.Seed.
        MovesHelper.ApplyMoves(new List<MoveBase>
        {
            new Move { Cards = { C("2") }, Source = Pile(0), Destination = Pile(1) },
            new Move { Cards = { C("x") }, Source = Pile(1), Destination = Pile(0) },
            new SeedMove { SeedValue = 42 },
        }, state);

        Assert.Equal(new[] { "1", "x" }, Guids(state, 0));
        Assert.Equal(new[] { "2" }, Guids(state, 1));
        Assert.Equal(42, state.Seed);
    }

    /// <summary>Nim: take 1 or 2 stones; whoever takes the last stone wins.</summary>
    private sealed class Nim(int stones) : IGameState<int>
    {
        public int Stones = stones;
        public bool IsTerminal => Stones == 0;
        public int NumPlayers => 2;
        public int CurrentPlayer { get; private set; }
        /// <summary>
        /// Empty when no stones are left, matching IsTerminal.
        /// </summary>
        public IReadOnlyList<int> GetLegalMoves() => Stones >= 2 ? new[] { 1, 2 } : Stones == 1 ? new[] { 1 } : Array.Empty<int>();
        public void ApplyMove(int move) { Stones -= move; CurrentPlayer = 1 - CurrentPlayer; }
        /// <summary>
        /// Exact inverse of ApplyMove, so a search can walk back to the starting position.
        /// </summary>
        public void UndoMove(int move) { Stones += move; CurrentPlayer = 1 - CurrentPlayer; }
        public IGameState<int> Clone() => new Nim(Stones) { CurrentPlayer = CurrentPlayer };
        // The player who moved last (not the one to move) took the last stone.
        public double[] Evaluate()
        {
            // Non-terminal positions score 0 for both players.
            var scores = new double[2];
            if (IsTerminal) scores[1 - CurrentPlayer] = 1;
            return scores;
        }
    }

    private sealed class TakeOne : IAgent<int>
    {
        public string Name => "TakeOne";
        public int ChooseMove(IGameState<int> state, CancellationToken ct = default) => 1;
    }

    [Fact]
    public void Negamax_finds_the_winning_move_and_restores_the_state()
    {
        var search = new NegamaxSearch<int>();
        var state = new Nim(4);

        // Depth 10 covers every game from 4 stones, which lasts at most 4 moves.
        var (move, score) = search.Search(state, 10);

        Assert.Equal(1, move);          // leaving 3 stones wins
        Assert.True(score > 0);
        Assert.Equal(4, state.Stones);
        Assert.Equal(0, state.CurrentPlayer);

        // From 3 stones, taking 1 or 2 leaves the opponent a winning take of the rest, so the
        // score is negative.
        var (_, losing) = search.Search(new Nim(3), 10);
        Assert.True(losing < 0);
    }

    [Fact]
    public void Negamax_agent_wins_a_match_and_needs_an_evaluator_when_cut_off()
    {
        var agent = new NegamaxAgent<int>(new NegamaxSearch<int>(), 10);
        // From 7 stones the agent, seated first, can always leave a multiple of 3 and win against
        // TakeOne.
        var result = Match<int>.Play(new Nim(7), new IAgent<int>[] { agent, new TakeOne() });
        Assert.Equal(0, result.Winner);

        // Ten stones cannot be searched to the end at depth 2, and with no evaluator given the
        // search throws.
        Assert.Throws<InvalidOperationException>(() => new NegamaxSearch<int>().Search(new Nim(10), 2));
    }
}
