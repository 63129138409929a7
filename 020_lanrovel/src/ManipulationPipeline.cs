// IRuleEngine state-mutation pipeline (ADR-0085, monolith StaticRuleDlls \u00A72C
// split): the manipulation-command path couples the [ManipulationFunction]
// registry, the IManipulation instance list, the outbound submitter, the
// playback effect drain and the container state as one unit. Owns its own
// dependencies; reads the engine's GameSession + roster; mutates state via
// the registry/submitter and the auto-sort pass.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using Newtonsoft.Json;
using static WorkshopRuleEngine.StaticHelpers;
using lanrovel.plugins.interfaces;
using lanrovel.plugins.manipulators;
using lanrovel.plugins.models;
using lanrovel.plugins.ruleengine;
using lanrovel.shared.BGUI;

internal sealed class ManipulationPipeline
{
    private readonly IManipulationRegistry _registry;
    private readonly List<IManipulation> _manipulationList;
    private readonly PluginRoster _plugins;
    private readonly Func<GameSession> _session;
    private readonly BoardContextFactory _boardContexts;
    private readonly TurnSubmitter _submitter;
    private readonly IRuleEngineUpdates _adapter;
    private readonly IPlaybackEffects _effects;
    private readonly ISystemUtils _systemUtils;
    private readonly SeatRoster _seats;
    private readonly Func<int> _getPacing;
    private readonly Action<int> _setPacing;

    public ManipulationPipeline(IManipulationRegistry registry, List<IManipulation> manipulationList,
        PluginRoster plugins, Func<GameSession> session, BoardContextFactory boardContexts,
        TurnSubmitter submitter, IRuleEngineUpdates adapter, IPlaybackEffects effects,
        ISystemUtils systemUtils, SeatRoster seats, Func<int> getPacing, Action<int> setPacing)
    {
        _registry = registry ?? throw new ArgumentNullException(nameof(registry));
        _manipulationList = manipulationList ?? throw new ArgumentNullException(nameof(manipulationList));
        _plugins = plugins ?? throw new ArgumentNullException(nameof(plugins));
        _session = session ?? throw new ArgumentNullException(nameof(session));
        _boardContexts = boardContexts ?? throw new ArgumentNullException(nameof(boardContexts));
        _submitter = submitter ?? throw new ArgumentNullException(nameof(submitter));
        // A null adapter is accepted here, unlike every other dependency. It is used only on the
        // success path, for syncing and for the reorder moves.
        _adapter = adapter;
        _effects = effects ?? throw new ArgumentNullException(nameof(effects));
        _systemUtils = systemUtils ?? throw new ArgumentNullException(nameof(systemUtils));
        _seats = seats ?? throw new ArgumentNullException(nameof(seats));
        _getPacing = getPacing ?? throw new ArgumentNullException(nameof(getPacing));
        _setPacing = setPacing ?? throw new ArgumentNullException(nameof(setPacing));
    }

    private StateV2? State => _session()?.State;
    /// <summary>
    /// Callers use this where missing state must fail loudly. The snapshot and dispatch paths read
    /// State instead and treat null as "nothing to do".
    /// </summary>
    private StateV2 RequireState() => State ?? throw new InvalidOperationException("gameStateV2 is not initialized; call REng_GameState_Initialize first");
    private ICardLocationManagerV2 RequireCards() => _session()?.Cards ?? throw new InvalidOperationException("cardLocationManagerV2 is not initialized");
    private void Log(string message, int level = 3, [CallerMemberName] string memberName = "", [CallerFilePath] string filePath = "", [CallerLineNumber] int lineNumber = 0) => _systemUtils.LogConsolePrintWithCaller(message, level, memberName, filePath, lineNumber, _seats.MyLoggingName());

    #region Manipulation Commands

    // === MANIPULATION FUNCTION SYSTEM ===

