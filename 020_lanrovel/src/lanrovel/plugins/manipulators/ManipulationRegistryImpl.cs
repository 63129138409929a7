/*
 * Indexes the functions offered by a list of manipulation plugins by UID, then answers lookups,
 * context checks and execution requests against that index. The constructor fills two dictionaries
 * in step, one from UID to function and one from UID to owning plugin. Later calls only read them,
 * and execution hands the command to the plugin that registered the UID.
 */
using lanrovel.plugins.interfaces;
using lanrovel.plugins.models;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace lanrovel.plugins.manipulators
{
    internal class ManipulationRegistryImpl : IManipulationRegistry
    {
        private readonly Dictionary<string, ManipulationFunction> _functions;
        private readonly Dictionary<string, IManipulation> _manipulationDict;

        /// <summary>
        /// A function without a PluginName gets the plugin's type name minus a trailing
        /// "Manipulation", so type XManipulation gives X; this writes to the function objects
        /// themselves. A UID seen twice keeps the last plugin's function and owner in both
        /// dictionaries.
        /// </summary>
        public ManipulationRegistryImpl(List<IManipulation> manipulationList)
        {
            _functions = new Dictionary<string, ManipulationFunction>();
            _manipulationDict = new Dictionary<string, IManipulation>();

            // First pass: collect all functions from all plugins
            foreach (var plugin in manipulationList)
            {
                string pluginName = plugin.GetType().Name;
                if (pluginName.EndsWith("Manipulation"))
                {
                    pluginName = pluginName.Substring(0, pluginName.Length - "Manipulation".Length);
                }

                foreach (var func in plugin.GetFunctions())
                {
                    if (string.IsNullOrEmpty(func.PluginName))
                    {
                        func.PluginName = pluginName;
                    }
                    _functions[func.UID] = func;
                    _manipulationDict[func.UID] = plugin;
                }
            }
        }

        /// <summary>
        /// False for an empty context or an unknown UID. A function with a non-empty
        /// AcceptedContexts list needs an exact match. Otherwise any context containing RIGHTCLICK,
        /// DOUBLECLICK, AUTO_START or CONTINUE as a substring passes, so "X_DOUBLECLICK" is
        /// accepted.
        /// </summary>
        private bool BasicValidation(string context, string functionUID)
        {
            if (string.IsNullOrEmpty(context)) return false;

            if (!_functions.TryGetValue(functionUID, out var func) || func == null) return false;

            if (func.AcceptedContexts != null && func.AcceptedContexts.Count > 0)
            {
                return func.AcceptedContexts.Contains(context);
            }

            return context.Contains("RIGHTCLICK") || context.Contains("DOUBLECLICK") || context.Contains("AUTO_START") || context.Contains("CONTINUE");
        }

        List<ManipulationFunction> IManipulationRegistry.GetAvailableFunctions(string context)
        {
            return _functions.Values.Where(f => BasicValidation(context, f.UID)).ToList();
        }

        /// <summary>
        /// Unlike BasicValidation there is no substring fallback, so functions with a null
        /// AcceptedContexts never match here.
        /// </summary>
        public List<ManipulationFunction> GetFunctionsForPluginAndContext(string pluginName, string context)
        {
            if (string.IsNullOrEmpty(pluginName) || string.IsNullOrEmpty(context))
                return new List<ManipulationFunction>();

            return _functions.Values.Where(f =>
                f.PluginName == pluginName &&
                f.AcceptedContexts != null &&
                f.AcceptedContexts.Contains(context)).ToList();
        }

        ManipulationFunction IManipulationRegistry.GetFunction(string uid)
        {
            // Unknown UIDs give null, and a null uid makes the dictionary throw
            // ArgumentNullException.
            return _functions.TryGetValue(uid, out var func) ? func : null;
        }

        bool IManipulationRegistry.IsValidFunction(string uid)
        {
            return _functions.ContainsKey(uid);
        }

        bool IManipulationRegistry.ValidateContextForFunction(string uid, string context)
        {
            var func = ((IManipulationRegistry)this).GetFunction(uid);
            return func != null && BasicValidation(context, uid);
        }

        List<string> IManipulationRegistry.GetAllFunctionUIDs()
        {
            return _functions.Keys.ToList();
        }

        async Task<bool> IManipulationRegistry.ExecuteFunction(ManipulationCommand manipulationCommand, PluginConfig config)
        {
            // Returns false when no plugin registered the UID; otherwise it returns whatever the
            // owning plugin returns.
            _manipulationDict.TryGetValue(manipulationCommand.FunctionUID, out var manipulation);
            if (manipulation == null)
                return false;
            return await manipulation.ExecuteFunction(manipulationCommand, config);
        }
    }
}
