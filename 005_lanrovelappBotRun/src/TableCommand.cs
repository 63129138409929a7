/*
 * Plays one seeded game headlessly with bot strategies, replays the turns it submitted onto a new
 * server table through the lobby-in-game service, then reads the table back and counts matching
 * payloads. Create binds the command-line options to RunAsync, which runs in a fixed order:
 * synthesise the game, check the stored login, build a service container for the lobby and tables
 * client, create the table, wait to be seated, activate, play, end, poll. Two lobby events
 * complete TaskCompletionSources that gate the wait after creating and the wait after activating.
 * The exit code is 0 only when every played turn is stored with an identically serialised payload.
 */
namespace lanrovel.app.BotRun;

using System.Collections.Generic;
using System.CommandLine;
using System.CommandLine.Invocation;
using System.IO;
using System.Linq;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using lanrovel.client.CommonServices;
using lanrovel.client.FSM;
using lanrovel.client.Network;
using lanrovel.lib.BotRunner;
using lanrovel.lib.GameEngine.Simulation;
using lanrovel.lib.RuleEngine.Autoplay;
using lanrovel.shared.BGUI;
using lanrovel.shared.ClientServer.Common;
using lanrovel.shared.ClientServer.Models;

/// <summary>
/// Experiment: play a game — headlessly, with one or more bots — then store the completed game as
/// a table on the server, via the lobby-in-game flow: create the table, activate it, play every
/// synthesised turn, end it. Then read the table back and check what the server holds.
/// </summary>
internal static class TableCommand
{
    /// <summary>
    /// Builds the "table" subcommand; its handler passes the bound option values to RunAsync and
    /// sets the process exit code from the result.
    /// </summary>
    public static Command Create(ProjectLoader loader, AuthManagerFactory auth, ILoggerFactory loggerFactory, TextWriter report)
    {
        var server = new Option<string>("--server", () => "local",
            "Where the project is read from AND the table is stored.");
        var project = new Option<string>("--project", "The project's catalog uid.") { IsRequired = true };
        var playfield = new Option<string?>("--playfield", "The playfield: its envelope id or its name.");
        var seed = new Option<int>("--seed", () => 1, "The game's seed.");
        // Since AllowMultipleArgumentsPerToken is false, each seat=strategy pair needs its own
        // --seat flag.
        var seat = new Option<string[]>("--seat", "A seat's bot strategy, as seat=strategy.") { AllowMultipleArgumentsPerToken = false };
        var keepActive = new Option<bool>("--keep-active", "Leave the table active (DORROVAN-W can observe it) instead of ending it.");

        var command = new Command("table", "Experiment: play one game and store it as a table on the server, then read it back.");
        command.Add(server);
        command.Add(project);
        command.Add(playfield);
        command.Add(seed);
        command.Add(seat);
        command.Add(keepActive);
        // An absent --seat becomes an empty array rather than null, so SeatStrategyArgs.Parse
        // always receives a list.
        command.SetHandler(async context => context.ExitCode = await RunAsync(
            loader, auth, loggerFactory, report,
            context.Required(server),
            context.Required(project),
            context.Optional(playfield),
            context.Required(seed),
            context.Optional(seat) ?? [],
            context.Required(keepActive)));
        return command;
    }

