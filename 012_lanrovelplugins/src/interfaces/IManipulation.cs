using lanrovel.plugins.models;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace lanrovel.plugins.interfaces
{
    /// <summary>
    /// The host is passed in here, so functions should not run before this call.
    /// </summary>
    public interface IManipulation : IPlugin
    {
        void InitializeFromPlugin(ISortHandManipulatorHost host);
        List<ManipulationFunction> GetFunctions();
        Task<bool> ExecuteFunction(ManipulationCommand command, PluginConfig config);

        /// <summary>
        /// Called when the host's game state is reset. Default no-op.
        /// </summary>
        void OnGameStateReset() { }

        /// <summary>
        /// Opts this plugin into a once-per-setup autostart: the host invokes
        /// <see cref="AutoStartFunctionUID"/> during game setup. Default false.
        /// </summary>
        bool AutoStartOnGameSetup => false;

        /// <summary>
        /// Catalog key of the function the host runs for the autostart. The default is the
        /// first declared function, or empty when there is none.
        /// </summary>
        string AutoStartFunctionUID
            => GetFunctions() is { Count: > 0 } fns ? fns[0].UID : "";

        /// <summary>
        /// State this manipulation contributes to the player-state snapshot. Null (the default)
        /// contributes nothing.
        /// </summary>
        string? GetPublicStateJson() => null;

        /// <summary>
        /// Handling order among autostart manipulations: ascending. Default 0.
        /// </summary>
        int AutoStartOrder => 0;
    }
}
