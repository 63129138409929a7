using DORROVAN.Shared.Data;
using DORROVAN.Shared.Data.Scripting;
using DORROVAN.Shared.Geometry;
using DORROVAN.Shared.Localization;
using DORROVAN.Shared.Models;
using DORROVAN.Shared.Models.GameEngine;
using DORROVAN.Shared.Navigation;
using DORROVAN.Shared.Tutorials;
using lanrovel.plugins.models;
using lanrovel.shared.ClientServer.Models;

public class AppModelsTests
{
    [Fact]
    public void Navigation_RefusesATransitionItsRulesForbid_AndTakesAnAllowedOne()
    {
        var swapped = new List<string>();
        var nav = new ScreenNavigationController(new ScreenNavigationModel(), s => { swapped.Add(s); return true; });
        nav.RegisterScreens([ScreenNames.Login, ScreenNames.GamesLibrary, ScreenNames.GameComponents, ScreenNames.DeckComposer]);
        // With transitions not all allowed, only the Login to Games Library rule applies, so Deck
        // Composer is refused from Login.
        nav.ConfigureTransitions([new ScreenTransitionRule(ScreenNames.Login, [ScreenNames.GamesLibrary])], allowAllTransitions: false);
        nav.SetInitialScreen(ScreenNames.Login);

        Assert.False(nav.TransitionToScreen(ScreenNames.DeckComposer));
        // The swap callback runs only for a transition that is taken, so an empty list shows the
        // refusal changed no screen.
        Assert.Empty(swapped);
        // The deprecated name resolves to the Games Library, which the rule allows.
        Assert.True(nav.TransitionToScreen(ScreenNames.WorkshopDeprecated));
        Assert.Equal([ScreenNames.GamesLibrary], swapped);

        // The default up-link is permitted though no rule names it.
        nav.NotifyTransitionCompleted(ScreenNames.Login, ScreenNames.DeckComposer);
        Assert.True(nav.CanTransitionToScreen(ScreenNames.GameComponents));
        // Login has no rule from Deck Composer and is not its up-link, so it stays refused.
        Assert.False(nav.CanTransitionToScreen(ScreenNames.Login));
    }

    [Fact]
    public void GuidedDemo_ContinuationBeatsShareTheirHeadsStepNumber_AndTheNextBeatStartsTheNextStep()
    {
        var keys = GuidedDemoBeats.All.Select(b => b.Key).ToList();
        // c3 heads a chain: the beat right after it carries ContinuesPreviousStep.
        int c3 = keys.IndexOf("c3");
        Assert.True(GuidedDemoBeats.All[c3 + 1].ContinuesPreviousStep);

        var numbers = GuidedDemoBeats.StepNumbers;
        var head = numbers["c3"];
        Assert.Equal(head.Number, numbers["c4"].Number);
        Assert.Equal(head.Number, numbers["c5"].Number);
        Assert.True(head.HasSequel);
        Assert.False(numbers["c5"].HasSequel);
        var after = numbers[keys[keys.IndexOf("c5") + 1]];
        // Step numbers are strings, so they are parsed: a head numbered "3" gives the beat after
        // its chain "4".
        Assert.Equal(int.Parse(head.Number) + 1, int.Parse(after.Number));

        // The chain fills one unit: its members rise and its last lands on the whole step number.
        var progress = GuidedDemoBeats.StepProgress;
        Assert.True(progress["c3"] < progress["c4"] && progress["c4"] < progress["c5"]);
        // The comparison is to six decimal places, e.g. c5's progress must equal 3.0 when the head
        // is "3".
        Assert.Equal(int.Parse(head.Number), progress["c5"], 6);
    }

    [Fact]
    public void GameTurnDecoder_DecodesAStoredCardMoveTurn()
    {
        var payload = """
            {"MoveType":7,"Cards":[{"Rank":1,"Suit":0,"DisplayName":"Ace of Spades"}],
             "Source":{"ContainerIndex":0,"GroupIndex":1,"SequenceIndex":0},
             "Destination":{"ContainerIndex":2,"GroupIndex":3,"SequenceIndex":1}}
            """;
        var turn = GameTurnDecoder.Decode(new Rule_Engine_GameTurn(4, "t4", payload, "player: abc"), 4);

        Assert.True(turn.IsCardMove);
        Assert.False(turn.IsCommand);
        // The author text "player: abc" becomes "Player-abc".
        Assert.Equal("Player-abc", turn.Author);
        // The expected preview names the cards, the group and sequence of the source and the
        // destination, and the destination's container as the site.
        Assert.Equal("Card Move: Ace of Spades from Group 1 1 -> Group 3 2 (Site 2)", turn.PayloadPreview);
        var json = Newtonsoft.Json.Linq.JObject.Parse(turn.PayloadJson);
        Assert.Equal("CardMove", (string)json["Type"]!);
        // The re-serialized payload wraps the move under Data with Type "CardMove" and keeps its
        // move type and addresses.
        Assert.Equal((int)MoveTypes.MOVETYPE_USER, (int)json["Data"]!["MoveType"]!);
        Assert.Equal(3, (int)json["Data"]!["Destination"]!["GroupIndex"]!);
        Assert.Equal("User Card Move", GameTurnDecoder.GetMoveTypeDisplayName((MoveTypes)(int)json["Data"]!["MoveType"]!));

        // A move type outside the card moves is not decoded as one.
        Assert.False(GameTurnDecoder.Decode(new Rule_Engine_GameTurn(5, "t5", """{"MoveType":0}""", "x"), 5).IsCardMove);
    }

