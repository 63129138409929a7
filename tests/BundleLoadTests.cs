using System.Text.Json.Nodes;
using DORROVAN.Shared.Data;

namespace lanrovel.Tests;

/// <summary>
/// botrun's load path through DORROVAN.Shared: a project folder assembled, its setup timeline
/// read strictly, compiled and turned into engine components.
/// </summary>
public class BundleLoadTests : IDisposable
{
    /// <summary>
    /// A step's $type is an assembly-qualified type name. {0} takes the step kind, e.g.
    /// "AddPlayer".
    /// </summary>
    private const string Step = "DORROVAN.Shared.Data.{0}Step, WelroTo";
    /// <summary>
    /// xUnit makes a new instance for each test, so every test gets its own folder. Dispose deletes
    /// it with its contents.
    /// </summary>
    private readonly string _dir = Path.Combine(Path.GetTempPath(), "bundle-load-" + Guid.NewGuid().ToString("N"));

    public void Dispose()
    {
        if (Directory.Exists(_dir)) Directory.Delete(_dir, true);
    }

    private static string Kind(string kind) => string.Format(Step, kind);

    /// <summary>
    /// Only the group varies: component type 1, site 0, sequence 0.
    /// </summary>
    private static JsonObject Address(int group) => new()
    {
        ["ComponentType"] = 1, ["SiteIndex"] = 0, ["GroupIndex"] = group, ["SequenceIndex"] = 0,
    };

    private static string Timeline(params JsonObject[] steps) => new JsonObject
    {
        ["Version"] = 1,
        ["Seed"] = 7,
        ["ViewMode"] = "Table",
        ["Steps"] = new JsonArray(steps),
        ["ReferencedPlugins"] = new JsonArray(),
    }.ToJsonString();

    private static JsonObject StockZone() => new()
    {
        ["$type"] = Kind("AddZone"),
        ["Address"] = Address(0),
        ["Role"] = "Stock",
        ["SubType"] = "StockPile",
        ["PositionXMm"] = 0, ["PositionYMm"] = 0, ["WidthMm"] = 70, ["HeightMm"] = 95,
        ["Render"] = new JsonObject
        {
            ["type"] = "pad", ["containerKind"] = "pile", ["layout"] = "single", ["accepts"] = "cards",
            ["faceUp"] = false, ["slots"] = 1, ["slotMax"] = 0, ["stacking"] = true, ["organic"] = false,
            ["color"] = "#336699", ["slotColors"] = new JsonArray(), ["faceMode"] = "keep",
            ["faceLock"] = false, ["trickMode"] = false,
        },
    };

    private void Write(string path, string text)
    {
        var full = Path.Combine(_dir, path);
        Directory.CreateDirectory(Path.GetDirectoryName(full)!);
        File.WriteAllText(full, text);
    }

