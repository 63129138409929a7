namespace DORROVAN.Shared.Data;
using lanrovel.shared.BGUI;

/// <summary>
/// Replaces locally bundled built-in sources with the server-provided copies.
/// A missing track-capacity or FeltRules source is a hard failure; GenericSetup
/// keeps the bundled copy when the server's copy cannot be read.
/// </summary>
public static class LiveBuiltinPluginOverlay
{
    private const string EnforceMaxCards = "Enforce Max Cards";
    private const string GenericSetup = "GenericSetup";

    public static async Task<(List<CompiledPluginSpec> Plugins,
                              List<PluginOverlayNote> Notes)>
        ApplyAsync(
            IReadOnlyList<CompiledComponent> components,
            IReadOnlyList<CompiledPluginSpec> plugins,
            Func<string, Task<IReadOnlyDictionary<string, string>>> liveSource)
    {
        ArgumentNullException.ThrowIfNull(liveSource);
        // Works on a copy so the caller's plugin list is never modified.
        var result = plugins.ToList();
        var notes = new List<PluginOverlayNote>();

        // Converts a throwing live source into null plus a LiveSourceUnreadable note, so only
        // GenericSetup lookups can degrade instead of failing.
        async Task<IReadOnlyDictionary<string, string>> fetch(string name)
        {
            try
            {
                return await liveSource(name);
            }
            catch (Exception ex)
            {
                notes.Add(new PluginOverlayNote(
                    PluginOverlayNoteKind.LiveSourceUnreadable, name,
                    ex.GetType().Name + ": " + ex.Message));
                return null;
            }
        }

        // Existing live plugin types in the model state are authoritative.
        // Only an absent dependency is overlaid to avoid overwriting a
        // server-disabled behavior with the client-side builtin source.
        if (components.Any(c =>
            c.Properties.ContainsKey("score-track")
            && c.Properties.TryGetValue("RuleInstances", out var ri)
            && ri.Contains("\"track-capacity\"", StringComparison.Ordinal))
            && !result.Any(p => PluginKey.ToKey(p.Name) ==
                                PluginKey.ToKey(EnforceMaxCards)))
        {
            // Unlike fetch, this call is not wrapped, so an exception from liveSource propagates
            // and aborts the whole overlay.
            var src = await liveSource(EnforceMaxCards);
            if (src == null || src.Count == 0)
            {
                throw new InvalidOperationException(
                    $"Track capacity constraint source is unavailable.");
            }
            result.Add(new CompiledPluginSpec(EnforceMaxCards, src));
        }

        if (components.Any(c =>
            c.Properties.Keys.Any(k =>
                k.StartsWith("pluginConfig:FeltRules:", StringComparison.Ordinal))))
        {
            var live = await liveSource("FeltRules");
            if (live == null || live.Count == 0)
                throw new InvalidOperationException(
                    "The FeltRules builtin source is unavailable.");
            // Drops all three Felt entries first so each appears exactly once, whether or not the
            // incoming list already held them.
            result.RemoveAll(p => PluginKey.ToKey(p.Name) ==
                PluginKey.ToKey("FeltRules") || PluginKey.ToKey(p.Name) ==
                PluginKey.ToKey("FeltMoveTriggers")
                || PluginKey.ToKey(p.Name) ==
                PluginKey.ToKey("FeltTurnGate"));
            result.Add(new CompiledPluginSpec("FeltRules", live));
            // Move triggers use the same source as FeltRules.
            result.Add(new CompiledPluginSpec("FeltMoveTriggers", live));
            // The turn lock is only added when the game enables it.
            if (components.Any(c => SetupCompiler.EnablesPlugin(
                c.Properties, "FeltTurnGate")))
                result.Add(new CompiledPluginSpec("FeltTurnGate", live));
        }

        // Prefer the server's copy of GenericSetup over the bundled snapshot.
        // When the server's copy cannot be read, fetch gets null and the
        // snapshot is kept.
        if (components.Any(c =>
            c.Properties.ContainsKey("pluginConfig:GenericSetup:program")))
        {
            if (!result.Any(p => IsGenericSetup(p.Name)))
            {
                var live = await fetch(GenericSetup);
                if (live != null)
                {
                    result.Add(new CompiledPluginSpec(GenericSetup, live));
                    notes.Add(new PluginOverlayNote(
                        PluginOverlayNoteKind.GenericSetupBakeMissing,
                        GenericSetup));
                }
                else if (!notes.Any(n => n.Kind ==
                    PluginOverlayNoteKind.LiveSourceUnreadable))
                {
                    notes.Add(new PluginOverlayNote(
                        PluginOverlayNoteKind.GenericSetupUnavailable,
                        GenericSetup));
                }
                // Returning here skips the replacement loop below, which would otherwise fetch the
                // same source a second time for the entry just added.
                return (result, notes);
            }
        }

        // Every entry whose key matches GenericSetup is replaced, and each match triggers its own
        // fetch.
        for (var i = 0; i < result.Count; i++)
        {
            if (!IsGenericSetup(result[i].Name)) continue;
            var live = await fetch(GenericSetup);
            // An empty dictionary is treated like an unreadable source, leaving the bundled entry
            // at that index unchanged.
            if (live != null && live.Count > 0)
                result[i] = new CompiledPluginSpec(result[i].Name, live);
        }

        return (result, notes);
    }

    /// <summary>
    /// Compares normalized keys so spelling variants accepted by PluginKey.ToKey still match.
    /// </summary>
    internal static bool IsGenericSetup(string name) =>
        PluginKey.ToKey(name) == PluginKey.ToKey(GenericSetup);
}