    public async Task<bool> DoManipulationAsync(ManipulationCommand command)
    {
        try
        {
            Log($"Processing command: {command.FunctionUID}", 4);
            if (!IsManipulationCommand(command))
            {
                Log($"Invalid manipulation command: {command.FunctionUID}", 2);
                return false;
            }

            // ADR-0221: rule plugins may forbid a user-initiated flip (e.g. the
            // flip-guard constraint). A refused flip must never mutate, never
            // enter the game stream — the player is playing from known info.
            if (command.Context == "FLIP" || command.FunctionUID == "FLIP_CARD_HOLDER")
            {
                // The gate runs before any snapshot or execution. A refused flip returns false
                // here with no mutation, no auto-complete and no submit.
                if (!RunFlipGate(command))
                {
                    Log($"Flip refused by a rule plugin: {command.FunctionUID}", 3);
                    return false;
                }
            }

            // WR-209: snapshot per-container card counts before the op so we can
            // tell which containers actually lost/gained cards. AutoCompletePlugins
            // are then dispatched against the diff.
            Dictionary<string, int> cardCountsBefore = SnapshotCardCounts();
            // ADR-0221: flips change no card COUNT. Snapshot faces too so
            // OnCardFaceChanged fires with exactly the containers that moved.
            Dictionary<string, Dictionary<string, bool>> cardFacesBefore = SnapshotCardFaces();

            // Both snapshots must be taken before this call. Afterwards the cached state already
            // holds the result, and there would be nothing left to diff against.
            bool success = await ExecuteFunctionAsync(command);

            if (success)
            {
                Log($"[AutoSort] DoManipulation success, calling AutoSortAllHands", 3);
                // The sort runs before the auto-complete dispatches, so plugins see hands in their
                // sorted order. A reorder never changes a card count, so it cannot show up in the
                // count diff.
                AutoSortAllHands();

                // The count diff and the face diff are dispatched separately. A flip moves no
                // cards, so only the second dispatch sees it, and a pure move wakes only the
                // first.
                RunAutoCompleteAfterManipulation(cardCountsBefore);
                RunAutoCompleteAfterFaceChange(cardFacesBefore);
                // Record this only after the local move has run. ADR-0054 \u00A76:
                // on the spectator path TurnSubmitter appends the stream event,
                // which synchronously fires OnGameStreamEvent and bumps this
                // session epoch \u2014 so SyncGameState_v2 rebuilds from the now
                // state and dispatch() drops this call as superseded+mutating.
                _submitter.SubmitManipulation(command);
                // This sync comes after SubmitManipulation, so it reflects whatever the submit did
                // to the session state, including the auto-sort and auto-complete results.
                _adapter?.SyncGameState_v2(RequireState());


                Log($"Successfully executed {command.FunctionUID}", 4);
            }
            else
            {
                Log($"Failed to execute {command.FunctionUID}", 1);
            }

            return success;
        }
        catch (Exception ex)
        {
            // Every failure, including one from the registry, auto-sort or submit, is reported as
            // false. A true result means the whole success path completed.
            Log($"Exception processing command: {ex.Message}", 1);
            return false;
        }
    }

    private bool IsManipulationCommand(ManipulationCommand command)
    {
        // Check if function exists in registry
        if (!_registry.IsValidFunction(command.FunctionUID))
        {
            Log($"Unknown function UID: {command.FunctionUID}", 2);
            return false;
        }

        // Check if function is available in current context
        if (!_registry.ValidateContextForFunction(command.FunctionUID, command.Context))
        {
            Log($"Function {command.FunctionUID} not available in current context", 2);
            return false;
        }

        return true;
    }



    public async Task<bool> ExecuteFunctionAsync(ManipulationCommand command)
    {
        try
        {
            ManipulationFunction? function = _registry.GetFunction(command.FunctionUID);
            if (function == null)
            {
                Log($"Function not found: {command.FunctionUID}", 1);
                return false;
            }

            // Auto-populate PluginConfig from a currently-instantiated rule
            // plugin's *Options.DefaultJson(). Without this, commands submitted by
            // the UI (which doesn't know plugin internals) reach the plugin with
            // PluginConfig.Empty and the plugin falls to its hardcoded fallback —
            // silently ignoring user-configured ContainerIndexes etc.
            PluginConfig cfg = ResolveManipulationConfig(command.FunctionUID);
            // cfg is PluginConfig.Empty when no listed manipulation owns this UID or no
            // configuration is found.
            return await _registry.ExecuteFunction(command, cfg);
        }
        catch (Exception ex)
        {
            Log($"Exception executing function {command.FunctionUID}: {ex.Message}", 1);
            return false;
        }
    }

    /// <summary>
    /// The caller supplies the config, so ResolveManipulationConfig is skipped, along with the
    /// null-function check and the exception guard of the other overload.
    /// </summary>
    public Task<bool> ExecuteFunctionAsync(ManipulationCommand command, PluginConfig config) =>
        _registry.ExecuteFunction(command, config);

    /// Direct command execution helper (commands still return data synchronously)
    public async Task ExecuteDirectAsync(ManipulationCommand command)
    {
        // This always runs with PluginConfig.Empty and skips validation, the flip gate, auto-sort,
        // auto-complete and submit. The registry's result is discarded.
        await _registry.ExecuteFunction(command, PluginConfig.Empty);
    }

    public List<ManipulationFunction> GetAvailableFunctions(string context)
    {
        try
        {
            Log($"Getting available manipulations for context: {context}", 4);
            List<ManipulationFunction> functions = _registry.GetAvailableFunctions(context);
            Log($"Found {functions.Count} available functions", 4);
            return functions;
        }
        catch (Exception ex)
        {
            Log($"Exception getting available manipulations: {ex.Message}", 1);
            // On failure the caller gets an empty list instead of an exception.
            return new List<ManipulationFunction>();
        }
    }

    // === PUBLIC STATE \u2014 Part B of the GameStateUpdaterService spec ===