    private static async Task<int> RunAsync(
        ProjectLoader loader,
        AuthManagerFactory auth,
        ILoggerFactory loggerFactory,
        TextWriter report,
        string server,
        string projectUid,
        string? playfield,
        int seed,
        string[] seats,
        bool keepActive)
    {
        var (strategies, seatFailure) = SeatStrategyArgs.Parse(seats);
        if (seatFailure is not null)
        {
            // Bad seat arguments exit with 2, keeping usage errors apart from the 1 used for
            // failures at run time.
            return Program.Fail(seatFailure, 2);
        }

        // 1. Synthesise the game headlessly.
        List<ValidTurn> turns;
        string gameName;
        string playfieldUid;
        int seatCount;
        // The runner is disposed when this block ends, so the game name, playfield uid, seat count
        // and turn list are copied out before then.
        await using (var runner = await loader.LoadAsync(server, null, projectUid, playfield))
        {
            (gameName, playfieldUid, seatCount) = (runner.Project.Game, runner.Project.PlayfieldEnvelopeId, runner.Project.Seats);
            var sim = await runner.StartAsync(seed);
            var result = await new HeadlessGameRunner(sim.Engine, () => sim.Sink.CurrentFsm, () => sim.Sink.DequeueManipulation(), "p1").RunAsync(
                new HeadlessRunOptions
                {
                    SeatCount = seatCount,
                    SeatStrategies = strategies,
                },
                default);
            report.WriteLine($"{gameName} (seed {seed}): {GameReport.Describe(result)}");
            report.WriteLine($"  {sim.Sink.SentTurns.Count} turn(s) submitted, {result.MoveScript.Count} bot action(s)");

            // Turns are numbered by their position in submission order. Each payload string is
            // parsed so that it is sent as JSON data rather than as a quoted string.
            turns = sim.Sink.SentTurns
                .Select((t, i) => new ValidTurn(ParsePayload(t.Payload), i, "", t.Author, GameTurnType.Ordered))
                .ToList();
            foreach (var by in sim.Sink.SentTurns.GroupBy(t => t.Author))
            {
                report.WriteLine($"  author {by.Key}: {by.Count()} turn(s)");
            }
        }

        // 2. Log in as whoever the local store is signed in as.
        var login = auth.Get(server);
        // The login gets the users-manager URL for this server mode before authentication is
        // checked.
        login.ServerUrl = ServerConfigMode.FromMode(server).UsersMgrUrl;
        if (!login.CheckAuthenticated())
        {
            return Program.Fail($"not signed in to {server}: run `botrun {ProjectLoader.AuthCommand(server)}`.", 1);
        }

        // 3. Build the lobby-in-game stack against the server.
        var services = new ServiceCollection();
        services.AddSingleton(loggerFactory);
        services.AddLogging();
        services.AddSingleton<ILogin>(login);
        services.AddTablesMgrClient(ServerConfigMode.FromMode(server).TablesMgrUrl);
        services.AddBgWebSocket();
        services.AddLobbyInGame();
        // Disposed when the method returns, on success and failure paths alike.
        await using var provider = services.BuildServiceProvider();
        var lobby = provider.GetRequiredService<ILobbyInGame>();
        var tablesMgr = provider.GetRequiredService<ITablesMgrApi>();

        using var cts = new CancellationTokenSource();
        // The lobby loop runs in the background and is not awaited here; it stops only when cts is
        // cancelled, and its outcome is observed at the end of the method.
        var lobbyRun = lobby.RunAsync(cts.Token);
        // Continuations run asynchronously so that code awaiting these tasks does not run inline
        // inside the lobby's event handlers.
        var joined = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        var activated = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        void OnPlayers(List<GamePlayer> before, List<GamePlayer> after)
        {
            // Joining counts only once our own user uid appears in the new player list.
            // TrySetResult makes repeated events harmless.
            if (after.Any(p => p.UserUid == login.UserUid()))
            {
                joined.TrySetResult();
            }
        }
        Task OnActivation(ITableInfo info, List<IValidTurn> turns, List<GamePlayer> players)
        {
            activated.TrySetResult();
            return Task.CompletedTask;
        }
        // The handlers are subscribed before the table is created, so a quick seating or
        // activation event is not missed.
        lobby.PlayersChanged += OnPlayers;
        lobby.TableActivation += OnActivation;

        // Set once the server returns the created table; the read-back below depends on it.
        string? tableUid = null;
        try
        {
            // 4. Create the (inactive) table; wait until the server has seated us.
            var info = new TableInfo($"botrun {gameName} seed {seed}")
            {
                CreatorId = login.UserUid(),
                NbPlayers = seatCount,
                ClientActivated = true,
                GameUid = projectUid,
                Seed = (ulong)seed,
                PlayfieldName = gameName,
                PlayfieldUid = playfieldUid,
            };
            ITableInfo created = await lobby.SendCreateTable(info);
            tableUid = created.Uid;
            report.WriteLine($"Created table {tableUid}");
            // WaitAsync throws a TimeoutException after 30 seconds, which the catch below reports
            // as a storing failure.
            await joined.Task.WaitAsync(TimeSpan.FromSeconds(30));

            // 5. Activate it, then play every synthesised turn.
            await lobby.SendActivateTable();
            await activated.Task.WaitAsync(TimeSpan.FromSeconds(30));
            report.WriteLine("  activated");
            foreach (var turn in turns)
            {
                // Turns are sent one at a time in order. Any rejection aborts the whole run and
                // reports the index the server expected.
                var played = await lobby.SendPlay(turn.TurnIndex, turn.PlayerUid, turn.Payload);
                if (!played.IsValid)
                {
                    throw new InvalidOperationException($"turn {turn.TurnIndex} rejected (the server expected {played.ExpectedTurnIndex})");
                }
            }
            report.WriteLine($"  {turns.Count} turn(s) played");

            // 6. End it, with an empty score list, unless asked to keep it alive.
            if (!keepActive)
            {
                await lobby.SendEndTable([]);
                report.WriteLine("  ended");
            }
        }
        catch (Exception ex)
        {
            // Stops the background lobby loop before reporting the failure.
            await cts.CancelAsync();
            return Program.Fail("storing the table failed: " + ex.Message, 1);
        }

        // 7. Read it back and compare what the server holds with what was played.
        GameTable? back = null;
        // Polls up to 20 times, 500 ms apart (about 10 seconds), until the status is "ended". With
        // --keep-active the first read is taken as is. If the table never reaches "ended", the
        // last read is still compared.
        for (var attempt = 0; attempt < 20; attempt++)
        {
            back = await tablesMgr.GetTable(tableUid);
            if (keepActive)
            {
                break;
            }
            if (back?.Status == "ended")
            {
                break;
            }
            await Task.Delay(500);
        }
        if (back is null)
        {
            return Program.Fail($"table {tableUid} not found on read-back", 1);
        }
        // A table with no game state counts as zero stored turns.
        var stored = back.GameState?.Turns ?? [];
        // Zip pairs stored and played turns by position and stops at the shorter list. Payloads
        // are compared by their Newtonsoft serialised text, so a key-order difference counts as a
        // mismatch.
        var same = stored.Zip(turns).Count(p =>
            JsonConvert.SerializeObject(p.First.Payload) == JsonConvert.SerializeObject(p.Second.Payload));
        report.WriteLine($"Read back {tableUid}: status {back.Status}, {stored.Count} turn(s) stored, {same}/{turns.Count} payloads identical");

        if (keepActive)
        {
            report.WriteLine($"Table left active for 30 minutes — open it in DORROVAN-W (?table={tableUid}).");
            // The process stays alive for the 30 minutes, keeping the lobby connection open while
            // DORROVAN-W observes the table.
            await Task.Delay(TimeSpan.FromMinutes(30));
        }
        await cts.CancelAsync();
        // Cancellation is the expected way for the lobby loop to end; any other exception
        // propagates.
        try { await lobbyRun; } catch (OperationCanceledException) { }
        // For example, 5 played, 5 stored and 5 identical gives 0. Five played with 4 stored, or
        // one payload differing, gives 1.
        return same == turns.Count && stored.Count == turns.Count ? 0 : 1;
    }

    /// <summary>
    /// Text that is not valid JSON is kept as the raw string. Text that deserialises to null, such
    /// as "null", also falls back to the raw string.
    /// </summary>
    private static object ParsePayload(string payload)
    {
        try
        {
            return JsonConvert.DeserializeObject(payload) ?? payload;
        }
        catch (JsonException)
        {
            return payload;
        }
    }
}
