/*
 * Shuffles a pile with one of several injected shuffle rules, each published under a fresh GUID.
 * ExecuteFunction looks up the command's UID and lets the chosen rule reorder a copy of the pile.
 * It then reports the result as a SHUFFLE move whose source and destination are the same pile. The
 * host comes from InitializeFromPlugin and must be set before any function runs.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using lanrovel.plugins.interfaces;
using lanrovel.plugins.models;
using lanrovel.plugins.ruleengine;

namespace lanrovel.plugins.manipulators
{
    internal class ShuffleDeckManipulation : IManipulation
    {
        private readonly Dictionary<string, ITypedRuleFactory<IShuffleDeck>> _shuffleDeckMethodDict;
        private readonly List<ManipulationFunction> _functions;
        private ISortHandManipulatorHost? _host;

        private ISortHandManipulatorHost RequireHost() => _host
            ?? throw new InvalidOperationException("ShuffleDeckManipulation not initialized; InitializeFromPlugin must be called");

        public ShuffleDeckManipulation(List<ITypedRuleFactory<IShuffleDeck>> shuffleDeckFactories)
        {
            _shuffleDeckMethodDict = new Dictionary<string, ITypedRuleFactory<IShuffleDeck>>();
            _functions = new List<ManipulationFunction>();
            foreach (var shuffleDeckFactory in shuffleDeckFactories)
            {
                var uid = Guid.NewGuid().ToString();
                _shuffleDeckMethodDict[uid] = shuffleDeckFactory;
                _functions.Add(new ManipulationFunction
                {
                    UID = uid,
                    Name = shuffleDeckFactory.Name,
                    Requirements = new List<string> { "Requires RIGHTCLICK action", "Requires StockPile or DrawPile landing pad", "Requires at least 1 card in source pile" },
                    ManipulationType = nameof(ShuffleCardsParameters)
                });
            }
        }

        void IManipulation.InitializeFromPlugin(ISortHandManipulatorHost host)
        {
            _host = host;
        }

        List<ManipulationFunction> IManipulation.GetFunctions()
        {
            // Hands back the stored list itself rather than a copy, so a caller that changes it
            // changes the registered functions.
            return _functions;
        }

        Task<bool> IManipulation.ExecuteFunction(ManipulationCommand command, PluginConfig config)
        {
            // Check if parameters are of the expected type for this manipulation
            if (command.Parameters is not ShuffleCardsParameters parameters)
            {
                // The parameter type is checked before the UID, so a mismatched command is refused
                // without any log entry.
                return Task.FromResult(false);
            }

            int seed = parameters.seed;
            int sourceContainerIndex = parameters.sourceContainerIndex;
            int sourceGroupIndex = parameters.sourceGroupIndex;
            int sourceSequenceIndex = parameters.sourceSequenceIndex;

            // A seed of -1 asks for a time-based seed; taking Ticks modulo int.MaxValue keeps it
            // between 0 and int.MaxValue - 1, so the cast to int cannot go negative. Any other
            // value, including other negatives, is used as given.
            if (seed == -1)
            {
                seed = (int)(DateTime.Now.Ticks % int.MaxValue);
            }

            // Negative indices are clamped to 0, so a group index of -1 selects group 0; the same
            // clamping is repeated for the move location below so both point at the same pile.
            var sourcePile = RequireHost().GetPileByAddress(
                sourceContainerIndex >= 0 ? sourceContainerIndex : 0,
                sourceGroupIndex >= 0 ? sourceGroupIndex : 0,
                sourceSequenceIndex >= 0 ? sourceSequenceIndex : 0);

            // A missing or empty pile is logged as a warning, not an error, and yields false.
            if (sourcePile == null || sourcePile.Count == 0)
            {
                RequireHost().LogWarning("[ShuffleDeck] Source pile is empty or not found");
                return Task.FromResult(false);
            }

            // Step 1: Copy the cards from the source pile
            List<Card> cardsToShuffle = new(sourcePile);

            // The rule gets the caller's config, unlike the deal and sort manipulations, which
            // pass PluginConfig.Empty.
            List<Card> shuffledCards;
            if (_shuffleDeckMethodDict.TryGetValue(command.FunctionUID, out var shuffleFactory))
            {
                shuffledCards = shuffleFactory.CreateInstance(config).ShuffleDeck(cardsToShuffle, seed);
            }
            else
            {
                RequireHost().LogError($"Unknown function UID: {command.FunctionUID}");
                return Task.FromResult(false);
            }

            CardLocation cardLocation = new()
            {
                ContainerIndex = sourceContainerIndex >= 0 ? sourceContainerIndex : 0,
                GroupIndex = sourceGroupIndex >= 0 ? sourceGroupIndex : 0,
                SequenceIndex = sourceSequenceIndex >= 0 ? sourceSequenceIndex : 0,
                CardIndex = 0,
                ComponentType = (int)ComponentType.LandingPad
            };
            Move shuffleMove = new()
            {
                Cards = shuffledCards,
                Source = cardLocation,
                Destination = cardLocation,
                MoveType = MoveTypes.SHUFFLE
            };
            // The same move goes to the host twice, first through ProcessCompleteMove and then
            // through MoveCard, before true is returned.
            RequireHost().ProcessCompleteMove(shuffleMove);
            RequireHost().MoveCard(shuffleMove);
            return Task.FromResult(true);
        }
    }
}