    /// <summary>
    /// Per-tick snapshot of every <c>IManipulation</c> plugin's
    /// <see cref="IManipulation.GetPublicStateJson"/> output. Returned as a
    /// dictionary keyed by the plugin instance type name with the trailing
    /// "Manipulation" stripped off (e.g. <c>"ThetaConjecture"</c>), so the
    /// GetStateHost \u2192 BGStateSnapShot dispatcher can match
    /// <c>ManipulationForPlugin</c> fields by binding name.
    /// </summary>
    /// <remarks>
    /// WR-194 v8-parity rote-name shorthand. Lets players say
    /// \u201Cplay the last card\u201D instead of \u201Cplay \u03B8-5\u201D even when
    /// the manipulation hasn't fired yet and the manipulation's
    /// <c>GetPublicStateJson</c> hasn't populated <c>LastUsed[i]</c>
    /// for this tick. Lives on <c>ManipulationPipeline</c> rather than
    /// <c>RuleEngineImpl</c> because this method
    /// only needs the in-memory list + the per-call context filter.
    ///
    /// Per the user's design call (\u201Cthe play-card RE retains the
    /// reference to the shorthand of the last card\u201D), the shorthand
    /// is per-context: a manipulation whose
    /// <c>AcceptedContexts</c> doesn't include the requested context
    /// is skipped. Callers that don't filter pass <c>null</c> and
    /// get every plugin's state.
    /// </remarks>
    public Dictionary<string, string> GetPluginPublicStates() => GetPluginPublicStates(null);

    public Dictionary<string, string> GetPluginPublicStates(string? context)
    {
        Dictionary<string, string> result = new();
        foreach (IManipulation plugin in _manipulationList)
        {
            // Null entries in the shared list are skipped rather than treated as an error.
            if (plugin is null) continue;

            try
            {
                // WR-194 v8 \u2014 filter by context. Skip plugins that don't
                // advertise this context in any of their functions' AcceptedContexts.
                if (context is not null)
                {
                    // A plugin whose functions all have null AcceptedContexts never matches a
                    // non-null context.
                    bool accepts = plugin.GetFunctions().Any(f =>
                        f.AcceptedContexts?.Contains(context) ?? false);
                    if (!accepts) continue;
                }

                string json = plugin.GetPublicStateJson();
                // Plugins with no public state are left out entirely, so callers cannot tell "no
                // state" apart from "filtered out".
                if (string.IsNullOrEmpty(json)) continue;

                string typeName = plugin.GetType().Name;
                // For example, "ThetaConjectureManipulation" becomes "ThetaConjecture". A later
                // plugin with the same stripped name overwrites an earlier one.
                if (typeName.EndsWith("Manipulation"))
                    typeName = typeName.Substring(0, typeName.Length - "Manipulation".Length);

                result[typeName] = json;
            }
            catch (Exception ex)
            {
                // A throwing plugin is only logged. The other plugins still contribute to the
                // result.
                Log($"[PluginPublicState] {plugin.GetType().Name}.GetPublicStateJson threw: {ex.Message}", 2);
            }
        }
        return result;
    }



    /// <summary>
    /// Builds a PluginConfig for a manipulation by finding the plugin that owns
    /// the function and delegating to <see cref="BuildAutoStartConfig"/>.
    /// Returns <see cref="PluginConfig.Empty"/> when no plugin owns it.
    /// </summary>
    private PluginConfig ResolveManipulationConfig(string functionUID)
    {
        foreach (IManipulation manip in _manipulationList)
        {
            if (manip is null) continue;
            List<ManipulationFunction>? functions = manip.GetFunctions();
            if (functions is null) continue;

            // The first manipulation in list order that exposes this UID supplies the config, even
            // if a later one exposes it too.
            if (functions.Any(f => f.UID == functionUID))
            {
                return BuildAutoStartConfig(manip);
            }
        }
        return PluginConfig.Empty;
    }


