/*
 * Routes two trick functions, TRICK_TAKE and COLLECT_TRICKS_TO_PAD, to an ITakeTrick that
 * InitializeFromPlugin builds around the host. Both fields must be set before ExecuteFunction
 * runs, or the accessors throw. Dispatch uses these fixed UIDs directly and never consults
 * _functions, which GetFunctions copies into a new list.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using lanrovel.plugins.interfaces;
using lanrovel.plugins.models;

namespace lanrovel.plugins.manipulators
{
    internal class TakeTricksRegistry : IManipulation
    {
        private readonly Dictionary<string, ManipulationFunction> _functions;
        private ITakeTrick? _takeTrick;
        private ISortHandManipulatorHost? _host;

        private ITakeTrick RequireTakeTrick() => _takeTrick
            ?? throw new InvalidOperationException("TakeTricksRegistry not initialized; InitializeFromPlugin must be called");
        private ISortHandManipulatorHost RequireHost() => _host
            ?? throw new InvalidOperationException("TakeTricksRegistry not initialized; InitializeFromPlugin must be called");

        void IManipulation.InitializeFromPlugin(ISortHandManipulatorHost host)
        {
            _host = host;
            // A new implementation is created on each call, replacing the previous one.
            _takeTrick = new TakeTrickImpl(host);
        }

        List<ManipulationFunction> IManipulation.GetFunctions()
        {
            return [.. _functions.Values];
        }

        Task<bool> IManipulation.ExecuteFunction(ManipulationCommand command, PluginConfig config)
        {
            // Each case checks its own parameter type and returns false on a mismatch; otherwise
            // it wraps the synchronous ITakeTrick result in a completed task.
            switch (command.FunctionUID)
            {
                case "TRICK_TAKE":
                    {
                        if (command.Parameters is not TrickTakeParameters parameters)
                        {
                            return Task.FromResult(false);
                        }

                        // playerIndexId is passed only to TakeTrick; collecting to a pad needs
                        // just the pad address.
                        bool result = RequireTakeTrick().TakeTrick(parameters.targetContainerIndex, parameters.targetGroupIndex, parameters.targetSequenceIndex, parameters.playerIndexId);
                        return Task.FromResult(result);
                    }
                case "COLLECT_TRICKS_TO_PAD":
                    {
                        if (command.Parameters is not CollectTricksToPadParameters parameters)
                        {
                            return Task.FromResult(false);
                        }

                        bool result = RequireTakeTrick().CollectTricksToSpecificPad(parameters.targetContainerIndex, parameters.targetGroupIndex, parameters.targetSequenceIndex);
                        return Task.FromResult(result);
                    }
                default:
                    // Unknown UIDs are logged as errors and refused.
                    RequireHost().LogError($"Unknown function UID: {command.FunctionUID}");
                    return Task.FromResult(false);
            }
        }

        public TakeTricksRegistry()
        {
            _functions = new Dictionary<string, ManipulationFunction>();
        }
    }
}
