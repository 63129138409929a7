using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using lanrovel.lib.RuleEngine.Autoplay;
using lanrovel.plugins.interfaces;
using lanrovel.plugins.models;
using Newtonsoft.Json.Linq;

namespace lanrovel.lib.GameEngine.Simulation;

/// <summary>
/// The table surface and the server of a headless game. The board is the compiled components and
/// decks; moves are accepted as the engine makes them, labels are kept, and turns the engine sends
/// are recorded instead of reaching a server.
/// </summary>
public sealed class HeadlessSimulationUpdates : IRuleEngineUpdates
{
    private readonly List<DorrovanComponentInfo> _components;
    private readonly List<DeckInfo> _decks;
    private readonly EngineLabelStore _labels = new();
    private readonly List<IStandaloneTurn> _sentTurns = new();
    private Random _random;

    public HeadlessSimulationUpdates(List<DorrovanComponentInfo> components, List<DeckInfo> decks, int seed)
    {
        // Each game gets its own component and deck lists (the engine adds to the components it is
        // given), so games started from one compiled world share none.
        _components = new List<DorrovanComponentInfo>(components);
        _decks = decks.Select(d => new DeckInfo
        {
            DeckIndex = d.DeckIndex,
            SequenceIndex = d.SequenceIndex,
            DeckGuid = d.DeckGuid,
            DeckName = d.DeckName,
            Cards = new List<CardInfo>(d.Cards),
        }).ToList();
        _random = new Random(seed);
    }

    /// <summary>Label text by <see cref="UIUpdate.LabelCacheKey()"/>; a later write replaces an earlier one.</summary>
    public IReadOnlyDictionary<string, string> Labels => _labels.Live;

    /// <summary>The turns the engine sent, in order.</summary>
    public IReadOnlyList<IStandaloneTurn> SentTurns => _sentTurns;

    /// <summary>
    /// The game-flow state the labels show: the phase from the FSM-state label and the seat from
    /// the whose-move label. Null until both are shown and the seat is a number, so the runner
    /// then asks the seats' rules who is to act.
    /// </summary>
    public HeadlessFsmSnapshot? CurrentFsm
    {
        get
        {
            if (_labels.Get((int)LabelSequenceID.GameFSMState) is not { } phase
                || !int.TryParse(_labels.Get((int)LabelSequenceID.WhoseMove), out var seat))
                return null;
            return new HeadlessFsmSnapshot(phase, seat, "");
        }
    }

    /// <summary>
    /// The manipulation a player would start from a menu at an idle point. A headless table has no
    /// player at a menu, so none is queued; plugin follow-ups run as continuations instead.
    /// </summary>
    public string? DequeueManipulation() => null;

    public Task SendServerMove(IStandaloneTurn standAloneTurn)
    {
        _sentTurns.Add(standAloneTurn);
        return Task.CompletedTask;
    }

    // The game's end is read from the plugins' published state; there is no table to close.
    public Task SendServerGameOver() => Task.CompletedTask;

    public List<DorrovanComponentInfo> GetDorrovanComponentsInfoV2() => _components;

    public List<DeckInfo> GetDecksInformation() => _decks;

    public int GetNumLandingPads(int siteIndex, int groupIndex)
        => _components.Count(c => c.ComponentType == "LandingPad"
                                  && c.Address is not null
                                  && c.Address.SiteIndex == siteIndex
                                  && c.Address.GroupIndex == groupIndex);

    public int GetNextRandomNumber() => _random.Next();

    public void ResetSeed(int seed) => _random = new Random(seed);

    public void UpdateUIState(UIUpdate update)
    {
        if (update is null) return;
        if (update.ComponentType == "Label")
        {
            // An update without text only shows or hides the label; its text stays.
            if (update.Text is not null) _labels.Set(update);
            return;
        }
        if (update.ComponentType == "PlaybackStream")
        {
            // No one plays the stream back here, so its label steps land at once.
            foreach (var step in JArray.Parse(update.Text ?? "[]"))
            {
                if ((string?)step["Type"] != "ui") continue;
                if (step["UIUpdate"]?.ToObject<UIUpdate>() is { ComponentType: "Label" } inner)
                    UpdateUIState(inner);
            }
        }
    }

    // The engine's own state is the board: every move it makes is accepted, and there is no
    // scene, editor or card view to update.
    public bool MoveCard(Move move) => true;
    public void SyncGameState_v2(StateV2 stateV2) { }
    public void UpdateScene(StateV2 state) { }
    public void DebugScene(StateV2 state) { }
    public void ResetGameToInitialState(StateV2 originalState) { }
    public void UpdateCardState(Card card, CardLocation source) { }
    public void UpdateCardStateV2(Card card, ContainerAddress containerAddress) { }
    public void SetOrderOfCardsInDeck(int deckGroupIndex, List<Card> cards) { }
    public void AddComponent(string componentType, string jsonSettings) { }
    public void LoadPrefabComponents() { }
    public void ExecuteCommand(string command, bool isUndo) { }
}