    /// <summary>
    /// WR-331 \u2014 Build target config for a draw/take op against <paramref name="m"/>.
    /// Two seed sources, in priority order:
    /// <list type="number">
    /// <item>
    /// <description>
    /// A <c>ConstraintRule</c> hosting this plugin with a non-empty
    /// <see cref="PluginConfig"/> wins. The per-ContainerRule seeds are
    /// how a PDD authors explicit <c>ContainerIndexes</c> arrays for
    /// each per-target-storage manipulation instance. Match is by
    /// plugin name (with <see cref="PluginKey.ToKey"/> normalization).
    /// </description>
    /// </item>
    /// <item>
    /// <description>
    /// Fall back to the per-container
    /// <c>pluginConfig:{pluginName}:*</c> Props entries.
    /// Surfaces operator-authored overrides for plugins that haven't
    /// been promoted to per-rule seeds yet.
    /// </description>
    /// </item>
    /// </list>
    /// When neither matches, returns
    /// <see cref="PluginConfig.Empty"/> so the plugin falls through to
    /// its hardcoded default.
    /// </summary>
    public PluginConfig BuildAutoStartConfig(IManipulation m)
    {
        List<ManipulationFunction>? functions = m.GetFunctions();
        // The plugin name is taken from the first function only. A plugin with no functions, or
        // with a null name, gets PluginConfig.Empty.
        string pluginName = functions is { Count: > 0 }
            ? functions[0].PluginName ?? ""
            : "";

        StateV2? state = State;
        if (string.IsNullOrEmpty(pluginName) || state?.Containers is null)
            return PluginConfig.Empty;

        string normalized = PluginKey.ToKey(pluginName);

        // ── Tier 1: ConstraintRule.PluginConfig ──
        // Walk every ConstraintRule-hosting container in the state. When a
        // rule's PluginInstanceName matches this plugin, use the paired
        // PluginConfig. Multiple rules could in principle match; the
        // first one with a non-empty Config wins, with empty-Config rules
        // deferred until either an empty match is all that exists OR a
        // non-empty match shows up later in the walk.
        PluginConfig? firstNonEmpty = null;
        PluginConfig? firstEmpty = null;
        foreach (ContainerDto container in state.Containers)
        {
            if (container?.Props is null) continue;
            if (!container.Props.ContainsKey("RuleInstances")) continue;

            foreach ((string ruleName, PluginConfig ruleConfig) in
                     ConstraintInstancesFor(container))
            {
                // Rule names are compared after PluginKey.ToKey normalisation, so differences in
                // spelling form still match.
                if (PluginKey.ToKey(ruleName) != normalized) continue;

                if (ruleConfig.Config.Count > 0)
                {
                    firstNonEmpty = ruleConfig;
                    // The first non-empty rule config ends both loops. Later containers are never
                    // examined once one is found.
                    break;
                }
                // An empty match only records that a rule exists. It never holds a real config,
                // and it yields to both a non-empty rule config and any container-driven result.
                firstEmpty ??= PluginConfig.Empty;
            }
            if (firstNonEmpty is not null) break;
        }
        if (firstNonEmpty is not null) return firstNonEmpty;

        // ── Tier 2: pluginConfig:{pluginName}:* per-container Prop ──
        // Container-driven Props fallback. The SettingsPanel "Plugin
        // Constraints" picker writes container Props of the form
        // pluginConfig:{pluginName}:{Key} = {value}. Walk every container
        // whose EnabledPlugins list contains this plugin instance, look
        // up any matching pluginConfig:* keys, and assemble a per-plugin
        // PluginConfig from those values. Values are stored as raw
        // strings (the pluginConfig editor preserves leading/trailing
        // whitespace exactly so storyteller strings and JSON round-trip
        // losslessly). Downstream plugins parse the raw value themselves
        // (e.g. JSON.parse for ContainerIndexConfig, split for
        // comma-separated CSV lists).
        string containerDrivenPrefix = $"pluginConfig:{pluginName}:";
        PluginConfig? firstContainerDriven = null;
        foreach (ContainerDto container in state.Containers)
        {
            if (container?.Props is null) continue;
            if (!container.Props.TryGetValue("EnabledPlugins", out string? enabledJson)
                || string.IsNullOrEmpty(enabledJson))
            {
                continue;
            }

            // Match port-UI's `isRuleEnabledForContainer` by
            // canonicalised name.
            if (!EnabledPluginsContain(enabledJson, pluginName)) continue;

            // Collect every pluginConfig:{pluginName}:* key on this
            // container. The plugin is responsible for parsing the
            // stripped value Object itself.
            Dictionary<string, object?> values = new();
            foreach (KeyValuePair<string, string> probeKv in container.Props)
            {
                if (!probeKv.Key.StartsWith(containerDrivenPrefix)) continue;
                // Only the part of the key after the prefix is kept, so
                // "pluginConfig:X:ContainerIndexes" becomes "ContainerIndexes". The value stays as
                // the raw string.
                values[probeKv.Key.Substring(containerDrivenPrefix.Length)] = probeKv.Value;
            }

            // A container-driven config with values is returned at once. This can only happen when
            // no non-empty rule config was found, because in that case Tier 1 would have returned
            // first.
            if (values.Count > 0)
            {
                return new PluginConfig(values);
            }
            firstContainerDriven ??= PluginConfig.Empty;
        }

        // Priority order: a non-empty rule config first, then a placeholder from any match, then
        // Empty. All the placeholders are Empty, so the chain ends in Empty whenever nothing held
        // values.
        return firstContainerDriven ?? firstEmpty ?? PluginConfig.Empty;
    }

	#endregion

    #region Auto Complete / Auto Sort

