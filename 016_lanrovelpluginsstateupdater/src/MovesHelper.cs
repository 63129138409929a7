using lanrovel.plugins.models;

namespace lanrovel.plugins.stateupdater
{
    /// <summary>
    /// Applies recorded moves to the state in order, each against the state left by the move before
    /// it.
    /// </summary>
    public static class MovesHelper
    {
        public static void ApplyMoves(List<MoveBase> moves, StateV2 state)
        {
            foreach (var move in moves)
            {
                switch (move)
                {
                    // The return value is ignored, so a rejected move is skipped without any
                    // error, and there is no logger.
                    case Move m:
                        // Fine-grained: move specific cards (v2). Routed through
                        // StateV2-aware CoreMoveCards overload so Phase 3 cell-content
                        // materialisation engages on a move destination; behavioural no-op
                        // for non-grid moves.
                        CardLocationHelper.CoreMoveCards(state, m.Cards, m.Source, m.Destination, null);
                        break;
                    case SeedMove s:
                        // Update the V2 seed value (v2)
                        state.Seed = s.SeedValue;
                        break;
                    case Mutate mu:
                        // Fine-grained: mutate a specific card in the pile (v2)
                        var targetAttr = mu.Before;
                        var newAttrs = mu.After;
                        // The pile is the container's own list, so replacing an element here
                        // updates the state in place; an invalid location gives a new list and the
                        // mutation is dropped.
                        var dstPile = CardLocationHelper.CoreGetPile(state.Containers, mu.Location, null);
                        for (var ii = 0; ii < dstPile.Count; ii++)
                        {
                            // Only the first card whose GUID matches Before is replaced, and the
                            // whole After card takes its place, GUID included.
                            if (dstPile[ii].CardGuid == targetAttr.CardGuid)
                            {
                                dstPile[ii] = newAttrs; // Replace the card (v2)
                                break;
                            }
                        }
                        break;
                }
            }
        }
    }
}
