/*
 * Contract for preparing and restarting a rule engine. Callers initialize players and a restart
 * command, build the engine from plugin resources, and then restart it from commands, backlog
 * turns or stored turns.
 */
using lanrovel.plugins.models;

namespace lanrovel.shared.BGUI;

public interface IGameSetup
{
    void Initialize(string playerUid, List<Rule_Engine_Player> players, string initialRestartCommand);
    Task BuildRuleEngine(List<PluginResource> plugins, Dictionary<string, object>? gameOptions = null, IProgress<PluginLoadProgress>? progress = null);
    /// <summary>Per-move pacing for automatic manipulations.
    /// 0 = no delay, higher = slower.</summary>
    int ManipulationAnimationPacingMs { get => 0; set { } }
    bool QuietReplayRebuild { get; set; }
    void RestartRuleEngine(string loadedProjectCommand);
    void RestartRuleEngine(string loadedProjectCommand, List<IValidTurn> backlogTurns);
    void RestartRuleEngineFromTurns(string loadedProjectCommand, List<Rule_Engine_GameTurn> turns, bool quietReplay = false);
    /// <summary>
    /// By default this applies nothing and reports false.
    /// </summary>
    bool ApplyReplayTurns(List<Rule_Engine_GameTurn> turns) => false;
    Task RunAutoStartManipulations();
    void SetGameSeed(int seed);
    string InitialRestartCommand { get; }
}