    internal static bool EnabledPluginsContain(string enabledPluginsJson, string pluginName, bool normalizeEntries = true)
    {
        static string Norm(string v)
        {
            StringBuilder sb = new StringBuilder(v.Length);
            foreach (char ch in v)
                if (char.IsLetterOrDigit(ch)) sb.Append(char.ToLowerInvariant(ch));
            return sb.ToString();
        }

        try
        {
            List<string>? names = JsonConvert.DeserializeObject<List<string>>(enabledPluginsJson);
            if (names == null) return false;
            string probe = normalizeEntries ? Norm(pluginName) : pluginName;
            foreach (string n in names)
            {
                if (n == null) continue;
                string cmp = normalizeEntries ? Norm(n) : n;
                if (cmp == probe)
                    return true;
            }
            return false;
        }
        catch
        {
            // If the JSON cannot be parsed, this falls back to a raw substring check. A name that
            // appears inside a longer entry will also match.
            return enabledPluginsJson.Contains(pluginName);
        }
    }

    /// <summary>
    /// Snapshot per-container card counts from the cached state. Used by the
    /// playfield-manipulation AutoComplete dispatcher to diff before/after a
    /// successful DoManipulation. Returns an empty map when no state is cached.
    /// </summary>
    public Dictionary<string, int> SnapshotCardCounts()
    {
        Dictionary<string, int> result = new();
        StateV2? state = State;
        if (state?.Containers == null) return result;

        foreach (ContainerDto container in state.Containers)
        {
            // Containers with no id cannot be diffed later, so they are left out of the map.
            if (string.IsNullOrEmpty(container.ContainerId)) continue;
            result[container.ContainerId] = container.Cards?.Count ?? 0;
        }
        return result;
    }

    /// <summary>
    /// ADR-0221: snapshot per-container per-card FACE state (cardGuid \u2192
    /// isFaceUp) from the cached state. Mirror of
    /// <see cref="SnapshotCardCounts"/> for the flip-replication path:
    /// taken before a successful DoManipulation, diffed after, so
    /// OnCardFaceChanged fires with exactly the containers whose faces
    /// actually changed (e.g. a FLIP_CARD_HOLDER op that the rule did not
    /// block). Returns an empty map when no state is cached.
    /// </summary>
    public Dictionary<string, Dictionary<string, bool>> SnapshotCardFaces()
    {
        Dictionary<string, Dictionary<string, bool>> result = new();
        StateV2? state = State;
        if (state?.Containers == null) return result;

        foreach (ContainerDto container in state.Containers)
        {
            // A container with null Cards is left out. The face diff then skips it, because it has
            // no entry in the map.
            if (string.IsNullOrEmpty(container.ContainerId) || container.Cards == null) continue;
            Dictionary<string, bool> faces = new(container.Cards.Count);
            foreach (Card card in container.Cards)
            {
                if (string.IsNullOrEmpty(card.CardGuid)) continue;
                faces[card.CardGuid] = card.IsFaceUp;
            }
            result[container.ContainerId] = faces;
        }
        return result;
    }

    /// <summary>
    /// Dispatch <see cref="IAutoComplete.OnManipulationCompleted"/> to every loaded
    /// <c>ITypedRuleFactory&lt;IAutoComplete&gt;</c>. Each plugin closes over whatever infra
    /// it captured at construction time; we just supply the current BoardContextForMove and the
    /// list of containers whose card counts changed. Plugin results are executed in turn.
    ///
    /// LocalOnly steps are skipped per existing executor semantics. Non-LocalOnly plugins
    /// are responsible for posting their own ops to ISendGameStreamEvent state and to log
    /// the NotificationEvent.contents that samples expect.
    /// </summary>
    public void RunAutoCompleteAfterManipulation(Dictionary<string, int> cardCountsBefore)
    {
        if (_plugins.AutoComplete == null || _plugins.AutoComplete.Count == 0) return;
        StateV2? state = State;
        if (state?.Containers == null) return;

        List<ContainerDto> changed = new();
        foreach (ContainerDto container in state.Containers)
        {
            if (string.IsNullOrEmpty(container.ContainerId)) continue;
            // A container missing from the snapshot counts as 0 before. A new non-empty container
            // therefore shows up as changed.
            int before = cardCountsBefore.TryGetValue(container.ContainerId, out int b) ? b : 0;
            int after  = container.Cards?.Count ?? 0;
            // Only the net count is compared. A move that takes one card out and puts one card in
            // within the same container is not seen here.
            if (before != after) changed.Add(container);
        }

        if (changed.Count == 0) return;

        BoardContextForMove context = _boardContexts.Create();

        // Plugins only \u2014 these fire after each play-card manipulation. The public
        // AutoCompletePlugins surface is dispatched separately from ProcessMove.
        foreach (ITypedRuleFactory<IAutoComplete> factory in _plugins.PlayfieldAutoComplete)
        {
            try
            {
                // A fresh instance is created for every dispatch with an empty config, so no
                // plugin state carries over from one call to the next.
                IAutoComplete instance = factory.CreateInstance(PluginConfig.Empty);
                AutoCompleteResult? result = instance.OnManipulationCompleted(context, changed);
                if (result != null && result.HasEffects)
                {
                    Log($"[AutoComplete] {factory.Name}.OnManipulationCompleted returned {result.Steps.Count} steps");
                    // If any step is a delay, the whole result is sent through the playback stream
                    // with delays applied. Otherwise the steps run locally at once.
                    if (result.Steps.Any(s => s.Type == "delay"))
                    {
                        _effects.SendPlaybackStream(_effects.ExecuteAutoCompleteEffects(result, latchDivergenceOnFailure: true));
                    }
                    else
                    {
                        _effects.ExecuteLocalPlaybackStream(result.Steps);
                    }
                }
            }
            catch (Exception ex)
            {
                // A failing plugin is logged and skipped. The remaining factories still run.
                Log($"[AutoComplete] {factory.Name}.OnManipulationCompleted error: {ex.Message}", 2);
            }
        }
    }

