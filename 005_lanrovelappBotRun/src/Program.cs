using DORROVAN.Shared.Data;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Console;

using System.CommandLine;
using System.Text;
using System.Text.Json;

using lanrovel.client.CommonServices;
using lanrovel.lib.BotRunner;
using lanrovel.lib.GameEngine.Simulation;
using lanrovel.lib.RuleEngine.Autoplay;
using lanrovel.shared.ClientServer.Common;
using lanrovel.shared.ClientServer.Utils;
using lanrovel.shared.CatalogsMgr.Models;

namespace lanrovel.app.BotRun
{
    /// <summary>
    /// botrun: play a saved project's bot game against bot, report how each game ends — and host
    /// the player-facing bot-vs-bot page (<c>simulation</c>, see <see cref="UiCommand"/>): `ui`
    /// replays the same session one human seat click at a time.
    ///
    /// The project is read from a catalog server. Sign in first (the CatalogApp keyfile or
    /// the sign-in command), then name the project by its catalog uid:
    ///
    /// <code>
    /// botrun list   --server prod [--name admin]          # projects you may read
    /// botrun export --server prod --project 63cc5d5512e14aa78af9 --to ./work\ story
    /// botrun run    --server prod --project 63cc5d5512e14aa78af9 --games 5
    /// botrun run    --folder ./work\ story                 # the same, from a folder
    /// botrun ui     --server prod --project 63cc5d5512e14aa78af9   # play it in a browser
    /// </code>
    ///
    /// A project usually holds one playfield; several need <c>--playfield</c> (the envelope id or
    /// the definition's name). <c>--seat N=strategy</c> gives a seat one of the built-in
    /// strategies — <c>random</c>, <c>first</c>, <c>lowest</c>, <c>highest</c> — and the same
    /// seed plays the same game.
    /// </summary>
    public static class Program
    {
        /// <summary>
        /// What the report is addressed to. <c>Main</c> points it at the real standard output
        /// before redirecting the process's own output to standard error, where the plugin
        /// printouts and the verbose log lines go.
        /// </summary>
        private static TextWriter Report = Console.Out;

        public static async Task<int> Main(string[] args)
        {
            // Report is captured before Console.SetOut, so it keeps the real standard output.
            // Swapping these two lines would send the report to standard error along with the log
            // lines.
            Report = Console.Out;
            // From here on, anything written through Console.Out goes to standard error. Standard
            // output then carries only the report and stays clean for piping.
            Console.SetOut(Console.Error);

            // The verbose flag is read from the raw args rather than the parsed option, because
            // the logger factory has to exist before the command tree that declares -v is built.
            var verbose = args.Contains("-v") || args.Contains("--verbose");
            using var loggerFactory = LoggerFactory.Create(b =>
            {
                b.SetMinimumLevel(verbose ? LogLevel.Debug : LogLevel.Information);
                b.AddSimpleConsole(o => { o.SingleLine = true; o.TimestampFormat = "HH:mm:ss "; });
            });

            var logger = loggerFactory.CreateLogger("botrun");
            var authFactory = new AuthManagerFactory(loggerFactory, KeyfilePath());
            var loader = new ProjectLoader(authFactory, loggerFactory, Report);

            var root = new RootCommand("botrun — play a saved project's games bot against bot in pure .NET, and report how each ended.");
            root.AddGlobalOption(new Option<bool>(["-v", "--verbose"], "Log what the run does (catalog reads, engine build)."));

            // The shared token keyfile: sign in once, reads and writes both use it.
            foreach (var env in ProjectLoader.Servers)
            {
                var auth = authFactory.Get(env);
                // Each server's auth object gets its users-manager URL before the sign-in command
                // is built, so that the command signs in against that server.
                auth.ServerUrl = ServerConfigMode.FromMode(env).UsersMgrUrl;
                root.AddCommand(new AuthCommandHandler(auth, logger).CreateAuthCommand(
                    ProjectLoader.AuthCommand(env),
                    $"Sign in to the {env} servers (stored in {authFactory.Keyfile}, profile '{env}')."));
            }

            root.AddCommand(RunCommand(loader));
            root.AddCommand(ListCommand(loader));
            root.AddCommand(ExportCommand(loader));
            root.AddCommand(UiCommand.Create(loader, Report));
            root.AddCommand(TableCommand.Create(loader, authFactory, loggerFactory, Report));
            root.AddCommand(ReplayCommand.Create(loader, authFactory, loggerFactory, Report));
            return await root.InvokeAsync(args);
        }

        // ---------- Shared command plumbing ----------

