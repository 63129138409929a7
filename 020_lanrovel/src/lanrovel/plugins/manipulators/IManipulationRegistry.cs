/*
 * Looks up manipulation functions by uid, by context, or by plugin and context, checks a uid and
 * its fit with a context, lists every uid, and executes a command asynchronously under a plugin
 * config.
 */
using System.Collections.Generic;
using lanrovel.plugins.interfaces;
using lanrovel.plugins.models;

namespace lanrovel.plugins.manipulators
{
    internal interface IManipulationRegistry
    {
        List<ManipulationFunction> GetAvailableFunctions(string context);
        ManipulationFunction? GetFunction(string uid);
        bool IsValidFunction(string uid);
        bool ValidateContextForFunction(string uid, string context);
        List<string> GetAllFunctionUIDs();
        System.Threading.Tasks.Task<bool> ExecuteFunction(ManipulationCommand manipulationCommand, PluginConfig config);
        List<ManipulationFunction> GetFunctionsForPluginAndContext(string pluginName, string context);
    }
}
