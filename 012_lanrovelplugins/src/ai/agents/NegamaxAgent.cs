/*
 * Wraps a shared NegamaxSearch as an agent that searches to a fixed depth and plays the returned
 * move, discarding its score.
 */
using System;
using System.Threading;
using lanrovel.plugins.ai.search;

namespace lanrovel.plugins.ai.agents;

public sealed class NegamaxAgent<TMove> : IAgent<TMove>
{
    private readonly NegamaxSearch<TMove> _search;
    private readonly int _depth;

    public NegamaxAgent(NegamaxSearch<TMove> search, int depth, string? name = null)
    {
        _search = search ?? throw new ArgumentNullException(nameof(search));
        // Depths below 1 become 1, so 0 or a negative value still searches one ply.
        _depth = depth < 1 ? 1 : depth;
        Name = name ?? $"Negamax(d{_depth})";
    }

    public string Name { get; }

    public TMove ChooseMove(IGameState<TMove> state, CancellationToken ct = default)
        => _search.Search(state, _depth, ct).Item1;
}