    /// <summary>
    /// ADR-0221: dispatch <see cref="IAutoComplete.OnCardFaceChanged"/> after a
    /// manipulation that flipped at least one card's face.
    /// Mirrors <see cref="RunAutoCompleteAfterManipulation"/>;
    /// the two are separate dispatches on purpose (plugins may ignore either
    /// half; a count change wakes only the first, a pure face change only
    /// the second). <paramref name="facesBefore"/> is the
    /// <see cref="SnapshotCardFaces"/> capture taken before the op ran.
    /// </summary>
    public void RunAutoCompleteAfterFaceChange(Dictionary<string, Dictionary<string, bool>> facesBefore)
    {
        if (facesBefore == null || facesBefore.Count == 0) return;
        if (_plugins.AutoComplete == null || _plugins.AutoComplete.Count == 0) return;
        StateV2? state = State;
        if (state?.Containers == null) return;

        List<ContainerDto> changed = new();
        foreach (ContainerDto container in state.Containers)
        {
            if (string.IsNullOrEmpty(container.ContainerId) || container.Cards == null) continue;
            // Only cards present in the snapshot are compared. New arrivals, and piles that did
            // not exist before, never count as face changes.
            if (!facesBefore.TryGetValue(container.ContainerId, out Dictionary<string, bool>? facesOfPile)) continue;
            foreach (Card card in container.Cards)
            {
                if (!string.IsNullOrEmpty(card.CardGuid) &&
                    facesOfPile.TryGetValue(card.CardGuid, out bool wasFaceUp) &&
                    wasFaceUp != card.IsFaceUp)
                {
                    changed.Add(container);
                    // One flipped card is enough to mark the pile. It is added at most once.
                    break;
                }
            }
        }

        if (changed.Count == 0) return;

        BoardContextForMove context = _boardContexts.Create();

        foreach (ITypedRuleFactory<IAutoComplete> factory in _plugins.PlayfieldAutoComplete)
        {
            try
            {
                IAutoComplete instance = factory.CreateInstance(PluginConfig.Empty);
                AutoCompleteResult? result = instance.OnCardFaceChanged(context, changed);
                if (result != null && result.HasEffects)
                {
                    Log($"[AutoComplete] {factory.Name}.OnCardFaceChanged returned {result.Steps.Count} steps");
                    if (result.Steps.Any(s => s.Type == "delay"))
                        _effects.SendPlaybackStream(_effects.ExecuteAutoCompleteEffects(result, latchDivergenceOnFailure: true));
                    else
                        _effects.ExecuteLocalPlaybackStream(result.Steps);
                }
            }
            catch (Exception ex)
            {
                Log($"[AutoComplete] {factory.Name}.OnCardFaceChanged error: {ex.Message}", 2);
            }
        }
    }

