using System.Collections.Generic;
using System.Threading.Tasks;
using lanrovel.plugins.models;
using lanrovel.shared.BGUI;

namespace lanrovel.lib.GameEngine.Simulation;

/// <summary>
/// A game engine that can also run games headless: the plugin set is prepared once, then each
/// game gets an engine of its own over the compiled components and decks.
/// </summary>
public interface ISimulationHost
{
    Task<PreparedSimulation> PrepareSimulationAsync(List<PluginResource> plugins);

    /// <summary>A new game, shuffled with the seed and dealt (the opening manipulations run).</summary>
    Task<SimulationEngine> BuildSimulationEngineAsync(PreparedSimulation prepared, List<DorrovanComponentInfo> components, List<DeckInfo> decks, int seed, List<Rule_Engine_Player> players);

    /// <summary>A game shuffled with the seed but not dealt, to apply stored turns to.</summary>
    Task<SimulationEngine> BuildReplayEngineAsync(PreparedSimulation prepared, List<DorrovanComponentInfo> components, List<DeckInfo> decks, int seed, List<Rule_Engine_Player> players);
}
