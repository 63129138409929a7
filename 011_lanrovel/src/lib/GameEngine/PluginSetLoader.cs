/*
 * Turns a list of plugin resources into a PreparedSimulation in two phases. LoadAsync drops
 * duplicate plugin names, keeping the last entry, then awaits each assembly load into the shared
 * plugin host one at a time and reports progress per plugin. Wire runs only after every load has
 * finished. It asks the host for a wrapper per plugin, registers an instance in one in-process
 * hub, and files the wrapper into the PreparedSimulation list that matches its interface name.
 * Load and wire times are measured separately and logged together.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading.Tasks;
using lanrovel.lib.GameEngine.Simulation;
using lanrovel.plugins.client;
using lanrovel.plugins.host;
using lanrovel.plugins.interfaces;
using lanrovel.plugins.models;
using lanrovel.plugins.ruleengine;
using lanrovel.shared.BGUI;
using Microsoft.Extensions.Logging;

namespace lanrovel.lib.GameEngine;

internal sealed class PluginSetLoader
{
    /// <summary>
    /// The loader and the host work as a pair: assemblies are loaded into this host, and wrappers
    /// are later created from it by catalog name.
    /// </summary>
    private readonly IPluginAssemblyLoader _assemblyLoader;
    private readonly IPluginHost _pluginHost;
    private readonly ILogger _logger;

    public PluginSetLoader(IPluginAssemblyLoader assemblyLoader, IPluginHost pluginHost, ILogger logger)
    {
        _assemblyLoader = assemblyLoader;
        _pluginHost = pluginHost;
        _logger = logger;
    }

    public async Task<PreparedSimulation> LoadAsync(List<PluginResource> plugins, IProgress<PluginLoadProgress>? progress)
    {
        var loadSw = Stopwatch.StartNew();
            List<PluginResource> uniquePlugins = DedupeByCatalog(plugins);
        if (uniquePlugins.Count != plugins.Count)
        {
            _logger.LogInformation("PluginSetLoader deduped {Before} PluginResources → {After} unique catalogs",
                plugins.Count, uniquePlugins.Count);
        }

        int total = uniquePlugins.Count;
        for (int i = 0; i < total; i++)
        {
            PluginResource plugin = uniquePlugins[i];
            // Loading reports are 1-based, so three plugins report 1/3, 2/3 and 3/3. The loader
            // also receives the progress sink for its own reports.
            progress?.Report(new PluginLoadProgress(PluginLoadStage.Loading, i + 1, total, plugin.PluginName));
            await _assemblyLoader.LoadAssembly(_pluginHost, plugin, progress);
        }

        long loadMs = loadSw.ElapsedMilliseconds;

        // The Compiling stage carries no counts and no name; it marks the switch from loading to
        // wiring.
        progress?.Report(new PluginLoadProgress(PluginLoadStage.Compiling, 0, 0, ""));
        var wireSw = Stopwatch.StartNew();
        var prepared = Wire(uniquePlugins);
        _logger.LogInformation(
            "PluginSetLoader: {Count} unique of {Input} input plugins, load {LoadMs} ms, wire {WireMs} ms",
                total, plugins.Count, loadMs, wireSw.ElapsedMilliseconds);
        return prepared;
        }

        /// <summary>
        /// Keeps the LAST PluginResource for each logical plugin key (catalogName). Last wins so callers
        /// can append a per-user override (e.g. Discussions+Hints) after testbed / AP batch baselines.
        /// </summary>
        private static List<PluginResource> DedupeByCatalog(List<PluginResource> plugins)
    {
            List<PluginResource> dedupe = new List<PluginResource>(plugins.Count);
        var seen = new HashSet<string>(StringComparer.Ordinal);
        // Scans backwards so the first sighting of a name is its last occurrence, and Reverse then
        // restores forward order. For example, [A1, B, A2] scans to [A2, B] and reverses to [B,
        // A2], so each survivor keeps the position of its last occurrence. Names compare
        // ordinally, so names that differ only in case stay distinct.
        for (int i = plugins.Count - 1; i >= 0; i--)
        {
            if (seen.Add(plugins[i].PluginName))
            {
                dedupe.Add(plugins[i]);
            }
        }

        dedupe.Reverse();
        return dedupe;
    }

    private PreparedSimulation Wire(List<PluginResource> uniquePlugins)
    {
        var prepared = new PreparedSimulation();

        RuleFactoryProxy<IGameStateUpdater>? gsuFactory = null;
        PluginConfig gsuConfig = PluginConfig.Empty;

        // Live InHttpProcess hub — plugins resolve their own singleton seams (ship-loader durations,
        // AI audit mode) via GetPlugin(catalogName). Play.X's per-request scope hub doesn't exist
        // in-process; this is its stateless mirror.
        var hub = new PluginsHubImpl();

        // Every proxy below gets the same hub, which fills as this loop runs. If creating or
        // registering a plugin's instance throws, the error is logged and the plugin is still
        // filed by its interface name.
        foreach (PluginResource plugin in uniquePlugins)
        {
            string catalogName = plugin.PluginName;
            // The interface name drives the switch below. A name not listed there leaves the
            // plugin only in the hub.
            IPluginWrapper wrapper = _pluginHost.CreatePluginWrapper(catalogName);
            string rtype = wrapper.InterfaceName;
            Type pluginType = wrapper.PluginType;

            try { hub.Register(catalogName, wrapper.CreateInstance()); }
            catch (Exception ex) { _logger.LogWarning("Hub registration failed for {CatalogName}: {Error}", catalogName, ex.Message); }

            switch (rtype)
            {
                // Manipulations take the typed interface straight from the wrapper. Every other
                // case stores a factory proxy over the plugin type, hub and catalog name.
                case "IManipulation":
                    prepared.Manipulations.Add(wrapper.GetTypedInterface<IManipulation>());
                    break;
                case "IContainerConstraint":
                    prepared.ContainerConstraints.Add(new RuleFactoryProxy<IContainerConstraint>(pluginType, hub, catalogName));
                    break;
                case "IAutoPlay":
                    prepared.AutoPlays.Add(new RuleFactoryProxy<IAutoPlay>(pluginType, hub, catalogName));
                    break;
                case "IAutoComplete":
                    prepared.AutoCompletes.Add(new RuleFactoryProxy<IAutoComplete>(pluginType, hub, catalogName));
                    break;
                case "IVisualHint":
                    prepared.VisualHints.Add(new RuleFactoryProxy<IVisualHint>(pluginType, hub, catalogName));
                    break;
                case "ISortHand":
                    prepared.SortHands.Add(new RuleFactoryProxy<ISortHand>(pluginType, hub, catalogName));
                    break;
                case "IUiSortHand":
                    prepared.UiSortHands.Add(new RuleFactoryProxy<IUiSortHand>(pluginType, hub, catalogName));
                    break;
                case "IShuffleDeck":
                    prepared.ShuffleDecks.Add(new RuleFactoryProxy<IShuffleDeck>(pluginType, hub, catalogName));
                    break;
                case "IDealCards":
                    prepared.DealCards.Add(new RuleFactoryProxy<IDealCards>(pluginType, hub, catalogName));
                    break;
                case "IAutoplayAdvisor":
                    prepared.AutoplayAdvisors.Add(new RuleFactoryProxy<IAutoplayAdvisor>(pluginType, hub, catalogName));
                    break;
                case "ILegalMoves":
                    prepared.LegalMoves.Add(new RuleFactoryProxy<ILegalMoves>(pluginType, hub, catalogName));
                    break;
                case "ICardMovability":
                    prepared.CardMovability.Add(new RuleFactoryProxy<ICardMovability>(pluginType, hub, catalogName));
                    break;
                case "ITurnRejectionPolicy":
                    prepared.TurnRejectionPolicies.Add(new RuleFactoryProxy<ITurnRejectionPolicy>(pluginType, hub, catalogName));
                    break;
                // Only one updater is kept, so a later IGameStateUpdater overwrites an earlier
                // one. A null Config falls back to PluginConfig.Empty.
                case "IGameStateUpdater":
                    gsuFactory = new RuleFactoryProxy<IGameStateUpdater>(pluginType, hub, catalogName);
                    gsuConfig = plugin.Config ?? PluginConfig.Empty;
                    break;
            }
        }

        // Sort AutoPlay and AutoComplete by priority (matching the TS pattern).
        prepared.AutoPlays.Sort((a, b) => a.CreateInstance(PluginConfig.Empty).Priority.CompareTo(b.CreateInstance(PluginConfig.Empty).Priority));
        // Both sorts build fresh instances with an empty config on each comparison just to read
        // Priority, putting lower values first. List.Sort is not stable, so plugins with equal
        // priority may lose their load order.
        prepared.AutoCompletes.Sort((a, b) => a.CreateInstance(PluginConfig.Empty).Priority.CompareTo(b.CreateInstance(PluginConfig.Empty).Priority));

        // Wire IGameStateUpdater StateFunc — always points at the latest factory.
        if (gsuFactory != null)
        {
            // Copying into locals fixes the factory and config that the lambda captures, and each
            // call to MakeGameStateUpdater builds a new instance. With no updater plugin,
            // MakeGameStateUpdater is left unassigned here.
            var factory = gsuFactory;
            var config = gsuConfig;
            prepared.MakeGameStateUpdater = () => factory.CreateInstance(config);
        }
        return prepared;
    }
}