    [Fact]
    public async Task HandMadeFolderAssemblesReadsCompilesAndBecomesEngineComponents()
    {
        Write("envelopes/pf1.playfield.file", "x");
        // NumberOfPlayers 4 is overridden below by the timeline's two AddPlayer steps.
        Write("playfields/pf1.playfield-definition.json", """{"CardName":"Demo","NumberOfPlayers":4}""");
        Write("playfields/pf1.setup-timeline.json", Timeline(
            new JsonObject { ["$type"] = Kind("AddPlayer"), ["Seat"] = 1, ["Edge"] = "bottom" },
            new JsonObject { ["$type"] = Kind("AddPlayer"), ["Seat"] = 2, ["Edge"] = "top" },
            StockZone(),
            new JsonObject { ["$type"] = Kind("PlaceComponent"), ["ComponentKind"] = "Deck", ["DeckId"] = "proj:g1", ["Address"] = Address(0) },
            new JsonObject { ["$type"] = Kind("Shuffle"), ["ZoneSel"] = Address(0) },
            new JsonObject { ["$type"] = Kind("Deal"), ["SrcSel"] = Address(0), ["CardsPerHand"] = 2, ["FaceUp"] = false }));
        Write("envelopes/d1.deckcomposer.file", "x");
        Write("decks/d1.deck-definition.json", """
            {"DeckName":"Cards","GenerationGroups":[{"Id":"g1","CardInstances":[
              {"CardGuid":"c1","CardName":"Ace","Quantity":2,"CurrentCardValues":[{"KeywordValueId":"v1"}]},
              {"CardGuid":"c2","CardName":"King"}]}]}
            """);
        Write("p_keywordManifest.json", """{"Keywords":[{"Id":"k1","Name":"Rank","Values":[{"Id":"v1","Raw":"A","Label":"Ace"}]}]}""");

        var project = await BundleAssembler.AssembleAsync(new DirectoryProjectAssetSource(_dir), "proj", null);
        Assert.NotNull(project);
        Assert.Equal(SetupTimelineOrigin.Sidecar, project!.TimelineOrigin);
        // The timeline's two AddPlayer steps win over the definition's NumberOfPlayers.
        Assert.Equal(2, project.Seats);
        Assert.Equal("Demo", project.Game);

        var timeline = SetupTimelineStrictReader.Read(project.SetupTimelineJson);
        var world = SetupCompiler.Compile(timeline, project.CompileOptions());

        var deck = Assert.Single(world.Decks);
        Assert.Equal(["c1#0", "c1#1", "c2#0"], deck.Cards.Select(c => c.CardGuid));
        var ace = JsonNode.Parse(deck.Cards[0].OtherAttributes)!;
        // The keyword value v1 resolves through the manifest to its Raw text "A" under the keyword
        // name "Rank".
        Assert.Equal("A", (string)ace["Rank"]!);
        Assert.Equal("1-0-0-0", (string)ace["dh"]!);

        var (components, decks) = world.ToEngine();
        // Expected order: the stock pad, one hand per seat, the deck, then freeform and box.
        Assert.Equal(["pad-0-0-0", "hand-1", "hand-2", "deck-0", "freeform", "box"], components.Select(c => c.ComponentId));
        var hand2 = components.Single(c => c.ComponentId == "hand-2");
        // Seat 2's hand sits at site 2, group 6.
        Assert.Equal((1, 2, 6, 0), (hand2.Address.ComponentType, hand2.Address.SiteIndex, hand2.Address.GroupIndex, hand2.Address.SequenceIndex));
        Assert.Equal(-1, hand2.Capacity);
        Assert.Equal("deck-0", Assert.Single(decks).DeckGuid);

        // The seed program rides on the stock pile, with GenericSetup enabled there.
        var stock = components[0];
        Assert.Contains("GenericSetup", stock.Properties["EnabledPlugins"]);
        var program = JsonNode.Parse(stock.Properties["pluginConfig:GenericSetup:program"])!.AsArray();
        Assert.Equal(["shuffle", "deal"], program.Select(op => (string)op!["op"]!));
        Assert.Equal(2, (int)program[1]!["cardsPerHand"]!);
        Assert.Equal("Hand", (string)program[1]!["targetSubType"]!);
    }

    [Fact]
    public async Task APlayfieldIsFoundByItsCardNamePastAnotherWhoseDefinitionIsNotJson()
    {
        Write("envelopes/pf1.playfield.file", "x");
        // "{" is not valid JSON. Assembly must skip this playfield and keep searching rather than
        // fail.
        Write("playfields/pf1.playfield-definition.json", "{");
        Write("envelopes/pf2.playfield.file", "x");
        Write("playfields/pf2.playfield-definition.json", """{"CardName":"Second"}""");

        // The last argument picks the playfield by its CardName.
        var project = await BundleAssembler.AssembleAsync(new DirectoryProjectAssetSource(_dir), "proj", "Second");
        Assert.Equal("Second", project!.Game);
    }