        /// <summary>What <c>botrun run</c> was asked to play.</summary>
        private sealed record RunRequest(string? Server, DirectoryInfo? Folder, string? Project, string? Playfield,
            int Games, int Seed, string[] Seats, int MaxActions, int MaxIdleSeatTurns, FileInfo? Out);

        /// <summary>
        /// Returns the default value when the option was not given. Reference-type options come
        /// back as null.
        /// </summary>
        internal static T? Optional<T>(this System.CommandLine.Invocation.InvocationContext context, Option<T> option)
            => context.ParseResult.GetValueForOption(option);

        /// <summary>
        /// This is meant for options with a default or with IsRequired. For those the throw is only
        /// reached if the value itself is null.
        /// </summary>
        internal static T Required<T>(this System.CommandLine.Invocation.InvocationContext context, Option<T> option)
            => context.ParseResult.GetValueForOption(option) ?? throw new InvalidOperationException($"{option.Name} has no value");

        /// <summary>`botrun run` — plays a project's games bot against bot, from a catalog server or from a folder.</summary>
        private static Command RunCommand(ProjectLoader loader)
        {
            var server = new Option<string?>("--server", "Read the project from a catalog server: " + string.Join(" or ", ProjectLoader.Servers) + " (the cloud is prod). Default: prod, unless --folder is given.");
            var folder = new Option<DirectoryInfo?>("--folder", "Read the project from a folder in the catalog's layout instead (a CatalogApp export, a test fixture).");
            var project = new Option<string?>("--project", "The project's catalog uid (required with --server); with --folder, only its name in the report.");
            var playfield = new Option<string?>("--playfield", "The playfield to play: its envelope id or its name (the definition's CardName). Default: the project's only playfield.");
            var games = new Option<int>("--games", () => 1, "How many games to play.");
            var seed = new Option<int>("--seed", () => 1, "The first game's seed; game N plays seed + N - 1. The same seed plays the same game.");
            var seat = new Option<string[]>("--seat", "A seat's bot strategy, as seat=strategy (e.g. --seat 1=random --seat 2=highest). Built in: random, first, lowest, highest.")
            {
                AllowMultipleArgumentsPerToken = false
            };
            // The defaults are taken from a fresh HeadlessRunOptions, so the command line and the
            // engine agree on the limits without repeating the numbers.
            var maxActions = new Option<int>("--max-actions", () => new HeadlessRunOptions().MaxActions, "Stop a game after this many actions (runaway guard).");
            var maxIdle = new Option<int>("--max-idle-seat-turns", () => new HeadlessRunOptions().MaxSeatTurnsWithoutBoardChange,
                "Call a game stuck after this many seat turns in a row with no card moved. Raise it for a game that advances without cards (long bidding on labels or buttons, dice, tokens).");
            var output = new Option<FileInfo?>("--out", "Write one JSON line per game (outcome, scores, the full move list) to this file.");

            var command = new Command("run", "Play a project's games bot against bot and report how each ended.");
            command.Add(server);
            command.Add(folder);
            command.Add(project);
            command.Add(playfield);
            command.Add(games);
            command.Add(seed);
            command.Add(seat);
            command.Add(maxActions);
            command.Add(maxIdle);
            command.Add(output);
            command.SetHandler(async context =>
            {
                context.ExitCode = await RunAsync(loader, new RunRequest(
                    Optional(context, server), Optional(context, folder), Optional(context, project), Optional(context, playfield),
                    Required(context, games), Required(context, seed), Optional(context, seat) ?? Array.Empty<string>(),
                    Required(context, maxActions), Required(context, maxIdle), Optional(context, output)));
            });
            return command;
        }