    /// <summary>
    /// ADR-0221 (feature flip-guard): flip out-queue gate. Dispatches
    /// <see cref="IAutoComplete.OnCardFlipRequested"/> to every playfield
    /// factory \u2014 deliberately SEPARATE from the per-manipulation
    /// dispatch in <see cref="RunAutoCompleteAfterManipulation"/> so the
    /// full AllowedContexts of the plugins involved are unchanged. A
    /// plugin result that is LocalOnly FORBIDS the flip: its steps are
    /// collected and replayed locally (notification, no mutation, no diff),
    /// and the caller never enters the game stream. Without a LocalOnly
    /// result the flip proceeds exactly as before (existing downstream
    /// plugins, e.g. Theta, still return null from this hook).
    /// </summary>
    /// <returns>True to proceed with the flip; false when a constraint ate it.</returns>
    private bool RunFlipGate(ManipulationCommand command)
    {
        // If no plugins are loaded or there is no state, the gate lets the flip through. The gate
        // can only refuse; it never blocks for lack of data.
        if (_plugins.AutoComplete == null || _plugins.AutoComplete.Count == 0) return true;
        if (_plugins.PlayfieldAutoComplete.Count == 0) return true;
        if (State?.Containers == null) return true;

        if (command.Parameters is not FlipCardParameters flip)
        {
            // Shouldn't happen \u2014 both flip commands carry CardLocation.
            Log($"[FlipGate] {command.FunctionUID}: no FlipCardParameters \u2014 gate skipped", 4);
            return true;
        }

        List<Card>? pileOfCard = RequireCards().GetPileByAddress(
            flip.targetContainerIndex, flip.targetGroupIndex, flip.targetSequenceIndex);
        // An address that cannot be resolved, or an empty pile, is also let through. Whether that
        // is valid is left to the manipulation itself.
        if (pileOfCard == null || pileOfCard.Count == 0)
        {
            return true;
        }

        // Top card = the face state AFTER the flip: up iff the current top
        // was face-down. FlipCardHolderManipulation toggles the last card.
        int requestedCardIndex = pileOfCard.Count - 1;
        Card topCard = pileOfCard[requestedCardIndex];
        // Plugins get a copy of the card, so they cannot change its face through this reference.
        // OtherAttributes is still shared with the real card.
        Card card = new Card
        {
            IsFaceUp = topCard.IsFaceUp,
            IsMovable = topCard.IsMovable,
            CardGuid = topCard.CardGuid,
            DisplayName = topCard.DisplayName,
            OtherAttributes = topCard.OtherAttributes
        };
        CardLocation cardLocation = new CardLocation
        {
            ComponentType = 1,
            ContainerIndex = flip.targetContainerIndex,
            GroupIndex = flip.targetGroupIndex,
            SequenceIndex = flip.targetSequenceIndex,
            CardIndex = requestedCardIndex
        };

        BoardContextForMove context = _boardContexts.Create();
        AutoCompleteResult aggregate = new AutoCompleteResult { LocalOnly = true };
        bool refused = false;
        foreach (ITypedRuleFactory<IAutoComplete> factory in _plugins.PlayfieldAutoComplete)
        {
            try
            {
                IAutoComplete instance = factory.CreateInstance(PluginConfig.Empty);
                AutoCompleteResult? result = instance.OnCardFlipRequested(
                    context, cardLocation, card, !card.IsFaceUp);
                if (result is null) continue;
                // Any single LocalOnly result refuses the flip. The loop keeps going so the steps
                // from every refusing plugin end up in the replay.
                if (result.LocalOnly)
                {
                    refused = true;
                    aggregate.Steps.AddRange(result.Steps);
                    Log($"[FlipGate] {factory.Name} REFUSED the flip of {card.CardGuid} at " +
                        $"({flip.targetContainerIndex},{flip.targetGroupIndex},{flip.targetSequenceIndex})");
                }
                else if (result.HasEffects)
                {
                    // Non-LocalOnly from the flip hook would not be replayed (the
                    // caller never enters the stream). Warn so an author knows to
                    // put replicated effects in OnCardFaceChanged instead.
                    Log($"[FlipGate] {factory.Name} returned {result.Steps.Count} non-LocalOnly " +
                        $"steps from OnCardFlipRequested \u2014 ignored (put replicated effects in OnCardFaceChanged)", 2);
                }
            }
            catch (Exception ex)
            {
                Log($"[FlipGate] {factory.Name}.OnCardFlipRequested error: {ex.Message}", 2);
            }
        }

        // If nothing refused, the flip proceeds, and any steps the plugins returned are not
        // replayed.
        if (!refused) return true;

        // Replay the collected plugin steps locally. The aggregate is
        // LocalOnly and the caller refuses before submitting \u2014 so
        // nothing propagates.
        if (aggregate.Steps.Count > 0)
            _effects.SendPlaybackStream(_effects.ExecuteAutoCompleteEffects(aggregate, latchDivergenceOnFailure: false));
        return false;
    }