    /// <summary>
    /// The username repeats the uid. LastStatusChange defaults to 0 and orders players in open
    /// seating.
    /// </summary>
    static GamePlayer Player(string uid, int index, string status, long changed = 0) =>
        new() { UserUid = uid, Username = uid, Index = index, PlayerStatus = status, LastStatusChange = changed };

    [Fact]
    public void Lobby_BlocksOnPendingInvitesAndMissingSeats_AndSeatsABotHeldForfeitedSeat()
    {
        var options = new List<OpenInvitePlayfieldOption> { new("pf2", "Duel", 2) };
        var noHolders = new Dictionary<int, LobbyBotLevel>();

        // A "created" player counts as an invite not yet accepted, so the lobby waits for that
        // player.
        var invited = GameLobby.Build(options, [Player("host", 1, "active"), Player("guest", 2, "created")], noHolders, "host", false);
        Assert.Equal(LobbyStartBlocker.AwaitingHumans, invited.Blocker);
        Assert.False(invited.CanStart);
        Assert.Equal(["guest"], invited.WaitingFor);

        // A "left" player's seat is forfeited, which leaves the two-seat playfield one player
        // short.
        var alone = GameLobby.Build(options, [Player("host", 1, "active"), Player("gone", 2, "left")], noHolders, "host", false);
        Assert.Equal(LobbySeatKind.Forfeited, alone.Seats[1].Kind);
        Assert.Equal(LobbyStartBlocker.SeatsMissing, alone.Blocker);
        Assert.Equal(1, alone.MorePlayersNeeded);
        // PlanStart throws for a lobby that cannot start.
        Assert.Throws<InvalidOperationException>(() => GameLobby.PlanStart(alone, "T1"));

        // A bot holding the departed player's seat fills it and carries its level into the start.
        var held = GameLobby.Build(options, [Player("gone", 2, "left"), Player("host", 3, "active")],
            new Dictionary<int, LobbyBotLevel> { [2] = LobbyBotLevel.Hard }, "host", false, new HashSet<string> { "gone" });
        Assert.Equal(LobbySeatKind.Replaced, held.Seats[1].Kind);
        Assert.True(held.CanStart);
        var plan = GameLobby.PlanStart(held, "T1");
        Assert.Equal("pf2", plan.Playfield.Id);
        // The allocation puts the host on seat 1, and the held seat keeps index 2.
        Assert.Equal([("host", 1), ("gone", 2)], plan.Allocation.Select(a => (a.UserUid, a.PlayerIndex)));
        Assert.Equal(LobbyBotLevel.Hard, plan.Bots[2]);
    }

    [Fact]
    public void OpenSeating_KeepsHostAndClaimants_SeatsExtrasOldestFirst_AndLeavesOutThoseWithoutASeat()
    {
        var roster = new List<GamePlayer>
        {
            Player("host", 1, "active"),
            Player("claimant", 2, "created"),
            Player("late", 1, "active", changed: 20),   // shares the host's seat
            Player("early", 5, "active", changed: 10),  // not on a human seat
        };

        // Only seats 1, 2 and 3 are human seats.
        var map = OpenSeating.Reseat(roster, "host", [1, 2, 3]);

        // "early" gets seat 3 ahead of "late" (changed 10 before 20). "late" shares the host's
        // seat and no seat is left for it, so it is not in the map.
        Assert.Equal([("host", 1), ("claimant", 2), ("early", 3)], map!.Select(a => (a.UserUid, a.PlayerIndex)));
        // When every player already sits on a human seat of their own, Reseat gives null.
        Assert.Null(OpenSeating.Reseat([Player("host", 1, "active"), Player("claimant", 2, "created")], "host", [1, 2]));
    }

    [Fact]
    public void LibraryLabels_ReadTheirEnglishFromLocaleKeys_WithTheCallersValuesFilledIn()
    {
        // The expected text uses the same format strings, so the decimal separator follows the
        // current culture on both sides.
        Assert.Equal($"Poker ({63.5:0.#}x{88.9:0.#}mm)", CardSizeUtilities.GetInfoText(CardSizeType.Poker, 63.5f, 88.9f));
        Assert.Equal("Hexagon", CardOutlineGeometry.Label(CardShapeKind.Hexagon));
        Assert.Equal("Open project My Game", InstructionTextFormatter.FormatFromMachineForm("callTool", ["OpenProject", "My Game"]));
        // A player count of 1 gives the "solo game" wording.
        Assert.Equal("My Game is a solo game. Designed by Ann", GameCardPage.Description("My Game", "Ann", 1));
        // No shape or size shows a raw key.
        Assert.All(Enum.GetValues<CardShapeKind>(), k => Assert.DoesNotContain("_", CardOutlineGeometry.Label(k)));
        Assert.All(Enum.GetValues<CardSizeType>(), t => Assert.NotNull(Localizer.GetOrNull(CardSizeUtilities.GetUsedInKey(t))));
    }
}