        /// <summary>
        /// One signed-in reader, one project, one playfield — from a catalog server or from a folder —
        /// played game by game.
        /// </summary>
        private static async Task<int> RunAsync(ProjectLoader loader, RunRequest request)
        {
            // Argument errors, both here and from the seat parse, return exit code 2 before
            // anything is loaded or signed in.
            var arg = Validate(request);
            if (arg is not null)
                return Fail(arg, 2);

            // The seat strings are parsed before the project is loaded. Only the upper bound on
            // seat numbers has to wait for the loaded seat count.
            var (wire, seatArg) = SeatStrategyArgs.Parse(request.Seats);
            if (seatArg is not null)
                return Fail(seatArg, 2);

            SavedProjectRunner runner;
            try
            {
                // Only the exceptions that IsLoadFailure accepts become exit code 1. Any other
                // exception passes through to the command line's own handling.
                runner = await loader.LoadAsync(request.Server, request.Folder?.FullName, request.Project, request.Playfield);
            }
            catch (Exception ex) when (ProjectLoader.IsLoadFailure(ex))
            {
                return Fail($"Could not load the project: {ex.Message}", 1);
            }

            // The runner is disposed on every return path below, including the seat refusal and a
            // failure to open --out.
            await using (runner)
            {
                // Seat numbers start at 1, so 0 from FirstOrDefault means every --seat fits. With
                // 4 seats, "--seat 5=random" makes this 5 and is refused with exit code 2.
                var beyondTheCast = wire.Keys.FirstOrDefault(s => s > runner.Project.Seats);
                if (beyondTheCast > 0)
                    return Fail($"--seat {beyondTheCast}: the playfield has {runner.Project.Seats} seat(s).", 2);

                foreach (var note in runner.Notes)
                    Report.WriteLine($"note: {note}");

                Report.WriteLine($"{runner.Project.Game}: {runner.Project.Seats} seats, {request.Games} game(s) from seed {request.Seed}");

                // The report lines as they happen (--out gets one JSON line each, game by game).
                StreamWriter? lineWriter = null;
                try
                {
                    // The file is opened before the first game so that a bad --out path fails
                    // fast, and not after the whole run has been played.
                    if (request.Out is not null)
                        lineWriter = new StreamWriter(request.Out.FullName);
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                {
                    return Fail($"Cannot write --out '{request.Out?.FullName}': {ex.Message}", 2);
                }

                // Using await on a null StreamWriter is allowed and does nothing, so a run without
                // --out takes the same path.
                await using (lineWriter)
                {
                    var results = new List<HeadlessRunResult>(request.Games);
                    for (var g = 0; g < request.Games; g++)
                    {
                        // Consecutive games take consecutive seeds: with --seed 10 --games 3 they
                        // play 10, 11 and 12. The seed is an int, so a seed near int.MaxValue
                        // wraps when the games are added.
                        var seed = request.Seed + g;
                        var result = await runner.PlayAsync(seed, new HeadlessRunOptions
                        {
                            MaxActions = request.MaxActions,
                            MaxSeatTurnsWithoutBoardChange = request.MaxIdleSeatTurns,
                            SeatStrategies = wire,
                        });
                        results.Add(result);
                        Report.WriteLine($"  game {g + 1} (seed {seed}): {GameReport.Describe(result)}");
                        if (lineWriter is not null)
                            await lineWriter.WriteLineAsync(JsonSerializer.Serialize(GameLine.From(g + 1, seed, result, true), GameReport.Json));
                    }
                    Report.WriteLine();
                    foreach (var line in GameReport.Summary(results))
                        Report.WriteLine(line);
                    if (request.Out is not null)
                        Report.WriteLine($"Wrote {request.Out.FullName}");

                    // 1: a game stopped short (max action / idle).
                    return results.All(r => r.ReachedTerminal) ? 0 : 1;
                }
            }
        }

        /// <summary>Null for a coherent request, else its refusal line.</summary>
        private static string? Validate(RunRequest r)
        {
            // A folder and a server are alternatives: when neither is given the read defaults to
            // prod, and when both are given the request is refused.
            if (r.Folder is not null && r.Server is not null)
                return "Give --server or --folder, not both.";
            // With --folder the project uid is only a label in the report, so it is required only
            // when reading from a server.
            if (r.Folder is null && string.IsNullOrWhiteSpace(r.Project))
                return "--project <uid> is required to read from a server.";
            if (r.Server is not null && !ProjectLoader.Servers.Contains(r.Server))
                return "--server must be " + string.Join(" or ", ProjectLoader.Servers) + ".";
            if (r.Games < 1) return "--games must be at least 1.";
            if (r.MaxActions < 1) return "--max-actions must be at least 1.";
            if (r.MaxIdleSeatTurns < 1) return "--max-idle-seat-turns must be at least 1.";
            return null;
        }

        /// <summary>The catalog-server option the read commands share, defaulted to prod.</summary>
        private static Option<string> ServerOption()
            => new("--server", () => "prod", "The catalog server: " + string.Join(" or ", ProjectLoader.Servers) + " (the cloud is prod).");

        /// <summary>`botrun list` — every project the signed-in user may read.</summary>
        private static Command ListCommand(ProjectLoader loader)
        {
            var server = ServerOption();
            var name = new Option<string?>("--name", "Only projects whose name contains this text (case-insensitive).");
            var owner = new Option<string?>("--owner", "Only projects created by a username containing this text (case-insensitive).");

            var command = new Command("list", "List the projects of a catalog server you may read, newest change first.");
            command.Add(server);
            command.Add(name);
            command.Add(owner);
            command.SetHandler(async context =>
            {
                var env = Required(context, server);
                // ServerOption does not restrict its values, so each read command checks the
                // server name itself.
                if (!ProjectLoader.Servers.Contains(env))
                {
                    context.ExitCode = Fail("--server must be " + string.Join(" or ", ProjectLoader.Servers) + ".", 2);
                    return;
                }
                var nameFilter = Optional(context, name);
                var ownerFilter = Optional(context, owner);
                try
                {
                    var projects = await loader.ListProjectsAsync(env, loader.KeyfileSignIn(env), nameFilter, ownerFilter);
                    foreach (var project in projects)
                        Report.WriteLine($"{project.Uid}  {FormatUtils.FormatUtcUnixTimestamp(project.LastModifiedAt)}  {project.CreatedByUsername,-20}  {project.Name}");
                    Report.WriteLine($"{projects.Count} project(s).");
                }
                catch (Exception ex) when (ex is ApiException or HttpRequestException or InvalidOperationException)
                {
                    context.ExitCode = Fail($"Could not list the projects: {ex.Message}", 1);
                }
            });
            return command;
        }

        /// <summary>
        /// `botrun export` — copies a project's files into a folder as the catalog stores them: the
        /// exact inputs `botrun run --folder` will play, for a project that only lives on a server.
        /// </summary>
        private static Command ExportCommand(ProjectLoader loader)
        {
            var server = ServerOption();
            var project = new Option<string>("--project", "The project's catalog uid.") { IsRequired = true };
            var to = new Option<DirectoryInfo>("--to", "The folder to write it to (new or empty); `botrun run --folder` then plays it.") { IsRequired = true };

            var command = new Command("export", "Copy a project's files into a folder, as the catalog stores them (read only).");
            command.Add(server);
            command.Add(project);
            command.Add(to);
            command.SetHandler(async context =>
            {
                var env = Required(context, server);
                if (!ProjectLoader.Servers.Contains(env))
                {
                    context.ExitCode = Fail("--server must be " + string.Join(" or ", ProjectLoader.Servers) + ".", 2);
                    return;
                }
                var folder = Required(context, to);
                try
                {
                    using var catalog = await loader.OpenCatalogAsync(env, loader.KeyfileSignIn(env));
                    var (uid, files) = await catalog.ExportAsync(Required(context, project), folder.FullName);
                    Report.WriteLine($"{uid}: {files.Count} file(s) written to {folder.FullName}");

                    // Export paths are taken as relative to the target folder, which is why they
                    // are joined to the folder again before being read.
                    foreach (var definition in files.Where(f => f.EndsWith(".playfield-definition.json", StringComparison.OrdinalIgnoreCase)))
                        Report.WriteLine($"  playfield {Path.GetFileName(definition)[..^".playfield-definition.json".Length]}: " + Describe(Path.Combine(folder.FullName, definition)));
                }
                catch (Exception ex) when (ex is ApiException or HttpRequestException or InvalidOperationException or IOException or InvalidDataException)
                {
                    context.ExitCode = Fail($"Could not export the project: {ex.Message}", 1);
                }
            });
            return command;
        }

        internal static int Fail(string message, int code)
        {
            // This writes straight to standard error, the same stream Console.Out points at after
            // Main, so refusals sit beside the log lines and not in the report.
            Console.Error.WriteLine($"botrun: {message}");
            return code;
        }

        /// <summary>Its CardName, for the export report — the name `--playfield` takes.</summary>
        internal static string Describe(string path)
        {
            try
            {
                using var doc = JsonDocument.Parse(File.ReadAllText(path));
                // A definition that is valid JSON but has no string CardName at its root is
                // reported as "(no CardName)" rather than failing the export.
                return doc.RootElement.ValueKind == JsonValueKind.Object && doc.RootElement.TryGetProperty("CardName", out var name) && name.ValueKind == JsonValueKind.String
                    ? $"'{name.GetString()}'"
                    : "(no CardName)";
            }
            catch (JsonException ex)
            {
                return $"(definition is not JSON: {ex.Message})";
            }
        }

        /// <summary>The token keyfile, in the shared keyfile folder under the user's profile.</summary>
        private static string KeyfilePath()
        {
            var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".lanrovel");
            // The keyfile folder is created on every start, even for commands that never sign in.
            // CreateDirectory does nothing when the folder already exists.
            Directory.CreateDirectory(dir);
            return Path.Combine(dir, "botrun.key");
        }
    }
}