    /// <summary>
    /// Deterministic post-move sort pass. For every container with more than one card
    /// whose EnabledPlugins list includes an ISortHand plugin, run SortHand and, if the
    /// ordering changed, replace the cards and MoveCard(ReorderCards) into the same container.
    /// <para>
    /// A server patch conflict or a client-side drag-reorder could leave a pile out of
    /// sort order with no engine-side enforcement. This is the enforcement: an ISortHand
    /// plugin attached to a container is invoked after EVERY successful manipulation.
    /// </para>
    /// </summary>
    public void AutoSortAllHands()
    {
        StateV2? state = State;
        if (state?.Containers == null) return;

        foreach (ContainerDto container in state.Containers)
        {
            // A pile with zero or one card cannot be out of order, so it is never sorted or sent.
            if (container.Cards == null || container.Cards.Count <= 1) continue;

            string? enabledPluginsStr = null;
            bool hasProps = container.Props != null && container.Props.TryGetValue("EnabledPlugins", out enabledPluginsStr);
            Log($"[AutoSort] Container {container.ContainerId}: cards={container.Cards.Count}, hasProps={hasProps}, enabledPlugins={enabledPluginsStr ?? "(none)"}");

            if (container.Props is not null && container.Props.TryGetValue("EnabledPlugins", out string? enabledJson))
            {
                ITypedRuleFactory<ISortHand>? match = null;

                foreach (ITypedRuleFactory<ISortHand> sortHand in _plugins.SortHand)
                {
                    // Exact-name match against the container's EnabledPlugins
                    // list (raw `Contains` only when the list isn't valid JSON).
                    if (EnabledPluginsContain(enabledJson, sortHand.Name, false))
                    {
                        match = sortHand;
                        break;
                    }
                }

                // Only the first SortHand factory whose name appears in EnabledPlugins is used.
                // Names are compared exactly here (normalizeEntries false), unlike the
                // letter-and-digit normalisation BuildAutoStartConfig uses.
                if (match != null)
                {
                    Log($"[AutoSort] FOUND '{match.Name}' on {container.ContainerId}, sorting...");
                    List<Card> sorted = match.CreateInstance(PluginConfig.Empty).SortHand(container.Cards);

                    bool orderChanged = false;
                    // Any difference in CardGuid at any index counts as a change. This assumes
                    // SortHand returns a list at least as long as the input, because the loop
                    // indexes sorted by the original count.
                    for (int i = 0; i < container.Cards.Count; i++)
                    {
                        if (container.Cards[i].CardGuid != sorted[i].CardGuid)
                        {
                            orderChanged = true;
                            break;
                        }
                    }

                    if (!orderChanged)
                    {
                        Log($"[AutoSort] {container.ContainerId} already sorted, skipping");
                        continue;
                    }

                    // The list is refilled in place rather than replaced, so anything already
                    // holding container.Cards sees the sorted order.
                    container.Cards.Clear();
                    container.Cards.AddRange(sorted);
                    // The sort changes session state outside the registry, so it is recorded as a
                    // mutation before the ReorderCards move is sent.
                    _session()?.NoteStateMutation();

                    Log($"[AutoSort] Sorted {container.ContainerId}: {string.Join(",", sorted.Select(c => CardIdentity.RankOf(c)))}");

                    // Source and Destination share one address, which makes this a reorder within
                    // the same pile. ContainerIndex comes from Address.SiteIndex.
                    CardLocation address = new CardLocation
                    {
                        ComponentType = container.Address.ComponentType,
                        ContainerIndex = container.Address.SiteIndex,
                        GroupIndex = container.Address.GroupIndex,
                        SequenceIndex = container.Address.SequenceIndex
                    };

                    Move move = new Move
                    {
                        MoveType = MoveTypes.ReorderCards,
                        Cards = sorted,
                        Source = address,
                        Destination = address
                    };
                    bool ok = _adapter?.MoveCard(move) ?? false;
                    Log($"[AutoSort] MoveCard(ReorderCards) for {container.ContainerId}: result={ok}, addr=({address.ComponentType},{address.ContainerIndex},{address.GroupIndex},{address.SequenceIndex})");
                }
            }
        }
    }

    #endregion

    #region Pacing

    /// <summary>
    /// The EFFECTIVE WR-217 hold in ms the engine stamps on every
    /// CLIENT-AUTHORED stream event. A manipulation's `delay`
    /// step rows are PER-STEP overrides of this same pacing — writers
    /// substitute it for their own client-side holds (inbound/control
    /// applies after the castable apply in FIFO order = LIFO render:
    /// they win). Exposed for stream writers
    /// (<see cref="ADR0227ManipulationAdapter"/>) and probes.
    /// </summary>
    public int CurrentPacingMs => _getPacing();

    /// <summary>
    /// WR-120: turn OFF the client-authored WR-217 pacing hold for a
    /// scoped synchronous batch, restoring the prior value on dispose.
    /// Clones/tests fire a manipulation every millisecond (rapid-fire
    /// verification); paced playback would stretch to hours and blow the
    /// caller's timeout. engine.InitializeGame constructs ScriptRunner
    /// with isNewGame:=true so REng_Run flips pacing to 0 for the real
    /// engine; this covers the in-process/TEST harness path. Production
    /// clients play back at the synced real time. The authored toasts
    /// still emit. Pacing is a client affordance, not authored (WR-106/120).
    /// </summary>
    public IDisposable FullSpeedScope()
    {
        // The value saved is whatever the pacing is when the scope is entered. Nested scopes
        // therefore restore in reverse order, ending with the outer value.
        int saved = _getPacing();
        _setPacing(0);
        return new RestorePacing(_setPacing, saved);
    }

    private sealed class RestorePacing : IDisposable
    {
        private readonly Action<int> _set;
        private readonly int _saved;
        private bool _done;
        public RestorePacing(Action<int> set, int saved) { _set = set; _saved = saved; }
        public void Dispose()
        {
            // Disposing a second time does nothing, so an old saved value cannot overwrite pacing
            // that was set later.
            if (_done) return;
            _done = true;
            _set(_saved);
        }
    }
    #endregion
}