    [Fact]
    public void DealToLegacyHandAddressesReachesEachSeatsHand()
    {
        // An older timeline names a hand at site 0 with the seat in the seq.
        JsonObject Hand(int seq) => new() { ["ComponentType"] = 1, ["SiteIndex"] = 0, ["GroupIndex"] = 6, ["SequenceIndex"] = seq };
        var timeline = SetupTimelineStrictReader.Read(Timeline(
            new JsonObject { ["$type"] = Kind("AddPlayer"), ["Seat"] = 1 },
            new JsonObject { ["$type"] = Kind("AddPlayer"), ["Seat"] = 2 },
            StockZone(),
            new JsonObject { ["$type"] = Kind("Deal"), ["SrcSel"] = Address(0), ["TgtZones"] = new JsonArray(Hand(0), Hand(1)), ["CardsPerHand"] = 1, ["FaceUp"] = false }));

        var world = SetupCompiler.Compile(timeline, new SetupCompileOptions(true));

        var program = JsonNode.Parse(world.Components[0].Properties["pluginConfig:GenericSetup:program"])!.AsArray();
        var deal = program.Single(op => (string)op!["op"]! == "deal")!;
        Assert.Equal([(1, 0), (2, 0)], deal["tgtZones"]!.AsArray().Select(z => ((int)z!["site"]!, (int)z["seq"]!)));
    }

    [Fact]
    public void GridPlacingABoardTheProjectLacksFailsTheCompile()
    {
        var timeline = SetupTimelineStrictReader.Read(Timeline(new JsonObject
        {
            ["$type"] = Kind("AddGrid"), ["Description"] = "Map", ["Address"] = Address(12),
            ["Rows"] = 2, ["Cols"] = 2, ["Render"] = new JsonObject { ["boardUid"] = "gone" },
        }));

        // A board missing from the project fails the whole compile rather than dropping the grid.
        var ex = Assert.Throws<SetupCompileException>(() => SetupCompiler.Compile(timeline, new SetupCompileOptions(true)));
        Assert.Contains("'Map': board 'gone' is not one of the project's boards", ex.Message);
    }

    [Fact]
    public async Task RulesetStepWiresFeltRulesAndNeedsItsBuiltinSource()
    {
        var timeline = SetupTimelineStrictReader.Read(Timeline(
            new JsonObject { ["$type"] = Kind("AddPlayer"), ["Seat"] = 1 },
            new JsonObject { ["$type"] = Kind("SetRuleset"), ["Ruleset"] = new JsonObject { ["Turn"] = new JsonObject() } }));
        var world = SetupCompiler.Compile(timeline, new SetupCompileOptions(true));

        // WireFeltRules returns true when it has wired the rules onto a component.
        Assert.True(SetupCompiler.WireFeltRules(timeline, world));
        // With no program and no pad, the box hosts the rules.
        var box = world.Components.Single(c => c.ComponentId == "box");
        Assert.Equal("""["FeltRules","FeltMoveTriggers"]""", box.Properties["EnabledPlugins"]);
        Assert.Equal("""{"Turn":{}}""", box.Properties[SetupCompiler.FeltRulesConfigPrefix + "ruleset"]);

        var ex = await Assert.ThrowsAsync<InvalidOperationException>(() => LiveBuiltinPluginOverlay.ApplyAsync(
            world.Components, world.Plugins, _ => Task.FromResult<IReadOnlyDictionary<string, string>>(null!)));
        Assert.Equal("The FeltRules builtin source is unavailable.", ex.Message);
    }

    [Theory]
    [InlineData("""{"$type":"DORROVAN.Shared.Data.TeleportStep, WelroTo"}""", "$.Steps[0].$type", "unknown-type")]
    [InlineData("""{"$type":"DORROVAN.Shared.Data.AddPlayerStep, WelroTo","Seat":1,"Colour":"red"}""", "$.Steps[0].Colour", "unknown-member")]
    [InlineData("""{"$type":"DORROVAN.Shared.Data.AddPlayerStep, WelroTo","Seat":"one"}""", "$.Steps[0].Seat", "wrong-type")]
    [InlineData("""{"$type":"DORROVAN.Shared.Data.SetRuleStep, WelroTo"}""", "$.Steps[0]", "missing")]
    public void StrictReaderRefusesABadStepWithItsIssue(string step, string path, string kind)
    {
        // Each bad step is the only step in the timeline, so every issue path starts at
        // $.Steps[0].
        var json = Timeline(JsonNode.Parse(step)!.AsObject());

        var ex = Assert.Throws<SetupTimelineFormatException>(() => SetupTimelineStrictReader.Read(json));

        var issue = Assert.Single(ex.Issues);
        // Each bad step gives exactly one issue. The step with no members is reported as "missing"
        // at the step itself.
        Assert.Equal((path, kind), (issue.Path, issue.Kind));
    }
}
