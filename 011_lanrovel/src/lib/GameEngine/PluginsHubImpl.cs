using System.Collections.Generic;
using lanrovel.plugins.interfaces;

namespace lanrovel.lib.GameEngine;

/// <summary>
/// In-process <see cref="IPluginsHub"/> for InHttpProcess. Play.X resolves plugin Instances from
/// its per-request DI scope; the native engine has no scope, so it keeps this tiny registry of the
/// singleton instances it constructs — ship-loader Plugin reads its Duration/InitialShipCount
/// overrides (e2e determinism) and AI Plugin its audit mode via <c>GetPlugin(name)</c>.
/// </summary>
internal sealed class PluginsHubImpl : IPluginsHub
{
    /// <summary>
    /// A plain Dictionary guarded by _lock. Registering the same name again replaces the earlier
    /// instance.
    /// </summary>
    private readonly Dictionary<string, object> _plugins = new();
    private readonly object _lock = new();

    public void Register(string catalogName, object instance)
    {
        // Null or empty names and null instances are ignored silently.
        if (string.IsNullOrEmpty(catalogName) || instance == null) return;
        lock (_lock) _plugins[catalogName] = instance;
    }

    public object? GetPlugin(string catalogName)
    {
        // Returns null for an unknown or empty name; callers cannot tell the two cases apart.
        if (string.IsNullOrEmpty(catalogName)) return null;
        lock (_lock) return _plugins.TryGetValue(catalogName, out var p) ? p : null;
    }
}
