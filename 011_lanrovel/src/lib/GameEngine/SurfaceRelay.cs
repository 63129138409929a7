using System;
using System.Collections.Generic;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using lanrovel.plugins.models;
using lanrovel.shared.BGUI;

namespace lanrovel.lib.GameEngine;

/// <summary>
/// Wired into the build relay in place of the real surface (fast rebuild path). A resurrection
/// rebuild's relay replays the table's full turn history, and replaying a spectator's move or a
/// launch order AT A RANDOM INSTANT puts it inside the gap dances its original observers never
/// saw. Quiet mode is the complete answer:
/// every visual and observer notification is dropped until QuietRebuild fast-forwards the relay to
/// the rejoined live seam and re-enables the surface — one atomic think-time step, one ForceUpdate.
/// (A per-step guard could never be enough: a delayed plugin or a doomed step holding the gap across
/// a whole step would re-expose mid-rebuild work.) Logic stays REAL while quiet: the pipeline must still apply
/// turns, resolve crashes, honor next-state and termination, and the stored-dispose cycles must tear
/// down the wrapper after every step exactly as on a cold replay.
/// </summary>
internal sealed class SurfaceRelay : IGameSurface
{
    private readonly ILogger _logger;

    public SurfaceRelay(ILogger logger)
    {
        _logger = logger;
    }

    /// <summary>
    /// When this is null, every forwarding call does nothing and queries return empty lists or 0.
    /// </summary>
    public IGameSurface? Surface { get; set; }
    public bool Quiet { get; set; }

    public List<DorrovanComponentInfo> GetDorrovanComponentsInfo() => Surface?.GetDorrovanComponentsInfo() ?? new();
    public List<DeckInfo> GetDecksInformation() => Surface?.GetDecksInformation() ?? new();
    /// <summary>
    /// Queries always pass through even in quiet mode, because the rebuild logic needs real
    /// answers.
    /// </summary>
    public int GetNumLandingPads(int siteIndex, int groupIndex) => Surface?.GetNumLandingPads(siteIndex, groupIndex) ?? 0;
    public int GetNextRandomNumber() => Surface?.GetNextRandomNumber() ?? 0;
    public void ResetSeed(int seed) => Surface?.ResetSeed(seed);
    public void SyncGameState(StateV2 currentState) { if (!Quiet) Surface?.SyncGameState(currentState); }
    public void UpdateScene(StateV2 state) { if (!Quiet) Surface?.UpdateScene(state); }
    public void DebugScene(StateV2 state) => Surface?.DebugScene(state);
    public void ResetGameToInitialState(StateV2 originalState) { if (!Quiet) Surface?.ResetGameToInitialState(originalState); }
    public void UpdateCardState(Card card, ContainerAddress containerAddress) { if (!Quiet) Surface?.UpdateCardState(card, containerAddress); }
    /// <summary>
    /// In quiet mode the move is reported as succeeded without reaching the surface, so the
    /// pipeline keeps going.
    /// </summary>
    public bool MoveCard(Move move) { return Quiet || (Surface?.MoveCard(move) ?? false); }

    public void UpdateUIState(UIUpdate update)
    {
        // Null updates are dropped in both modes.
        if (update == null) return;
        if (Quiet)
        {
            // Toasts are dropped in quiet mode. PlaybackStream outputs
            // must be consumed here, or droppable plugin/audit UI can discard semantic labels.
            if (update.ComponentType == "Toast") return;
            if (update.ComponentType == "PlaybackStream")
            {
                // The stream IS the playback script: discarding it wholesale would drop the
                // Label/GameLog steps the tray text depends on. Pull those steps out
                // and apply them directly, preserving script order, so they heal (last-wins).
                // Everything else in the stream stays dropped.
                try
                {
                    foreach (var step in JArray.Parse(update.Text ?? "[]"))
                    {
                        // Only steps whose Type is "ui" can carry a nested UIUpdate; other step
                        // types are skipped.
                        if ((string?)step["Type"] != "ui") continue;
                        var inner = step["UIUpdate"]?.ToObject<UIUpdate>();
                        if (inner != null
                            && (inner.ComponentType == "Label"
                                || inner.ComponentType == "GameLog"))
                        {
                            Surface?.UpdateUIState(inner);
                        }
                    }
                }
                catch (Exception ex)
                {
                    // A parse failure drops the whole stream, including any Label or GameLog steps
                    // that were already applied before the failure.
                    _logger.LogWarning(ex, "Quiet rebuild: failed to extract label/log steps from a PlaybackStream — labels heal on the next live update");
                }
                return;
            }
        }
        Surface?.UpdateUIState(update);
    }
    public void ExecuteCommand(string command, bool isUndo) => Surface?.ExecuteCommand(command, isUndo);
}
