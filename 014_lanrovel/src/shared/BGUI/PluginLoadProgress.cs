namespace lanrovel.shared.BGUI;

/// <summary>
/// The high-level stages the plugin manager goes through when loading (or
/// reloading) the plugin set. Reported via IPluginsMgr.OnLoadProgress.
/// </summary>
public enum PluginLoadStage
{
    /// <summary>
    /// Downloading + activating shared compile assets and standard plugin
    /// packages. Carries no per-item Index/Total/Name.
    /// </summary>
    CompilerBootstrap,

    /// <summary>
    /// Fetching and hosting the plugin set. When Total is 0 this stage is
    /// indeterminate; when Total > 0 it carries a per-plugin Index/Total/Name.
    /// </summary>
    PluginLoading,

    /// <summary>
    /// The terminal stage.
    /// </summary>
    Finalizing,

    /// <summary>The names PluginSetLoader reports: one per plugin loaded, then the final wiring.</summary>
    Loading = PluginLoading,
    Compiling = Finalizing,
}

/// <summary>
/// One progress event from the plugin-load pipeline: a stage plus, during
/// <see cref="PluginLoadStage.PluginLoading"/>, a 1-based running Index, the
/// Total (0 = indeterminate), and the human-readable plugin Name.
/// </summary>
public sealed record PluginLoadProgress(
    PluginLoadStage Stage,
    int Index = 0,
    int Total = 0,
    string Name = "");
