/*
 * Compile runs over the enabled timeline steps in ordered passes. It builds card, dice and meeple
 * decks on one shared index stream, expands board grids, resolves each step's addresses, and
 * gathers plugins, rule instances and pluginConfig properties per address key. It then emits a
 * JSON op list, rewrites board-relative slots into concrete zone or grid-cell addresses, and
 * builds components that read those per-key maps, so the maps must be complete before the
 * component loops. WireFeltRules is a separate later call on the compiled components that puts the
 * FeltRules configuration on the same component that holds the setup program. The static helpers
 * pack grid addresses, read board container presets and turn JSON values into strings the way
 * JavaScript's Object.entries, String() and truthiness would.
 */
using System.Globalization;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using lanrovel.plugins.models;
using lanrovel.shared.BGUI;
namespace DORROVAN.Shared.Data;


// Setup-Time compiler: turns a project's setup TIMELINE into the compiled game
// world — components with addresses, authored decks, the plugin list and the
// ready-to-run GenericSetup seed program.

public static partial class SetupCompiler
{
    // Cell groups of a board grid: one LandingPad per cell.
    private const int GridItemGroup = 12;      // one cell of a non-hex grid
    private const int HexGridItemGroup = 13;   // one cell of a hex grid
    // The open table surface.
    private const int FreePlacementGroup = 9;
    // A stock pile a deck sits on before it is dealt.
    private const int StockPileGroup = 0;
    // A player's hand: one LandingPad per seat at (Ct1, Site=seat, Group=6).
    private const int HandGroup = 6;
    // A deck holder: one DeckOfCards at (Ct5, Site=deck index, Group=90, Seq=0).
    private const int DeckOfCardsGroup = 90;
    /// <summary>
    /// Group of the box pad at (Ct1, Site 0, Group 23, Seq 0); a box component is added there
    /// unless a zone already occupies that address.
    /// </summary>
    private const int BoxGroup = 23;
    /// <summary>
    /// Zones and grids in this group count as board-owned in CheckAddressCollisions, so nothing
    /// else may share their address.
    /// </summary>
    private const int TrackGroup = 22;
    /// <summary>
    /// Component-type numbers: landing pads use 1 and deck holders 5, and the type is the first
    /// part of every address key.
    /// </summary>
    private const int CtLandingPad = 1;
    private const int CtDeckOfCards = 5;
    /// <summary>
    /// Plugin names written by WireFeltRules; keys with FeltRulesConfigPrefix are what
    /// LiveBuiltinPluginOverlay looks for before it demands the live FeltRules source.
    /// </summary>
    public const string FeltRulesPlugin = "FeltRules";
    public const string FeltRulesMovePlugin = "FeltMoveTriggers";
    public const string FeltRulesGatePlugin = "FeltTurnGate";
    /// <summary>
    /// Rule instance id that EnableGate uses when it appends the turn gate to a pad's existing rule
    /// list.
    /// </summary>
    private const string FeltRulesGateInstanceId = "felt-turn-gate";
    public const string FeltRulesConfigPrefix = "pluginConfig:FeltRules:";
    /// <summary>
    /// Fixed addresses of the open table (key "1-0-9-0") and the box (key "1-0-23-0"); FfKey is
    /// where table-level rules are collected.
    /// </summary>
    private static readonly Addr FreeformPad = new(CtLandingPad, 0, FreePlacementGroup, 0);
    private static readonly Addr Box = new(CtLandingPad, 0, BoxGroup, 0);
    private static readonly string FfKey = FreeformPad.Key;
    /// <summary>
    /// Colors and display names for the built-in meeple uids; any other uid becomes a grey "Meeple"
    /// unless the placement gives a color.
    /// </summary>
    private static readonly Dictionary<string, (string Color, string Name)> BuiltinMeeples =
        new(StringComparer.Ordinal)
        {
            ["red"] = ("#c0392b", "Red Meeple"),
            ["blue"] = ("#2b6cb0", "Blue Meeple"),
            ["green"] = ("#27ae60", "Green Meeple"),
            ["yellow"] = ("#f1c40f", "Yellow Meeple"),
            ["black"] = ("#2d3436", "Black Meeple"),
        };
    /// <summary>
    /// Addresses compare by value, and every per-address dictionary in Compile is keyed by Key; for
    /// example Ct 1, Site 2, Group 0, Seq 3 gives "1-2-0-3".
    /// </summary>
    private readonly record struct Addr(int Ct, int Site, int Group, int Seq)
    {
        public string Key => $"{Ct}-{Site}-{Group}-{Seq}";
    }
    /// <summary>
    /// One rule instance with its id, plugin name and a config already flattened to strings;
    /// RulesToJson writes it out as {id, plugin, config}.
    /// </summary>
    private sealed record RuleInst(string Id, string? Plugin, OrderedDictionary<string, string> Config);
    /// <summary>
    /// Board facts about a step, kept in the metas map that ExpandBoards receives: Parent is the
    /// board address, SlotStart the first board slot covered, TrackIndex/TrackId mark score-track
    /// spaces and ContainerId marks container pads.
    /// </summary>
    private sealed class BoardMeta
    {
        public Addr? Parent;
        public int? SlotStart;
        public int? TrackIndex;
        public string? TrackId;
        public string? ContainerId;
        public GridLayer? Layer;
    }
    /// <summary>
    /// Grid layout built from board element data by Layer; Holes lists deleted cells as (row
    /// counted from the top, column).
    /// </summary>
    private sealed record GridLayer(string LayerId, bool Hex, int Rows, int Cols, bool PreInstantiateAll,
        bool HexOddRowsShorter, int VisibleRows, int VisibleCols, int ActiveRows, int ActiveCols, int StackDepth,
        List<(int Row, int Col)> Holes);
    /// <summary>
    /// Container settings read by BoardPadConfig; null members mean the board JSON left them out.
    /// </summary>
    private sealed record PadConfig(int Slots, int? SlotMax, bool? FaceLock, string? FaceMode, List<string>? EnabledPlugins);
    /// <summary>
    /// Keyword value metadata by value id: the keyword name, the raw value, an optional label and
    /// the value's position in its keyword.
    /// </summary>
    private sealed record ValueMeta(string Name, string Raw, string? Label, int Index);
    /// <summary>
    /// Looks up the address recorded for a step in one of Compile's maps, giving null when the step
    /// has no entry.
    /// </summary>
    private static Addr? arm(Dictionary<SetupStep, Addr?> map, SetupStep s) =>
        map.TryGetValue(s, out var a) ? a : null;
    /// <summary>
    /// A null address falls back to the key "1-0-0-0", so every step still maps to some key.
    /// </summary>
    private static string KeyOf(Addr? a) => (a ?? new Addr(1, 0, 0, 0)).Key;
    /// <summary>
    /// Fails with ArgumentNullException on null inputs and with SetupCompileException on board,
    /// address-collision, grid-cell or range problems; softer issues such as skipped deals, unknown
    /// deck ids, unresolved container names and healed hand addresses go to Diagnostics instead.
    /// </summary>
    public static SetupCompileResult Compile(SetupTimeline timeline, SetupCompileOptions options)
    {
        ArgumentNullException.ThrowIfNull(timeline);
        ArgumentNullException.ThrowIfNull(options);
        var diagnostics = new List<string>();
        // Disabled steps are dropped once here, so no later pass sees them; a null Disabled counts
        // as enabled.
        var steps = timeline.Steps.Where(s => s.Disabled != true).ToList();
        // Card Hand On/Off: Off skips every deal into a Group-6 hand.
        var handsEnabled = timeline.HandsEnabled != false;
        // Table-level rule configs: (plugin, config) pairs, hosted on the freeform key.
        var tableRules = (timeline.Table?.Rules ?? new()).Where(r => !string.IsNullOrEmpty(r.Plugin)).ToList();
        // Deck, dice and meeple lists are taken before board expansion; ExpandBoards passes every
        // non-grid step through in order, so placement order matches the later program pass.
        var placements = steps.OfType<PlaceComponentStep>().ToList();
        var deckSteps = placements.Where(p => p.ComponentKind == "Deck").ToList();
        var dice_steps = placements.Where(p => p.ComponentKind == "Dice").ToList();
        var meepleSteps = placements.Where(p => p.ComponentKind == "Meeple").ToList();
        // Authored decks come first: placed decks take their placement index, and unused
        // definitions follow after the placements.
        var deckInfos = CardDecks(deckSteps, options.Decks ?? Array.Empty<DORROVAN.Shared.Models.DeckDefinition>(), options.Keywords, diagnostics);
        // Dice start past both every deck placement and every authored deck. Example: 2 deck
        // placements plus one unused definition give decks 0, 1 and 2, so the first dice deck is
        // index 3.
        var first_deck_index = deckInfos.Aggregate(deckSteps.Count,
            (m, d) => Math.Max(m, d.DeckIndex + 1));
        // Adds the fx/fy origin only when at least one coordinate was given; the missing one
        // becomes 0.
        static void PosedScope(JsonObject posedOp, double? fromPosXmm, double? fromPosYmm)
        {
            if (fromPosXmm is null && fromPosYmm is null) return;
            posedOp["fx"] = fromPosXmm ?? 0d;
            posedOp["fy"] = fromPosYmm ?? 0d;
        }
        // Dice synthesize decks, CONTINUING the index stream past the authored
        // decks. Meeple holders append AFTER the dice holders.
        var decks = deckInfos.Concat(
            DiceDecks(dice_steps, options.Dice ?? new Dictionary<string, DiceDefinition>(), first_deck_index)).Concat(
            MeepleDecks(meepleSteps, first_deck_index + dice_steps.Count)).ToList();
        // Board expansion happens before addressing.
        var metas = new Dictionary<SetupStep, BoardMeta>();
        // Expansion runs before addressing and before the collision check, so board-generated
        // zones take part in both; metas is read later through MetaOf.
        steps = ExpandBoards(steps, options.Boards ?? new Dictionary<string, PlaymatDefinition>(), metas);
        CheckAddressCollisions(steps, metas);
        // One pass in timeline order: record each step's HOME.
        int healed = 0;
        // Each map keys a step to the address of one of its roles, resolved through Resolve so
        // legacy hand addresses are healed before any lookup.
        var address_of = new Dictionary<SetupStep, Addr?>();
        var src_of = new Dictionary<SetupStep, Addr?>();      // shuffle/cut/flip/set-rule zone
        var deal_src_of = new Dictionary<SetupStep, Addr?>(); // deal source
        var from_of = new Dictionary<SetupStep, Addr?>();     // place-card source
        var dest_of = new Dictionary<SetupStep, Addr?>();     // collect/place destination
        // Only zones, grids, removals and component placements get a home; the other steps record
        // where they read from or write to.
        foreach (var s in steps)
        {
            switch (s)
            {
            case AddZoneStep z:
                address_of[z] = Resolve(z.Address); break;
            case AddGridStep g:
                address_of[g] = Resolve(g.Address); break;
            case RemoveZoneStep rz:
                address_of[rz] = Resolve(rz.Address); break;
            case PlaceComponentStep p:
                address_of[p] = Resolve(p.Address);
                dest_of[p] = Resolve(p.To);
                break;
            case ShuffleStep sh:
                src_of[sh] = Resolve(sh.ZoneSel); break;
            case CutStep cu:
                src_of[cu] = Resolve(cu.ZoneSel); break;
            case FlipStep fl:
                src_of[fl] = Resolve(fl.ZoneSel); break;
            case SetRuleStep sr:
                src_of[sr] = Resolve(sr.ZoneSel); break;
            case DealStep d:
                deal_src_of[d] = Resolve(d.SrcSel); break;
            case PlaceCardStep pc:
                from_of[pc] = Resolve(pc.From);
                dest_of[pc] = Resolve(pc.To);
                break;
            case CollectStep co:
                dest_of[co] = Resolve(co.To); break;
            }
        }
        // healed counts the legacy hand addresses Resolve rewrote in the pass above.
        if (healed > 0)
            diagnostics.Add($"[felt] healed {healed} legacy hand address(es) in the timeline — the seat now rides in the SITE (persisted on the next Setup save)");
        // Per-address-key state shared with the local functions: enabled plugin names,
        // pluginConfig properties and, below, rule instances; component building reads them back
        // by key.
        var pluginsByAddr = new Dictionary<string, List<string>>();
        var configByAddr = new Dictionary<string, OrderedDictionary<string, string>>();
        var zoneSteps = new List<AddZoneStep>();
        var grids = new List<AddGridStep>();
        var deckPlacements = new List<PlaceComponentStep>();
        var dicePlacements = new List<PlaceComponentStep>();
        var meeplePlacements = new List<PlaceComponentStep>();
        var players = new List<AddPlayerStep>();
        foreach (var s in steps)
        {
            switch (s)
            {
            case AddZoneStep z:
                zoneSteps.Add(z);
                // Registering an empty plugin list marks this key as a zone or grid address, which
                // the set-rule pass checks.
                PluginsAt(KeyOf(arm(address_of, z)));
                break;
            case AddGridStep g:
                grids.Add(g);
                PluginsAt(KeyOf(arm(address_of, g)));
                break;
            case AddPlayerStep pl:
                players.Add(pl);
                break;
            case PlaceComponentStep p:
                switch (p.ComponentKind)
                {
                case "Deck": deckPlacements.Add(p); break;
                case "Dice": dicePlacements.Add(p); break;
                case "Meeple": meeplePlacements.Add(p); break;
                }
                break;
            }
        }
        // Grid indices are fixed before rules and program ops because packed cell addresses
        // contain the index.
        var gridIndex = GridIndices(grids, GridAddr);
        var rulesByAddr = new Dictionary<string, List<RuleInst>>();
        // Role names map to the pad component id a CompareContainer setting points to; a role seen
        // twice goes into dupRoles and then resolves to nothing. This map is filled before
        // AddRules so AddRule can use it.
        var idByRole = new Dictionary<string, string>(StringComparer.Ordinal);
        var dupRoles = new HashSet<string>(StringComparer.Ordinal);
        foreach (var z in zoneSteps)
        {
            var role = z.Role.Trim();
            if (role.Length == 0) continue;
            // Every zone step received an address in the first pass, so Value is present.
            var home = arm(address_of, z).Value;
            if (!idByRole.TryAdd(role, $"pad-{home.Site}-{home.Group}-{home.Seq}"))
                dupRoles.Add(role);
        }
        foreach (var z in zoneSteps)
            AddRules(KeyOf(arm(address_of, z)), z.Render.Rules, z.Render.EnabledPlugins);
        foreach (var g in grids)
            AddRules(KeyOf(arm(address_of, g)), g.Render?.Rules, g.Render?.EnabledPlugins);
        foreach (var r in tableRules)
        {
            // Only object or array configs are expanded; any other config yields a rule with no
            // settings, and a rule without an id gets "table:<plugin>".
            var isStructured = r.Config is { ValueKind: JsonValueKind.Object or JsonValueKind.Array };
            AddRule(FfKey, r.Plugin, isStructured ? Entries(r.Config) : [],
                string.IsNullOrEmpty(r.Id) ? "table:" + r.Plugin : r.Id);
        }
        // A set-rule step rules its zone and every board child sitting on it.
        foreach (var sr in steps.OfType<SetRuleStep>())
        {
            // The rule lands on the zone itself only when that key was registered by a zone, grid
            // or earlier rule; board children whose Parent key matches get their own copy with a
            // child-keyed id.
            var key = KeyOf(arm(src_of, sr));
            if (pluginsByAddr.ContainsKey(key))
                AddRule(key, sr.Plugin, [], key + ":" + JsString(sr.Plugin));
            foreach (var z in zoneSteps)
            {
                if (!IsBoardChild(z) || KeyOf(MetaOf(z)!.Parent) != key) continue;
                var childKey = KeyOf(arm(address_of, z));
                AddRule(childKey, sr.Plugin, [], childKey + ":" + JsString(sr.Plugin));
            }
        }
        // Score-track spaces enforce their capacity.
        foreach (var z in zoneSteps)
        {
            // Only score-track spaces carry a TrackIndex; each gets an Enforce Max Cards rule with
            // id track-capacity, the marker LiveBuiltinPluginOverlay searches for before requiring
            // that plugin's source. MaxCards is CapacityFor, so an unlimited space gets -1.
            if (MetaOf(z)?.TrackIndex is null) continue;
            AddRule(KeyOf(arm(address_of, z)), "Enforce Max Cards",
                [new KeyValuePair<string, JsonElement>("MaxCards", JsonSerializer.SerializeToElement(CapacityFor(z)))],
                "track-capacity");
        }
        // Per-zone plugin settings land as pluginConfig:<plugin>:<name> properties.
        foreach (var z in zoneSteps)
        {
            // The config maps plugin names to settings; falsy or scalar settings are skipped, and
            // the rest become flat string properties. Example: {"Foo": {"n": 3}} yields
            // pluginConfig:Foo:n = "3".
            if (z.Render.PluginConfig is not { ValueKind: JsonValueKind.Object or JsonValueKind.Array } pluginConfig) continue;
            var props = ConfigAt(KeyOf(arm(address_of, z)));
            foreach (var (plugin, settings) in Entries(pluginConfig))
            {
                if (!IsTruthy(settings) || settings.ValueKind is not (JsonValueKind.Object or JsonValueKind.Array)) continue;
                foreach (var (name, value) in Entries(settings))
                    props["pluginConfig:" + plugin + ":" + name] = JsStringOf(value);
            }
        }
        // Zone keys let the multi-stock loop below skip stock pile pads that a zone already
        // provides.
        var zoneKeys = new HashSet<string>(zoneSteps.Select(z => KeyOf(arm(address_of, z))), StringComparer.Ordinal);
        // A deck placement with no address counts as a stock deck, because its group defaults to
        // 0.
        var stockDecks = deckPlacements.Where(d => (arm(address_of, d)?.Group ?? 0) == StockPileGroup).ToList();
        // A lone stock deck is staged on its own stock pile pad (or the first one, or the table).
        Addr? loneHome = stockDecks.Count != 1
            ? null
            : new Addr(CtLandingPad, 0, StockPileGroup, arm(address_of, stockDecks[0])?.Seq ?? 0);
        // A lone stock deck is staged on a StockPile zone whose seq equals the deck's position
        // among deck placements, else on a StockPile zone at seq 0, else on the table. Example:
        // the second deck placement, authored at seq 5, with a StockPile zone at seq 1 stages on
        // 1-0-0-1.
        Addr? loneStageHome = !loneHome.HasValue
            ? null
            : StockPileAt(deckPlacements.IndexOf(stockDecks[0])) ?? StockPileAt(0) ?? FreeformPad;
        // Remap rewrites program addresses only when the staging pad differs from the deck's own
        // address.
        var remapLoneHome = loneHome.HasValue && loneStageHome.HasValue && loneHome.Value.Key != loneStageHome.Value.Key;
        // Ops are appended in the order of the expanded timeline.
        var program = new JsonArray();
        // Counters that number dice and meeples in step order, so the n-th dice op names the guid
        // suffix #n, the same suffix DiceDecks gives the n-th dice deck's card.
        var diceCount = 0;
        var meepleCount = 0;
        foreach (var s in steps)
        {
            switch (s)
            {
            case PlaceComponentStep deck when deck.ComponentKind == "Deck":
            {
                var overrides = deck.FaceOverrides ?? new List<FaceOverride>();
                // A face-down deck without per-card overrides needs no op.
                if (deck.FaceUp != true && overrides.Count <= 0) break;
                var op = new JsonObject { ["op"] = "face", ["up"] = deck.FaceUp ?? false };
                WriteAddr(op, "src", arm(address_of, deck));
                if (overrides.Count > 0)
                    op["overrides"] = new JsonArray(overrides.Select(o => (JsonNode?)new JsonObject { ["id"] = o.Id, ["up"] = o.FaceUp }).ToArray());
                program.Add(op);
                break;
            }
            case PlaceComponentStep piece when piece.ComponentKind is "Dice" or "Meeple":
            {
                var isDice = piece.ComponentKind == "Dice";
                var guid = isDice ? $"dice:{piece.DiceUid ?? ""}#{diceCount}" : $"meeple:{piece.MeepleUid ?? ""}#{meepleCount}";
                var to = arm(dest_of, piece);
                // n is 0 because the piece is picked by its guid; a piece with no destination is
                // placed loose on the table.
                var op = new JsonObject
                {
                    ["op"] = "place",
                    ["n"] = 0,
                    ["guids"] = new JsonArray((JsonNode?)guid),
                    ["loose"] = !to.HasValue,
                };
                WriteAddr(op, "to", to);
                // Pieces are always taken from the freeform pad address.
                WriteAddr(op, "from", FreeformPad);
                if (piece.ToSlot is int slot) op["slot"] = slot;
                op["x"] = piece.PositionXMm;
                op["y"] = piece.PositionYMm;
                op["rot"] = piece.PosRotDeg ?? 0d;
                op["up"] = true;
                program.Add(op);
                if (isDice) diceCount++;
                else meepleCount++;
                break;
            }
            case ShuffleStep sh:
            {
                var op = new JsonObject { ["op"] = "shuffle" };
                WriteAddr(op, "src", arm(src_of, sh));
                // Seed 0 and no seed both leave seed out of the op.
                if (sh.Seed is int seed && seed != 0) op["seed"] = seed;
                PosedScope(op, sh.FromPosXMm, sh.FromPosYMm);
                program.Add(op);
                break;
            }
            case CutStep cu:
            {
                var op = new JsonObject { ["op"] = "cut" };
                WriteAddr(op, "src", arm(src_of, cu));
                PosedScope(op, cu.FromPosXMm, cu.FromPosYMm);
                program.Add(op);
                break;
            }
            case FlipStep fl:
            {
                var op = new JsonObject { ["op"] = "flip" };
                WriteAddr(op, "src", arm(src_of, fl));
                // Negative counts are clamped to 0.
                op["n"] = Math.Max(0, fl.Count);
                op["up"] = fl.FaceUp;
                PosedScope(op, fl.FromPosXMm, fl.FromPosYMm);
                program.Add(op);
                break;
            }
            case RemoveZoneStep rz:
            {
                var addr = arm(address_of, rz);
                // The removed zone's own step supplies the slot count; with no matching zone, or
                // fewer than 1 slot, the count is 1.
                var zone = zoneSteps.FirstOrDefault(z => KeyOf(arm(address_of, z)) == KeyOf(addr));
                var op = new JsonObject { ["op"] = "removezone" };
                WriteAddr(op, "src", addr);
                op["table"] = rz.Contents == "Table";
                op["poses"] = new JsonArray((rz.SlotPoses ?? new List<RemoveZoneSlotPose>()).Select(sp => (JsonNode?)new JsonObject
                {
                    ["slot"] = sp.Slot,
                    ["x"] = sp.PosXMm,
                    ["y"] = sp.PosYMm,
                    ["rot"] = sp.PosRotDeg,
                }).ToArray());
                op["slots"] = Math.Max(1, zone?.Render.Slots ?? 1);
                program.Add(op);
                break;
            }
            case DealStep deal:
            {
                // Listed target zones take precedence over the subtype form. Each target passes
                // through Remap, and with hands off the hand-group targets are dropped; if none
                // remain the deal is skipped with a diagnostic.
                var targets = deal.TgtZones ?? new List<StepAddress>();
                if (targets.Count > 0)
                {
                    var zones = targets.Select(z => Remap(Resolve(z)).Value)
                        .Where(z => handsEnabled || z.Group != HandGroup).ToList();
                    if (zones.Count == 0)
                    {
                        diagnostics.Add("[felt] deal-to-hand skipped — player hands disabled (HandsEnabled=false)");
                        break;
                    }
                    var listed = new JsonObject { ["op"] = "deal" };
                    WriteAddr(listed, "src", arm(deal_src_of, deal));
                    listed["tgtZones"] = new JsonArray(zones.Select(z => (JsonNode?)TargetZone(z.Ct, z.Site, z.Group, z.Seq)).ToArray());
                    // Listed deals allow 0 cards per zone, while the subtype form below needs at
                    // least 1.
                    listed["cardsPerHand"] = Math.Max(0, deal.CardsPerHand);
                    listed["faceUp"] = deal.FaceUp;
                    PosedScope(listed, deal.FromPosXMm, deal.FromPosYMm);
                    program.Add(listed);
                    break;
                }
                // A missing subtype means Hand, so a plain deal is also skipped when hands are
                // off.
                if (!handsEnabled && (deal.TgtSubType ?? "Hand") == "Hand")
                {
                    diagnostics.Add("[felt] deal-to-hand skipped — player hands disabled (HandsEnabled=false)");
                    break;
                }
                var op = new JsonObject { ["op"] = "deal" };
                WriteAddr(op, "src", arm(deal_src_of, deal));
                op["targetSubType"] = deal.TgtSubType ?? "Hand";
                op["cardsPerHand"] = Math.Max(1, deal.CardsPerHand);
                op["faceUp"] = deal.FaceUp;
                op["targetGroupIndex"] = deal.TargetGroupIndex;
                PosedScope(op, deal.FromPosXMm, deal.FromPosYMm);
                program.Add(op);
                break;
            }
            case CollectStep co:
            {
                var to = arm(dest_of, co);
                // With no destination the collected cards land loose at the given table position,
                // 0 when unset.
                var op = new JsonObject { ["op"] = "collect", ["loose"] = !to.HasValue };
                WriteAddr(op, "to", to);
                if (co.ToSlot is int slot) op["slot"] = slot;
                op["x"] = co.ToPosXMm ?? 0d;
                op["y"] = co.ToPosYMm ?? 0d;
                op["up"] = co.FaceUp;
                program.Add(op);
                break;
            }
            case PlaceCardStep pc:
            {
                var cardGuids = pc.CardGuids;
                var criteria = pc.CardCriteria ?? new List<string>();
                var to = arm(dest_of, pc);
                // n counts cards to take only when neither criteria nor guids select them;
                // criteria win over guids when both are set.
                var op = new JsonObject
                {
                    ["op"] = "place",
                    ["n"] = criteria.Count > 0 || cardGuids.Count > 0 ? 0 : Math.Max(1, pc.Count),
                };
                if (criteria.Count > 0)
                    op["crit"] = new JsonArray(criteria.Select(x => (JsonNode?)x).ToArray());
                else if (cardGuids.Count > 0)
                    op["guids"] = new JsonArray(cardGuids.Select(x => (JsonNode?)x).ToArray());
                op["loose"] = !to.HasValue;
                WriteAddr(op, "to", to);
                WriteAddr(op, "from", arm(from_of, pc));
                op["x"] = pc.PosXMm;
                op["y"] = pc.PosYMm;
                op["rot"] = pc.PosRotDeg;
                op["up"] = pc.FaceUp;
                if (pc.Faces is { Count: > 0 } faces)
                    op["faces"] = new JsonArray(faces.Select(x => (JsonNode?)x).ToArray());
                if (pc.ToSlot is int slot) op["slot"] = slot;
                // fslot is rewritten or removed by the second pass when the source lies on a
                // board.
                if (pc.FromSlot is int fromSlot) op["fslot"] = fromSlot;
                if (pc.FromSlots is { Count: > 0 } fromSlots)
                    op["fromSlots"] = new JsonArray(fromSlots.Select(x => (JsonNode?)x).ToArray());
                PosedScope(op, pc.FromPosXMm, pc.FromPosYMm);
                // Deck-scoped takes name the deck by its "ct-site-group-seq" address string.
                if (pc.IsDeckScopedTake() && pc.AllOfDeck is { } ofDeck)
                    op["deck"] = $"{ofDeck.ComponentType}-{ofDeck.SiteIndex}-{ofDeck.GroupIndex}-{ofDeck.SequenceIndex}";
                program.Add(op);
                break;
            }
            }
        }
        // Second pass: deal targets on a board expand to its child zones and grid cells,
        // and slot addresses on a board resolve to the concrete child zone or grid cell.
        foreach (var node in program)
        {
            var op = (JsonObject)node!;
            // A deal target that is a board expands to its child zones and every existing cell of
            // the grids on it, matched by site, group and seq without comparing ct. A target with
            // no board grids is replaced by its children, or kept as it is when it has none.
            if (op["tgtZones"] is JsonArray targetZones)
            {
                var expanded = new List<JsonNode>();
                foreach (var zoneNode in targetZones)
                {
                    var target = (JsonObject)zoneNode!;
                    var site = (int)target["site"]!;
                    var group = (int)target["group"]!;
                    var seq = (int)target["seq"]!;
                    var boardGrids = grids.Where(gs =>
                    {
                        var parent = GridParent(gs);
                        return parent.Site == site && parent.Group == group && parent.Seq == seq;
                    }).ToList();
                    var children = zoneSteps
                        .Where(zs => IsBoardChild(zs) && MetaOf(zs)!.Parent is { } parent
                            && parent.Site == site && parent.Group == group && parent.Seq == seq)
                        .Select(ZoneTarget).ToList();
                    if (boardGrids.Count == 0)
                    {
                        if (children.Count > 0) expanded.AddRange(children);
                        else expanded.Add(target.DeepClone());
                        continue;
                    }
                    // Cells go in as packed addresses with the row flipped to count from the
                    // bottom: with 8 rows, top row 0 packs as row 7.
                    expanded.AddRange(children);
                    foreach (var grid in boardGrids)
                        for (var row = 0; row < grid.Rows; row++)
                            for (var col = 0; col < grid.Cols; col++)
                                if (GridCellExists(LayerOf(grid), grid.Rows, grid.Cols, row, col))
                                    expanded.Add(TargetZone(CtLandingPad, site, CellGroup(grid), PackGridCell(col, grid.Rows - 1 - row, gridIndex[grid])));
                }
                op["tgtZones"] = new JsonArray(expanded.ToArray());
            }
            // Each address prefix is paired with the key holding its slot; from and src share
            // fslot.
            foreach (var (prefix, slotKey) in new[] { ("to", "slot"), ("from", "fslot"), ("src", "fslot") })
            {
                // A missing slot counts as 0.
                var slot = IntOr(op, slotKey, 0);
                // Only ops that wrote this prefix's address can match; a missing Site reads as 0
                // and a missing Group or Seq as int.MinValue.
                bool Matches(Addr parent) => op.ContainsKey(prefix + "Group")
                    && parent.Site == IntOr(op, prefix + "Site", 0)
                    && parent.Group == IntOr(op, prefix + "Group", int.MinValue)
                    && parent.Seq == IntOr(op, prefix + "Seq", int.MinValue);
                // A grid on the board claims the slot when it falls in [SlotStart, SlotStart +
                // Rows*Cols).
                var grid = grids.FirstOrDefault(gs => Matches(GridParent(gs))
                    && slot >= SlotStart(gs) && slot < SlotStart(gs) + gs.Rows * gs.Cols);
                if (grid == null)
                {
                    // A child zone covers SlotStart through SlotStart + Slots - 1, or a single
                    // slot when Slots is 0 or less.
                    var child = zoneSteps.FirstOrDefault(zs => IsBoardChild(zs) && Matches(MetaOf(zs)!.Parent!.Value)
                        && slot >= SlotStart(zs) && slot < SlotStart(zs) + (zs.Render.Slots > 0 ? zs.Render.Slots : 1));
                    // When no child matches but the board has score-track spaces, the slot is
                    // taken as a missing track space and the compile fails; on any other board the
                    // op stays unchanged.
                    if (child != null)
                    {
                        var childAddr = arm(address_of, child).Value;
                        op[prefix + "Group"] = childAddr.Group;
                        op[prefix + "Seq"] = childAddr.Seq;
                        // Container children keep the slot relative to their first board slot;
                        // other children, such as track spaces, hold one spot and lose the slot
                        // key.
                        if (MetaOf(child)!.ContainerId != null) op[slotKey] = slot - SlotStart(child);
                        else op.Remove(slotKey);
                    }
                    else if (zoneSteps.Any(zs => MetaOf(zs)?.TrackIndex is not null && Matches(MetaOf(zs)!.Parent!.Value)))
                        throw new SetupCompileException("Setup placement references a missing score track space");
                }
                else
                {
                    // Board slots run row by row from the grid's top row. Example: SlotStart 10 on
                    // a 3x4 grid, slot 15 gives cell 5, row 1, col 1, packed with row Rows-1-1 =
                    // 1.
                    var cellIndex = slot - SlotStart(grid);
                    var row = cellIndex / grid.Cols;
                    var col = cellIndex % grid.Cols;
                    // A slot that hits a hole or the missing last cell of a short hex row fails
                    // the compile.
                    if (!GridCellExists(LayerOf(grid), grid.Rows, grid.Cols, row, col))
                        throw new SetupCompileException("Setup placement references a deleted or missing grid cell");
                    op[prefix + "Group"] = CellGroup(grid);
                    op[prefix + "Seq"] = PackGridCell(col, grid.Rows - 1 - row, gridIndex[grid]);
                    op.Remove(slotKey);
                }
            }
        }
        // The seed program rides on the stock pile pad, else the table, else the first zone, else the box.
        if (program.Count > 0)
        {
            // The stock pile zone is the first zone in group 0, whatever its site or subtype.
            var stockZone = zoneSteps.FirstOrDefault(z => arm(address_of, z).Value.Group == StockPileGroup);
            var host = stockZone != null ? KeyOf(arm(address_of, stockZone))
                : options.EnableFreeformTable ? FfKey
                : zoneSteps.Count > 0 ? KeyOf(arm(address_of, zoneSteps[0]))
                : Box.Key;
            EnablePlugin(host, "GenericSetup");
            // WireFeltRules and LiveBuiltinPluginOverlay both find the host by this property, so
            // the program string and the GenericSetup plugin land on the same component.
            ConfigAt(host)["pluginConfig:GenericSetup:program"] = SetupTimelineStrictReader.JsonStringify(program);
        }
        var components = new List<CompiledComponent>();
        foreach (var z in zoneSteps)
        {
            var home = arm(address_of, z).Value;
            var props = new OrderedDictionary<string, string>();
            var boardMeta = MetaOf(z);
            // Score-track spaces record their track index both as score-track and as X;
            // TrackSequence drops the low nine bits of the seq, so seq 1030 gives 2.
            if (boardMeta?.TrackIndex is int track)
            {
                var trackText = track.ToString(CultureInfo.InvariantCulture);
                props["score-track"] = trackText;
                props["X"] = trackText;
                props["TrackSequence"] = (home.Seq >>> 9).ToString(CultureInfo.InvariantCulture);
                props["TrackId"] = boardMeta.TrackId ?? "";
            }
            // Plugins, rules and config for this key follow the track fields, and face lock comes
            // last.
            ApplyAddrProps(props, home.Key);
            FaceLockProps(props, z.Render.FaceLock, z.Render.FaceMode);
            // The pad id has the same form as the ids idByRole gives to CompareContainer.
            components.Add(new CompiledComponent
            {
                ComponentId = $"pad-{home.Site}-{home.Group}-{home.Seq}",
                ComponentType = "LandingPad",
                ComponentSubType = z.SubType,
                Address = new CompiledAddress(home.Ct, home.Site, home.Group, home.Seq),
                Properties = props,
                Capacity = CapacityFor(z),
            });
        }
        foreach (var g in grids)
        {
            var layer = LayerOf(g);
            var home = arm(address_of, g).Value;
            var index = gridIndex[g];
            var cellGroup = CellGroup(g);
            // Range check of the far corner cell.
            PackGridCell(g.Cols - 1, g.Rows - 1, index);
            // GridGuid keeps only the last four hex digits of the group and the index.
            var gridGuid = GridGuid(home.Site, cellGroup, index);
            var cellProps = new OrderedDictionary<string, string>();
            // All cells of the grid share one property set: the grid key's config, plugins, rules
            // and face lock.
            if (configByAddr.TryGetValue(home.Key, out var config))
                foreach (var (name, value) in config)
                    cellProps[name] = value;
            var plugins = pluginsByAddr.TryGetValue(home.Key, out var enabled) ? enabled : new List<string>();
            if (plugins.Count > 0)
                cellProps["EnabledPlugins"] = StringList(plugins);
            if (rulesByAddr.TryGetValue(home.Key, out var gridRules))
                cellProps["RuleInstances"] = RulesToJson(gridRules);
            FaceLockProps(cellProps, g.Render?.FaceLock ?? false, g.Render?.FaceMode);
            var cellJson = new JsonObject();
            foreach (var (name, value) in cellProps)
                cellJson[name] = value;
            // Cells are pre-instantiated unless the board layer says otherwise; a grid without a
            // layer defaults to true.
            var preInstantiate = layer?.PreInstantiateAll ?? true;
            var descriptor = new JsonObject
            {
                ["GridGuid"] = gridGuid,
                ["Rows"] = g.Rows,
                ["Cols"] = g.Cols,
                ["SiteIndex"] = home.Site,
                ["GridIndex"] = index,
                ["CellGroupIndex"] = cellGroup,
                ["PreInstantiateAll"] = preInstantiate,
                ["HexOddRowsShorter"] = layer?.HexOddRowsShorter ?? false,
                ["DefaultPlugins"] = new JsonArray(plugins.Select(x => (JsonNode?)x).ToArray()),
                ["CellProperties"] = cellJson,
                ["VisibleRows"] = layer?.VisibleRows ?? 0,
                ["VisibleCols"] = layer?.VisibleCols ?? 0,
                ["ActiveRows"] = layer?.ActiveRows ?? 0,
                ["ActiveCols"] = layer?.ActiveCols ?? 0,
                ["Overrides"] = new JsonArray((layer?.Holes ?? new List<(int Row, int Col)>()).Select(h => (JsonNode?)new JsonObject
                {
                    // Holes are stored top-down, but descriptor overrides use a bottom-up Y.
                    ["X"] = h.Col,
                    ["Y"] = g.Rows - 1 - h.Row,
                    ["Deleted"] = true,
                }).ToArray()),
            };
            // The descriptor component copies the cell properties and adds the grid guid and the
            // JSON descriptor.
            var gridProps = new OrderedDictionary<string, string>(cellProps)
            {
                ["gridGuid"] = gridGuid,
                ["descriptor"] = SetupTimelineStrictReader.JsonStringify(descriptor),
            };
            components.Add(new CompiledComponent
            {
                ComponentId = $"grid-{home.Site}-{cellGroup}-{index}",
                ComponentType = "GridDescriptor",
                ComponentSubType = "",
                Address = new CompiledAddress(CtLandingPad, home.Site, cellGroup, index),
                Properties = gridProps,
                Capacity = -1,
            });
            // Without pre-instantiation the grid exists only as its descriptor.
            if (!preInstantiate) continue;
            // Here row counts from the bottom, so existence is checked at the top-based row
            // Rows-1-row.
            for (var row = 0; row < g.Rows; row++)
            {
                for (var col = 0; col < g.Cols; col++)
                {
                    if (!GridCellExists(layer, g.Rows, g.Cols, g.Rows - 1 - row, col)) continue;
                    // Each cell holds up to StackDepth pieces, at least one.
                    components.Add(new CompiledComponent
                    {
                        ComponentId = $"cell-{home.Site}-{cellGroup}-{index}-{row}-{col}",
                        ComponentType = "LandingPad",
                        ComponentSubType = cellGroup == HexGridItemGroup ? "HexGridItem" : "GridItem",
                        Address = new CompiledAddress(CtLandingPad, home.Site, cellGroup, PackGridCell(col, row, index)),
                        Properties = new OrderedDictionary<string, string>(cellProps),
                        Capacity = Math.Max(1, layer?.StackDepth ?? 1),
                    });
                }
            }
        }
        // Seats are numbered 1 to the player count; a seat with no matching AddPlayerStep takes
        // the player at that list position.
        for (var seat = 1; seat <= players.Count; seat++)
        {
            var player = players.FirstOrDefault(p => p.Seat == seat) ?? players[seat - 1];
            var seatPlugins = (player.Plugins ?? new List<string>()).Where(n => !string.IsNullOrEmpty(n)).ToList();
            var handProps = new OrderedDictionary<string, string>();
            if (seatPlugins.Count > 0)
                handProps["EnabledPlugins"] = StringList(seatPlugins);
            FaceLockProps(handProps, player.FaceLock ?? false, "keep");
            components.Add(new CompiledComponent
            {
                ComponentId = $"hand-{seat}",
                ComponentType = "LandingPad",
                ComponentSubType = "Hand",
                Address = new CompiledAddress(CtLandingPad, seat, HandGroup, 0),
                Properties = handProps,
                Capacity = -1,
            });
        }
        // Deck holders sit at site = placement index, the same index CardDecks gives the deck made
        // from that placement.
        for (var i = 0; i < deckPlacements.Count; i++)
            components.Add(Holder($"deck-{i}", "", i));
        // Several stock decks each get their own stock pile pad.
        if (stockDecks.Count > 1)
        {
            // A stock deck with no address uses its placement index as seq; an address already
            // held by a zone or an earlier deck gets no second pad.
            for (var i = 0; i < deckPlacements.Count; i++)
            {
                var deckHome = arm(address_of, deckPlacements[i]);
                if ((deckHome?.Group ?? 0) != StockPileGroup) continue;
                var stock = new Addr(CtLandingPad, 0, StockPileGroup, deckHome?.Seq ?? i);
                if (zoneKeys.Add(stock.Key))
                    components.Add(new CompiledComponent
                    {
                        ComponentId = $"deck-stock-{i}",
                        ComponentType = "LandingPad",
                        ComponentSubType = "StockPile",
                        Address = new CompiledAddress(stock.Ct, stock.Site, stock.Group, stock.Seq),
                        Properties = new OrderedDictionary<string, string>(),
                        Capacity = -1,
                    });
            }
        }
        // Dice and meeple holders use the continued deck indices, matching DiceDecks and
        // MeepleDecks.
        for (var i = 0; i < dicePlacements.Count; i++)
            components.Add(Holder($"dice-{i}", "Dice", first_deck_index + i));
        for (var i = 0; i < meeplePlacements.Count; i++)
            components.Add(Holder($"meeple-{i}", "Meeple", first_deck_index + dicePlacements.Count + i));
        if (options.EnableFreeformTable)
        {
            var freeformProps = new OrderedDictionary<string, string>();
            ApplyAddrProps(freeformProps, FfKey);
            components.Add(new CompiledComponent
            {
                ComponentId = "freeform",
                ComponentType = "LandingPad",
                ComponentSubType = "FreePlacement",
                Address = new CompiledAddress(FreeformPad.Ct, FreeformPad.Site, FreeformPad.Group, FreeformPad.Seq),
                Properties = freeformProps,
                Capacity = -1,
            });
        }
        // The box pad is added only when no zone sits at its address; table-level rules, gathered
        // on the freeform key, are copied onto it.
        if (!zoneSteps.Any(z => KeyOf(arm(address_of, z)) == Box.Key))
        {
            var boxProps = new OrderedDictionary<string, string>();
            if (configByAddr.TryGetValue(Box.Key, out var boxConfig))
                foreach (var (name, value) in boxConfig)
                    boxProps[name] = value;
            if (pluginsByAddr.TryGetValue(Box.Key, out var boxPlugins))
                boxProps["EnabledPlugins"] = StringList(boxPlugins);
            if (tableRules.Count > 0)
            {
                // Table rule plugins join any plugins already on the box key, with duplicates
                // removed.
                boxProps["EnabledPlugins"] = StringList((boxPlugins ?? new List<string>())
                    .Concat(tableRules.Select(r => r.Plugin)).Distinct(StringComparer.Ordinal).ToList());
                boxProps["RuleInstances"] = RulesToJson(rulesByAddr.TryGetValue(FfKey, out var tableRuleInsts) ? tableRuleInsts : new List<RuleInst>());
            }
            components.Add(new CompiledComponent
            {
                ComponentId = "box",
                ComponentType = "LandingPad",
                ComponentSubType = "Box",
                Address = new CompiledAddress(Box.Ct, Box.Site, Box.Group, Box.Seq),
                Properties = boxProps,
                Capacity = -1,
            });
        }
        // Game falls back to "authored".
        return new SetupCompileResult
        {
            Game = options.Game ?? "authored",
            Components = components,
            Decks = decks,
            Plugins = Plugins(options.PluginInfo),
            Diagnostics = diagnostics,
        };

        // Null for steps with no entry in metas.
        BoardMeta? MetaOf(SetupStep s) => metas.TryGetValue(s, out var m) ? m : null;
        GridLayer? LayerOf(AddGridStep g) => MetaOf(g)?.Layer;
        // A board child is a score-track space or a container pad on a board.
        bool IsBoardChild(AddZoneStep z) => MetaOf(z) is { } m && (m.TrackIndex.HasValue || m.ContainerId != null);
        // A legacy hand address (Group 6 at site 0, seat in the seq) heals to the seat in the SITE.
        Addr? Resolve(StepAddress? a)
        {
            if (a == null) return null;
            // Example: Group 6, Site 0, Seq 2 heals to Site 3, Seq 0, the hand of seat 3.
            if (a.GroupIndex == HandGroup && a.SiteIndex == 0)
            {
                healed++;
                return new Addr(a.ComponentType, a.SequenceIndex + 1, HandGroup, 0);
            }
            return new Addr(a.ComponentType, a.SiteIndex, a.GroupIndex, a.SequenceIndex);
        }
        List<string> PluginsAt(string key)
        {
            if (!pluginsByAddr.TryGetValue(key, out var list))
                pluginsByAddr[key] = list = new List<string>();
            return list;
        }
        // Null or empty names are ignored, and names stay unique per key in insertion order.
        void EnablePlugin(string key, string? name)
        {
            if (string.IsNullOrEmpty(name)) return;
            var list = PluginsAt(key);
            if (!list.Contains(name)) list.Add(name);
        }
        OrderedDictionary<string, string> ConfigAt(string key)
        {
            if (!configByAddr.TryGetValue(key, out var config))
                configByAddr[key] = config = new OrderedDictionary<string, string>();
            return config;
        }
        Addr GridAddr(AddGridStep g) => arm(address_of, g).Value;
        // Each rule also enables its plugin at the key. Null, missing and empty-string values are
        // dropped; strings stay raw and any other value becomes JSON text.
        void AddRule(string key, string plugin, IEnumerable<KeyValuePair<string, JsonElement>> rawConfig, string id)
        {
            EnablePlugin(key, plugin);
            var config = new OrderedDictionary<string, string>();
            foreach (var (name, value) in rawConfig)
            {
                if (value.ValueKind is JsonValueKind.Undefined or JsonValueKind.Null) continue;
                if (value.ValueKind == JsonValueKind.String && value.GetString() == "") continue;
                var text = value.ValueKind == JsonValueKind.String ? value.GetString()! : Stringify(value);
                if (name == "CompareContainer")
                {
                    // A container comparison names the pad by its role.
                    var role = text.Trim();
                    // An unknown or duplicated role drops only the CompareContainer setting, with
                    // a diagnostic; the rest of the rule stays.
                    if (!idByRole.TryGetValue(role, out var padId) || dupRoles.Contains(role))
                    {
                        diagnostics.Add($"[feltCompile] {plugin} on {key}: CompareContainer '{text}' "
                            + (padId != null ? "is ambiguous (duplicate container names)" : "matches no container")
                            + " — the rule falls back to within-container");
                        continue;
                    }
                    // Example: role "Discard" on a zone at 1-0-4-2 becomes "pad-0-4-2".
                    text = padId;
                }
                config[name] = text;
            }
            if (!rulesByAddr.TryGetValue(key, out var list))
                rulesByAddr[key] = list = new List<RuleInst>();
            list.Add(new RuleInst(id, plugin, config));
        }
        // Explicit rules win; the EnabledPlugins list applies only when rules is null, each plugin
        // becoming a config-less rule with id key:plugin.
        void AddRules(string key, List<RuleInstance>? rules, List<string>? enabledPlugins)
        {
            if (rules != null)
            {
                // Rules without an id default to key:plugin.
                foreach (var rule in rules)
                    AddRule(key, rule.Plugin, Entries(rule.Config), string.IsNullOrEmpty(rule.Id) ? key + ":" + rule.Plugin : rule.Id);
            }
            else if (enabledPlugins != null)
            {
                foreach (var name in enabledPlugins)
                    AddRule(key, name, [], key + ":" + name);
            }
        }
        // Returns the stock pile address at seq only when a zone with subtype StockPile is
        // authored there.
        Addr? StockPileAt(int seq) => zoneSteps.Any(z =>
        {
            var a = arm(address_of, z).Value;
            return a.Ct == CtLandingPad && a.Site == 0 && a.Group == StockPileGroup && a.Seq == seq && z.SubType == "StockPile";
        }) ? new Addr(CtLandingPad, 0, StockPileGroup, seq) : null;
        // Only the lone stock deck's own address is rewritten; every other address passes through.
        Addr? Remap(Addr? a) =>
            !remapLoneHome || !a.HasValue || a.Value.Key != loneHome!.Value.Key ? a : loneStageHome;
        // Each address is written as four fields, all -1 when there is none.
        void WriteAddr(JsonObject op, string prefix, Addr? a)
        {
            var b = Remap(a);
            op[prefix + "CT"] = b?.Ct ?? -1;
            op[prefix + "Site"] = b?.Site ?? -1;
            op[prefix + "Group"] = b?.Group ?? -1;
            op[prefix + "Seq"] = b?.Seq ?? -1;
        }
        // Hex when the board layer says so or the grid's cell subtype is HexGridItem.
        int CellGroup(AddGridStep g) =>
            (LayerOf(g)?.Hex ?? false) || g.CellSubType == "HexGridItem" ? HexGridItemGroup : GridItemGroup;
        // Board grids are matched by their board's address, plain grids by their own.
        Addr GridParent(AddGridStep g) => MetaOf(g)?.Parent ?? arm(address_of, g).Value;
        // Steps that are not on a board start at slot 0.
        int SlotStart(SetupStep s) => MetaOf(s)?.SlotStart ?? 0;
        JsonNode ZoneTarget(AddZoneStep s)
        {
            var a = arm(address_of, s).Value;
            return TargetZone(CtLandingPad, a.Site, a.Group, a.Seq);
        }
        // Both return null for an empty list, so no empty property is written.
        string? PluginsJson(string key) =>
            pluginsByAddr.TryGetValue(key, out var list) && list.Count > 0 ? StringList(list) : null;
        string? RulesJson(string key) =>
            rulesByAddr.TryGetValue(key, out var list) && list.Count > 0 ? RulesToJson(list) : null;
        void ApplyAddrProps(OrderedDictionary<string, string> props, string key)
        {
            if (PluginsJson(key) is { } plugins) props["EnabledPlugins"] = plugins;
            if (RulesJson(key) is { } rules) props["RuleInstances"] = rules;
            if (configByAddr.TryGetValue(key, out var config))
                foreach (var (name, value) in config)
                    props[name] = value;
        }
    }
    // Expand each board-backed grid into its board's addressed steps; a board that
    // isn't one of the project's fails the compile.
    private static List<SetupStep> ExpandBoards(List<SetupStep> steps, IReadOnlyDictionary<string, PlaymatDefinition> boards,
        Dictionary<SetupStep, BoardMeta> meta)
    {
        // Steps keep their order, and each board grid's expansion is spliced in where the grid
        // stood.
        var result = new List<SetupStep>();
        foreach (var step in steps)
        {
            // Steps without a board reference pass through untouched.
            if (step is not AddGridStep grid || grid.Render is not { } render || (render.BoardUid == null && !render.Board.HasValue))
            {
                result.Add(step);
                continue;
            }
            // A board known only by its Board value, with no uid, is rejected like an unknown uid.
            if (render.BoardUid == null || !boards.TryGetValue(render.BoardUid, out var board))
                throw new SetupCompileException($"'{grid.Description}': board '{render.BoardUid}' is not one of the project's boards " +
                    "(deleted, or a legacy board) — a board's saved style is not compiled (#4073)");
            result.AddRange(ExpandBoard(grid, render, board, meta));
        }
        return result;
    }
    private static GridLayer Layer(GridElementData g)
    {
        // Zero or negative dimensions fall back to 8 by 8.
        var rows = g.Rows > 0 ? g.Rows : 8;
        var cols = g.Columns > 0 ? g.Columns : 8;
        // Stack depth is clamped to 1..20, and only deleted overrides inside the grid become
        // holes.
        return new GridLayer(g.ElementId, g.BlockType == BlockType.HexGrid, rows, cols, g.PreInstantiateAll, g.HexOddRowsShorter,
            Math.Max(0, g.VisibleRows), Math.Max(0, g.VisibleCols), Math.Max(0, g.ActiveRows), Math.Max(0, g.ActiveCols),
            Math.Clamp(g.StackDepth, 1, 20),
            g.Overrides.Where(o => o.Deleted && o.Y >= 0 && o.X >= 0 && o.Y < rows && o.X < cols)
                .Select(o => (Row: o.Y, Col: o.X)).ToList());
    }
    /// <summary>
    /// Returns null for no JSON, unparsable JSON or an unrecognized boardContainerKind, so only
    /// known container kinds get a pad config.
    /// </summary>
    private static PadConfig? BoardPadConfig(string? json)
    {
        JsonNode? node;
        try
        {
            node = json == null ? null : JsonNode.Parse(json);
        }
        catch (JsonException)
        {
            return null;
        }
        if (node is not JsonObject o || o["boardContainerKind"] is not JsonValue kindValue
            || !kindValue.TryGetValue<string>(out var kind) || Array.IndexOf(BoardContainerPreset.Kinds, kind) < 0)
            return null;
        // Example: a river with slots 7 gets 7, with 7.5 or no slots gets 5, and with 100 gets 64.
        var slots = kind switch
        {
            "pile-discard" => 2,
            "river" => Math.Clamp(o["slots"] is JsonValue slotValue && slotValue.TryGetValue<double>(out var s)
                && s == Math.Floor(s) && s >= int.MinValue && s <= int.MaxValue ? (int)s : 5, 1, 64),
            _ => 1,
        };
        // slotMax is truncated toward zero, and faceLock is read only from a real JSON boolean.
        int? slotMax = o["slotMax"] is JsonValue maxValue && maxValue.TryGetValue<double>(out var max) ? (int)max : null;
        bool? faceLock = o["faceLock"] is JsonValue lockValue && lockValue.GetValueKind() is JsonValueKind.True or JsonValueKind.False
            ? lockValue.GetValue<bool>() : null;
        var faceMode = o["faceMode"] is JsonValue modeValue && modeValue.TryGetValue<string>(out var mode) ? mode : null;
        var enabledPlugins = o["enabledPlugins"] is JsonArray plugins
            ? plugins.Select(x => x?.GetValue<string>() ?? "").ToList() : null;
        return new PadConfig(slots, slotMax, faceLock, faceMode, enabledPlugins);
    }
    /// <summary>
    /// Builds a card-accepting pad zone with zero position and size; the plugin list is copied.
    /// </summary>
    private static AddZoneStep PadZone(string? role, StepAddress address, string subType, int slots, int slotMax, bool faceLock,
        string faceMode, List<RuleInstance> rules, List<string> enabledPlugins) => new()
    {
        Description = role ?? "",
        Role = role ?? "",
        Address = address,
        SubType = subType,
        PositionXMm = 0d,
        PositionYMm = 0d,
        WidthMm = 0d,
        HeightMm = 0d,
        Render = new ZoneRender
        {
            Type = "pad",
            ContainerKind = "pad",
            Layout = "single",
            Accepts = "cards",
            FaceUp = true,
            Slots = slots,
            SlotMax = slotMax,
            Stacking = false,
            Organic = false,
            Color = "",
            SlotColors = null,
            FaceMode = faceMode,
            FaceLock = faceLock,
            TrickMode = false,
            Rules = rules,
            EnabledPlugins = enabledPlugins.ToList(),
        },
    };
    // -1 is unlimited.
    private static int CapacityFor(AddZoneStep z)
    {
        // Example: SlotMax 4 gives 4, while 0 or 999 give -1.
        var max = z.Render.SlotMax;
        if (max <= 0 || max >= 999) return -1;
        return z.Render.SlotMax;
    }
    private static bool GridCellExists(GridLayer? layer, int rows, int cols, int rowTop, int col)
    {
        // rowTop counts from the top row; anything outside the grid does not exist.
        if (rowTop < 0 || rowTop >= rows || col < 0 || col >= cols) return false;
        // A hex grid with shorter odd rows lacks their last cell.
        if (layer is { Hex: true, HexOddRowsShorter: true } && rowTop % 2 == 1 && col == cols - 1) return false;
        // Cells listed as holes are missing too.
        return !(layer?.Holes.Any(h => h.Row == rowTop && h.Col == col) ?? false);
    }
    private static uint Fnv(string id)
    {
        var hash = 2166136261u;
        for (var i = 0; i < id.Length; i++)
        {
            hash = (hash ^ id[i]) * 16777619u;
            if (char.IsHighSurrogate(id[i]) && i + 1 < id.Length && char.IsLowSurrogate(id[i + 1]))
                i++;
        }
        return hash;
    }
    private static int PackTrackCell(int x, int trackSequence)
    {
        if (x < 0 || x > 511 || trackSequence < 0 || trackSequence > 4194303)
            throw new SetupCompileException("Track address exceeds its coordinate or identity range");
        return trackSequence * 512 + x;
    }
    // Two zones/grids may share an address only when neither is board-owned.
    private static void CheckAddressCollisions(List<SetupStep> steps, Dictionary<SetupStep, BoardMeta> meta)
    {
        // Remembers, per address, whether any step seen there was board-owned.
        var seen = new Dictionary<string, bool>(StringComparer.Ordinal);
        foreach (var step in steps)
        {
            StepAddress? address = step switch
            {
                AddZoneStep z => z.Address,
                AddGridStep g => g.Address,
                _ => null,
            };
            if (address == null) continue;
            var key = $"{address.ComponentType}|{address.SiteIndex}|{address.GroupIndex}|{address.SequenceIndex}";
            // Track-group addresses and pads with a ContainerId count as board-owned.
            var boardOwned = address.GroupIndex == TrackGroup || meta.TryGetValue(step, out var m) && m.ContainerId != null;
            // Example: two plain zones at one address pass, but a track space after a plain zone,
            // or a plain zone after a track space, fails.
            if (seen.TryGetValue(key, out var prior) && (boardOwned | prior))
                throw new SetupCompileException("Board container address collision");
            seen[key] = boardOwned | prior;
        }
    }
    // A grid keeps its seq as its index when free at its site; the rest take the lowest free index.
    private static Dictionary<AddGridStep, int> GridIndices(List<AddGridStep> grids, Func<AddGridStep, Addr> addressOf)
    {
        var indices = new Dictionary<AddGridStep, int>();
        var used = new Dictionary<string, HashSet<int>>(StringComparer.Ordinal);
        var pending = new List<AddGridStep>();
        // Indices are unique per site and cell group; here the cell group comes from the cell
        // subtype alone.
        string SiteKey(AddGridStep g) =>
            $"{addressOf(g).Site}|{(g.CellSubType == "HexGridItem" ? HexGridItemGroup : GridItemGroup)}";
        // Grids are visited by group then seq, so when two claim the same seq the lower group
        // keeps it.
        foreach (var g in grids.OrderBy(g => addressOf(g).Group).ThenBy(g => addressOf(g).Seq))
        {
            var key = SiteKey(g);
            if (!used.TryGetValue(key, out var taken))
                used[key] = taken = new HashSet<int>();
            var seq = addressOf(g).Seq;
            // Seqs outside 0..2047, or already taken at this site and cell group, go to the
            // pending list.
            if (seq >= 0 && seq <= 2047 && taken.Add(seq)) indices[g] = seq;
            else pending.Add(g);
        }
        // Example: two grids at one site both at seq 0: the first keeps 0 and the second gets 1.
        foreach (var g in pending)
        {
            var taken = used[SiteKey(g)];
            var next = 0;
            while (taken.Contains(next)) next++;
            if (next > 2047)
                throw new SetupCompileException("Too many grids at the same site");
            indices[g] = next;
            taken.Add(next);
        }
        return indices;
    }
    private static int PackGridCell(int col, int row, int index)
    {
        // Fields: col in bits 15-24, row in bits 5-14, the index's low five bits in 0-4 and its
        // high six bits in 25-30. Example: col 2, row 3, index 33 gives 65536 + 96 + 1 + 33554432
        // = 33620065.
        if (col < 0 || col > 1023 || row < 0 || row > 1023 || index < 0 || index > 2047)
            throw new SetupCompileException("Grid address exceeds its coordinate or identity range");
        return col << 15 | row << 5 | (index & 31) | (index >> 5) << 25;
    }
    private static string GridGuid(int site, int group, int index)
    {
        // Hex pads to eight digits; a negative number keeps its leading minus before padding.
        static string Hex(int n) => (n < 0 ? "-" + (-(long)n).ToString("x") : n.ToString("x")).PadLeft(8, '0');
        var groupHex = Hex(group);
        var indexHex = Hex(index);
        // Example: site 0, group 12, index 3 gives a last field of 00000000 followed by 0003.
        return $"b04d0000-{groupHex.Substring(groupHex.Length - 4)}-4000-8000-{Hex(site)}{indexHex.Substring(indexHex.Length - 4)}";
    }
    private static JsonObject TargetZone(int ct, int site, int group, int seq) => new()
    {
        ["ct"] = ct,
        ["site"] = site,
        ["group"] = group,
        ["seq"] = seq,
    };
    private static CompiledComponent Holder(string id, string subType, int site) => new()
    {
        ComponentId = id,
        ComponentType = "DeckOfCards",
        ComponentSubType = subType,
        Address = new CompiledAddress(CtDeckOfCards, site, DeckOfCardsGroup, 0),
        Properties = new OrderedDictionary<string, string>(),
        Capacity = -1,
    };
    private static void FaceLockProps(OrderedDictionary<string, string> props, bool locked, string? mode)
    {
        // Unlocked pads get no face properties, and any mode other than up or down is stored as
        // keep.
        if (!locked) return;
        props["FaceLock"] = "1";
        props["FaceMode"] = mode is "up" or "down" ? mode : "keep";
    }
    /// <summary>
    /// Falls back when the key is missing or does not hold an int.
    /// </summary>
    private static int IntOr(JsonObject op, string key, int fallback) =>
        op.TryGetPropertyValue(key, out var node) && node is JsonValue value && value.TryGetValue<int>(out var result)
            ? result : fallback;
    private static string StringList(IEnumerable<string> items) =>
        SetupTimelineStrictReader.JsonStringify(new JsonArray(items.Select(x => (JsonNode?)x).ToArray()));
    /// <summary>
    /// The plugin is omitted when null, and config values are written as JSON strings.
    /// </summary>
    private static string RulesToJson(List<RuleInst> rules)
    {
        var array = new JsonArray();
        foreach (var rule in rules)
        {
            var config = new JsonObject();
            foreach (var (name, value) in rule.Config)
                config[name] = value;
            var entry = new JsonObject { ["id"] = rule.Id };
            if (rule.Plugin != null) entry["plugin"] = rule.Plugin;
            entry["config"] = config;
            array.Add(entry);
        }
        return SetupTimelineStrictReader.JsonStringify(array);
    }
    // Key/value pairs of a config value, enumerated the way JS Object.entries does.
    private static IEnumerable<KeyValuePair<string, JsonElement>> Entries(JsonElement? value)
    {
        // Numbers, booleans and null yield nothing; a string yields its characters under index
        // keys.
        if (value is not { } e) yield break;
        if (e.ValueKind == JsonValueKind.Object)
        {
            foreach (var prop in e.EnumerateObject())
                yield return new KeyValuePair<string, JsonElement>(prop.Name, prop.Value);
        }
        else if (e.ValueKind == JsonValueKind.Array)
        {
            var i = 0;
            foreach (var item in e.EnumerateArray())
                yield return new KeyValuePair<string, JsonElement>((i++).ToString(CultureInfo.InvariantCulture), item);
        }
        else if (e.ValueKind == JsonValueKind.String)
        {
            var i = 0;
            foreach (var ch in e.GetString()!)
                yield return new KeyValuePair<string, JsonElement>((i++).ToString(CultureInfo.InvariantCulture),
                    JsonSerializer.SerializeToElement(ch.ToString()));
        }
    }
    /// <summary>
    /// JS truthiness: false, null, empty string and zero are falsy, while objects and arrays, even
    /// empty ones, are truthy.
    /// </summary>
    private static bool IsTruthy(JsonElement v) => v.ValueKind switch
    {
        JsonValueKind.Undefined or JsonValueKind.False or JsonValueKind.Null => false,
        JsonValueKind.String => v.GetString() != "",
        JsonValueKind.Number => v.GetDouble() != 0d,
        _ => true,
    };
    private static string Stringify(JsonElement v) =>
        SetupTimelineStrictReader.JsonStringify(JsonNode.Parse(v.GetRawText()));
    // JS String(value) of a JSON value.
    private static string JsStringOf(JsonElement v) => v.ValueKind switch
    {
        JsonValueKind.String => v.GetString()!,
        JsonValueKind.Number => SetupTimelineStrictReader.JsNumber(v.GetDouble()),
        JsonValueKind.True => "true",
        JsonValueKind.False => "false",
        JsonValueKind.Null => "null",
        JsonValueKind.Array => string.Join(",", v.EnumerateArray().Select(e => e.ValueKind == JsonValueKind.Null ? "" : JsStringOf(e))),
        _ => "[object Object]",
    };
    /// <summary>
    /// Used to build rule ids, where a null plugin name shows as undefined.
    /// </summary>
    private static string JsString(string? s) => s ?? "undefined";
    /// <summary>
    /// A value id seen twice keeps the entry of the last keyword that lists it.
    /// </summary>
    private static Dictionary<string, ValueMeta> ValueMap(KeywordManifest? manifest)
    {
        var map = new Dictionary<string, ValueMeta>(StringComparer.Ordinal);
        foreach (var keyword in manifest?.Keywords ?? new List<KeywordEntry>())
        {
            for (var i = 0; i < keyword.Values.Count; i++)
            {
                var value = keyword.Values[i];
                if (value != null)
                    map[value.Id] = new ValueMeta(keyword.Name, value.Raw, string.IsNullOrEmpty(value.Label) ? null : value.Label, i);
            }
        }
        return map;
    }
    // Each deck placement materializes its named definition once; definitions no placement
    // names follow after the placements.
    private static List<CompiledDeck> CardDecks(IReadOnlyList<PlaceComponentStep> deckSteps,
        IReadOnlyList<DORROVAN.Shared.Models.DeckDefinition> defs, KeywordManifest? manifest, List<string> diagnostics)
    {
        var infos = new List<CompiledDeck>();
        // Without definitions no decks are built and unknown deck ids go unreported.
        if (defs.Count == 0) return infos;
        var values = ValueMap(manifest);
        var used = new HashSet<int>();
        for (var d = 0; d < deckSteps.Count; d++)
        {
            var step = deckSteps[d];
            var defIndex = DefIndexForDeckId(defs, step.DeckId);
            if (defIndex >= 0)
            {
                // Only the first placement naming a definition materializes it; later placements
                // of the same definition add no deck.
                if (used.Add(defIndex))
                {
                    var home = step.Address;
                    Add(defs[defIndex], d, home != null ? $"{home.ComponentType}-{home.SiteIndex}-{home.GroupIndex}-{home.SequenceIndex}" : null);
                }
            }
            else
            {
                diagnostics.Add($"[felt] deck placement {d} (DeckId {JsonSerializer.Serialize(step.DeckId ?? "")}) names no deck of this project — " +
                    "its holder stays empty; no other deck is substituted (#3441)");
            }
        }
        // Example: three placements and four definitions of which two are used leave the unused
        // ones with indices 3 and 4.
        var next = deckSteps.Count;
        for (var k = 0; k < defs.Count; k++)
            if (!used.Contains(k))
                Add(defs[k], next++, null);
        return infos;

        void Add(DORROVAN.Shared.Models.DeckDefinition def, int index, string? dh)
        {
            var cards = DeckCards(def, values, dh);
            // A definition with no cards produces no deck, though its index is still consumed.
            if (cards.Count == 0) return;
            infos.Add(new CompiledDeck
            {
                DeckGuid = $"deck-{index}",
                DeckName = def.DeckName ?? "deck",
                DeckIndex = index,
                SequenceIndex = 0,
                Cards = cards,
            });
        }
    }
    // A DeckId is "<prefix>:<generation group id>" or the bare group id.
    private static int DefIndexForDeckId(IReadOnlyList<DORROVAN.Shared.Models.DeckDefinition> defs, string? deckId)
    {
        // Example: "abc:g7" looks up group g7, and the first definition holding that group wins.
        var id = deckId ?? "";
        var colon = id.IndexOf(':', StringComparison.Ordinal);
        var groupId = colon >= 0 ? id.Substring(colon + 1) : id;
        if (groupId.Length == 0) return -1;
        for (var d = 0; d < defs.Count; d++)
            if ((defs[d].GenerationGroups ?? new List<DORROVAN.Shared.Models.DeckGenerationGroup>()).Any(g => g.Id == groupId))
                return d;
        return -1;
    }
    private static List<CompiledCard> DeckCards(DORROVAN.Shared.Models.DeckDefinition def, Dictionary<string, ValueMeta> values, string? dh)
    {
        var cards = new List<CompiledCard>();
        foreach (var group in def.GenerationGroups ?? new List<DORROVAN.Shared.Models.DeckGenerationGroup>())
        {
            foreach (var card in group.CardInstances ?? new List<DORROVAN.Shared.Models.CardInstanceData>())
            {
                var data = new JsonObject();
                var details = new JsonArray();
                foreach (var entry in card.CurrentCardValues ?? new List<CardValueEntry>())
                {
                    // Values with unknown ids or no keyword name are skipped.
                    if (!values.TryGetValue(entry.KeywordValueId, out var meta) || meta.Name.Length == 0) continue;
                    data[meta.Name] = meta.Raw;
                    details.Add(new JsonObject
                    {
                        ["n"] = meta.Name,
                        ["i"] = meta.Index,
                        ["l"] = meta.Label ?? meta.Raw,
                        ["v"] = meta.Raw,
                    });
                }
                // ShortPieceName gives the display name, else the card name is used.
                var name = data["ShortPieceName"]?.GetValue<string>();
                if (details.Count > 0) data["_details"] = details;
                if (dh != null) data["dh"] = dh;
                var json = SetupTimelineStrictReader.JsonStringify(data);
                // A quantity of 0 or less still yields one copy; copies differ only in the #n guid
                // suffix and share the same JSON.
                var quantity = card.Quantity > 0 ? card.Quantity : 1;
                name ??= card.CardName ?? "";
                for (var copy = 0; copy < quantity; copy++)
                    cards.Add(new CompiledCard($"{card.CardGuid}#{copy}", name, json));
            }
        }
        return cards;
    }
    private static IEnumerable<CompiledDeck> DiceDecks(IReadOnlyList<PlaceComponentStep> placements,
        IReadOnlyDictionary<string, DiceDefinition> dice, int firstDeckIndex)
    {
        for (var i = 0; i < placements.Count; i++)
        {
            var p = placements[i];
            var uid = p.DiceUid ?? "";
            (int Sides, string Name)? known = dice.TryGetValue(uid, out var def) && uid.Length > 0
                ? (def.Sides >= 2 ? def.Sides : 6, string.IsNullOrEmpty(def.CardName) ? "Dice" : def.CardName)
                : null;
            // Sides come from the placement, then a known definition (where below 2 becomes 6),
            // then 6, and are never below 2.
            var sides = Math.Max(2, p.Sides ?? known?.Sides ?? 6);
            // The starting face is clamped into 1..sides; a d20 with face 25 starts on 20.
            var face = Math.Min(sides, Math.Max(1, p.Face ?? 1));
            // Dice without a definition name are called Coin for two sides, otherwise d<sides>.
            var name = known?.Name ?? (sides == 2 ? "Coin" : $"d{sides}");
            var payload = new JsonObject { ["dice"] = new JsonObject { ["u"] = uid, ["s"] = sides, ["f"] = face } };
            yield return new CompiledDeck
            {
                DeckGuid = $"dice-{i}",
                DeckName = name,
                DeckIndex = firstDeckIndex + i,
                SequenceIndex = 0,
                Cards = [new CompiledCard($"dice:{uid}#{i}", name, SetupTimelineStrictReader.JsonStringify(payload))],
            };
        }
    }
    private static IEnumerable<CompiledDeck> MeepleDecks(IReadOnlyList<PlaceComponentStep> placements, int firstDeckIndex)
    {
        for (var i = 0; i < placements.Count; i++)
        {
            var p = placements[i];
            var uid = p.MeepleUid ?? "";
            var builtin = BuiltinMeeples.TryGetValue(uid, out var known);
            var color = p.Color ?? (builtin ? known.Color : "#888888");
            var name = builtin ? known.Name : "Meeple";
            var meeple = new JsonObject { ["u"] = uid, ["c"] = color };
            // Scale is stored only when it is finite, within 0.25..2.5 and not 1.
            if (p.Scale is double scale && double.IsFinite(scale) && scale >= 0.25 && scale <= 2.5 && scale != 1d)
                meeple["k"] = scale;
            yield return new CompiledDeck
            {
                DeckGuid = $"meeple-{i}",
                DeckName = name,
                DeckIndex = firstDeckIndex + i,
                SequenceIndex = 0,
                Cards = [new CompiledCard($"meeple:{uid}#{i}", name,
                    SetupTimelineStrictReader.JsonStringify(new JsonObject { ["meeple"] = meeple }))],
            };
        }
    }
    public static bool WireFeltRules(SetupTimeline timeline, SetupCompileResult world)
    {
        ArgumentNullException.ThrowIfNull(world);
        return WireFeltRules(timeline, world.Components);
    }
    // Attach the timeline's ruleset, flow, scoring and phases (plus seats, zones, hands and
    // deck homes) to the component hosting the setup program. False when there is nothing to wire.
    public static bool WireFeltRules(SetupTimeline timeline, IReadOnlyList<CompiledComponent> components)
    {
        ArgumentNullException.ThrowIfNull(timeline);
        ArgumentNullException.ThrowIfNull(components);
        var steps = timeline.Steps.Where(s => s.Disabled != true).ToList();
        // Only the first step of each kind counts.
        var ruleset = steps.OfType<SetRulesetStep>().FirstOrDefault()?.Ruleset;
        var flow = steps.OfType<SetGameFlowStep>().FirstOrDefault()?.GameFlow;
        var scoring = steps.OfType<SetScoringStep>().FirstOrDefault()?.Scoring;
        var phases = steps.OfType<SetPhasesStep>().FirstOrDefault()?.Phases;
        if (!ruleset.HasValue && !flow.HasValue && !scoring.HasValue && !phases.HasValue) return false;
        // Host: the component holding the setup program, else the first pad, else the box; First
        // throws if none of these exists.
        var host = components.FirstOrDefault(c => c.Properties.ContainsKey("pluginConfig:GenericSetup:program"))
            ?? components.FirstOrDefault(c => c.ComponentId.StartsWith("pad-", StringComparison.Ordinal))
            ?? components.First(c => c.ComponentId == "box");
        var props = host.Properties;
        var plugins = EnabledPluginsOf(props.TryGetValue("EnabledPlugins", out var enabled) ? enabled : null);
        // FeltRules and FeltMoveTriggers are added once each, keeping any plugins already listed.
        if (!plugins.Contains(FeltRulesPlugin)) plugins.Add(FeltRulesPlugin);
        if (!plugins.Contains(FeltRulesMovePlugin)) plugins.Add(FeltRulesMovePlugin);
        props["EnabledPlugins"] = StringList(plugins);
        // The JSON values are stored as their raw text.
        if (ruleset is { } rulesetValue) props[FeltRulesConfigPrefix + "ruleset"] = rulesetValue.GetRawText();
        if (flow is { } flowValue) props[FeltRulesConfigPrefix + "flow"] = flowValue.GetRawText();
        if (scoring is { } scoringValue) props[FeltRulesConfigPrefix + "scoring"] = scoringValue.GetRawText();
        if (phases is { } phasesValue) props[FeltRulesConfigPrefix + "phases"] = phasesValue.GetRawText();
        var seats = new JsonArray();
        foreach (var player in steps.OfType<AddPlayerStep>())
        {
            var seat = new JsonObject { ["seat"] = player.Seat, ["edge"] = player.Edge };
            if (player.Along is double along) seat["along"] = along;
            seats.Add(seat);
        }
        props[FeltRulesConfigPrefix + "seats"] = SetupTimelineStrictReader.JsonStringify(seats);
        // With a ruleset whose Turn.Budget.ActorOnly is true, every card-accepting zone gets the
        // turn gate.
        var gate = BudgetActorOnly(ruleset);
        var zones = new JsonArray();
        foreach (var zone in steps.OfType<AddZoneStep>())
        {
            var a = zone.Address;
            // A legacy hand address carries the seat in its seq.
            var legacyHand = a.GroupIndex == HandGroup && a.SiteIndex == 0;
            // Example: Group 6, Site 0, Seq 1 matches the hand component at site 2, seq 0.
            var site = legacyHand ? a.SequenceIndex + 1 : a.SiteIndex;
            var seq = legacyHand ? 0 : a.SequenceIndex;
            // Components are matched by site, group and seq only; a zone with no matching
            // component fails the compile.
            var component = components.FirstOrDefault(c =>
                    c.Address.SiteIndex == site && c.Address.GroupIndex == a.GroupIndex && c.Address.SequenceIndex == seq)
                ?? throw new SetupCompileException($"FeltRules: zone '{zone.Role}' at {site}-{a.GroupIndex}-{seq} compiled to no component");
            // Seats below 1 are not written as an OwnerSeat property, though the zone entry below
            // still records any owner.
            if (zone.OwnerSeat is int owner && owner >= 1)
                component.Properties["OwnerSeat"] = owner.ToString(CultureInfo.InvariantCulture);
            if (gate && zone.Render.Accepts == "cards")
                EnableGate(component.Properties);
            // Positions are rounded to whole millimetres.
            var entry = new JsonObject
            {
                ["site"] = site,
                ["group"] = a.GroupIndex,
                ["seq"] = seq,
                ["role"] = zone.Role,
                ["accepts"] = zone.Render.Accepts,
                ["slots"] = zone.Render.Slots,
                ["x"] = (int)Math.Round(zone.PositionXMm),
                ["y"] = (int)Math.Round(zone.PositionYMm),
            };
            if (zone.OwnerSeat is int ownerSeat) entry["owner"] = ownerSeat;
            if (zone.Render.Dual == true) entry["dual"] = true;
            if (zone.Render.AutoFill == true) entry["autoFill"] = true;
            zones.Add(entry);
        }
        props[FeltRulesConfigPrefix + "zones"] = SetupTimelineStrictReader.JsonStringify(zones);
        props[FeltRulesConfigPrefix + "handsEnabled"] = timeline.HandsEnabled != false ? "true" : "false";
        var hands = new JsonArray();
        // Hands come from the compiled components, whose site is the seat.
        foreach (var hand in components.Where(c => c.ComponentSubType == "Hand" && c.Address.GroupIndex == HandGroup))
            hands.Add(new JsonObject
            {
                ["seat"] = hand.Address.SiteIndex,
                ["site"] = hand.Address.SiteIndex,
                ["group"] = hand.Address.GroupIndex,
                ["seq"] = hand.Address.SequenceIndex,
            });
        props[FeltRulesConfigPrefix + "hands"] = SetupTimelineStrictReader.JsonStringify(hands);
        var deckHomes = new JsonArray();
        foreach (var p in steps.OfType<PlaceComponentStep>())
        {
            // Only deck placements with both an address and a DeckId are listed.
            if (p.ComponentKind != "Deck" || p.Address is not { } home || p.DeckId is not { } deckId) continue;
            deckHomes.Add(new JsonObject
            {
                ["home"] = $"{home.ComponentType}-{home.SiteIndex}-{home.GroupIndex}-{home.SequenceIndex}",
                ["deck"] = deckId,
            });
        }
        props[FeltRulesConfigPrefix + "decks"] = SetupTimelineStrictReader.JsonStringify(deckHomes);
        return true;
    }
    /// <summary>
    /// True only when the value is the JSON literal true.
    /// </summary>
    private static bool BudgetActorOnly(JsonElement? ruleset) =>
        ruleset is { ValueKind: JsonValueKind.Object } r
        && r.TryGetProperty("Turn", out var turn) && turn.ValueKind == JsonValueKind.Object
        && turn.TryGetProperty("Budget", out var budget) && budget.ValueKind == JsonValueKind.Object
        && budget.TryGetProperty("ActorOnly", out var actorOnly)
        && actorOnly.ValueKind == JsonValueKind.True;
    /// <summary>
    /// Names compare through PluginKey.ToKey; LiveBuiltinPluginOverlay uses this to decide whether
    /// FeltTurnGate is added.
    /// </summary>
    public static bool EnablesPlugin(IReadOnlyDictionary<string, string> props, string plugin) =>
        EnabledPluginsOf(props.TryGetValue("EnabledPlugins", out var json) ? json : null)
            .Any(n => PluginKey.ToKey(n) == PluginKey.ToKey(plugin));
    /// <summary>
    /// A missing property gives an empty list, and null entries become empty names.
    /// </summary>
    private static List<string> EnabledPluginsOf(string? json) =>
        json != null && JsonNode.Parse(json) is JsonArray array
            ? array.Select(n => n?.GetValue<string>() ?? "").ToList()
            : new List<string>();
    // Turn the turn gate on for a pad, adding its rule instance when the pad already carries rules.
    private static void EnableGate(IDictionary<string, string> props)
    {
        var plugins = EnabledPluginsOf(props.TryGetValue("EnabledPlugins", out var json) ? json : null);
        if (!plugins.Contains(FeltRulesGatePlugin)) plugins.Add(FeltRulesGatePlugin);
        props["EnabledPlugins"] = StringList(plugins);
        // The rule instance is added only to a pad that already has a non-empty rule list without
        // a gate rule; other pads get the plugin through EnabledPlugins alone.
        if (!props.TryGetValue("RuleInstances", out var rulesJson)) return;
        if (JsonNode.Parse(rulesJson) is not JsonArray rules || rules.Count == 0) return;
        if (rules.Any(i => i is JsonObject o && o["plugin"] is JsonValue v && v.GetValue<string>() == FeltRulesGatePlugin)) return;
        rules.Add(new JsonObject
        {
            ["id"] = FeltRulesGateInstanceId,
            ["plugin"] = FeltRulesGatePlugin,
            ["config"] = new JsonObject(),
        });
        props["RuleInstances"] = SetupTimelineStrictReader.JsonStringify(rules);
    }
    /// <summary>
    /// Entries without source files are dropped.
    /// </summary>
    private static List<CompiledPluginSpec> Plugins(IReadOnlyDictionary<string, PluginInfoEntry>? pluginInfo) =>
        (pluginInfo ?? new Dictionary<string, PluginInfoEntry>())
            .Where(e => e.Value?.SourceFiles is { Count: > 0 })
            .Select(e =>
            {
                var name = e.Value.Name ?? "";
                // The display name is kept when it normalizes to the dictionary key; otherwise the
                // key is used as the name. Example: "Enforce Max Cards" under key
                // "enforcemaxcards" keeps its display name.
                return new CompiledPluginSpec(Normalized(name) == e.Key ? name : e.Key,
                    new Dictionary<string, string>(e.Value.SourceFiles));
            })
            .ToList();
    private static string Normalized(string name) =>
        new(name.Replace('İ', 'i').ToLowerInvariant().Where(c => c is >= 'a' and <= 'z' or >= '0' and <= '9').ToArray());
}
