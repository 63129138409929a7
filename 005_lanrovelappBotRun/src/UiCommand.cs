/*
 * Serves a local web page and a small JSON API, bound to the IPv4 loopback address only, for
 * starting and watching bot-against-bot runs through UiRuns. Create wires the command's options to
 * ServeAsync. ServeAsync builds a Kestrel host whose first middleware rejects foreign Host headers
 * and any /api request without the random session token, then serves the embedded page files, then
 * the endpoints from MapApi. With --until-stdin-closes, a background reader passes standard-input
 * lines to UiRuns as sign-ins and stops the host when input ends.
 */
using System.CommandLine;
using System.ComponentModel;
using System.Diagnostics;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Json;
using Microsoft.AspNetCore.StaticFiles;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Server.Kestrel.Core;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.FileProviders;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Primitives;

namespace lanrovel.app.BotRun;

/// <summary>
/// <c>botrun ui</c>: a local web page over the same runs <c>botrun run</c> drives. Its API is
/// entirely loopback: it listens on 127.0.0.1 and checks a per-session token the command put in
/// the URL, so nothing else on the machine or the network talks to it.
/// </summary>
internal static class UiCommand
{
    // Every API request must carry the token, in this header or as a "token" query parameter;
    // the page takes it from the #token= fragment the command printed.
    private const string TokenHeader = "X-Botrun-Token";

    /// <summary>The ruleset's folder for cards still in development; --app hides it.</summary>
    internal const string DevFolder = "dev";

    /// <summary>
    /// The handler reads each option with Program.Required and hands ServeAsync the invocation's
    /// cancellation token; ServeAsync's return value becomes the process exit code.
    /// </summary>
    public static Command Create(ProjectLoader loader, TextWriter report)
    {
        var port = new Option<int>("--port", () => 0, "The local port to serve on; 0 picks a free one.");
        var noBrowser = new Option<bool>("--no-browser", "Print the page's address instead of opening the browser.");
        var untilStdinCloses = new Option<bool>("--until-stdin-closes", "Stop serving when standard input closes. The desktop app (clients/DORROVAN-Desktop) starts botrun this way and holds stdin open, so the server never outlives it.");
        var forApp = new Option<bool>("--app", "The desktop app's page: the cloud catalog only, read with Board Game Lab's sign-in that the app writes on standard input (with --until-stdin-closes) — no project folder, no local backend, no password form, and none of the page's developer controls are served.");
        var ui = new Command("ui", "Serve a local web page that runs games bot against bot and shows the results (this computer only).");
        ui.Add(port);
        ui.Add(noBrowser);
        ui.Add(untilStdinCloses);
        ui.Add(forApp);
        ui.SetHandler(async context =>
            context.ExitCode = await ServeAsync(loader, report, Program.Required(context, port), Program.Required(context, noBrowser), Program.Required(context, untilStdinCloses), Program.Required(context, forApp), context.GetCancellationToken()));
        return ui;
    }

    /// <summary>The page's files: the built page embedded in the executable; with --app, minus
    /// the ruleset's dev folder, filtered by exact folder name.</summary>
    internal static IFileProvider PageFiles(bool forApp)
    {
        // The provider is rooted at web/dist inside the assembly's embedded manifest, so the page
        // ships in the executable and needs no files on disk.
        IFileProvider assets = new ManifestEmbeddedFileProvider(typeof(UiCommand).Assembly, "web/dist");
        return forApp ? new WithoutFolder(assets, DevFolder) : assets;
    }

    /// <summary>A file provider that reports one folder's files as not found. Filtered by
    /// folder name — the first path segment.</summary>
    private sealed class WithoutFolder(IFileProvider inner, string folder) : IFileProvider
    {
        /// <summary>
        /// Leading separators are trimmed and the path is split on either slash, and only the first
        /// segment is compared, ignoring case. For example, "/dev/a.js" and "\DEV" are hidden,
        /// while "/devtools/a.js" and "/" are not.
        /// </summary>
        private bool Hidden(string subpath) =>
            string.Equals(subpath.TrimStart('/', '\\').Split('/', '\\')[0], folder, StringComparison.OrdinalIgnoreCase);
        public IFileInfo GetFileInfo(string subpath) => Hidden(subpath) ? new NotFoundFileInfo(subpath) : inner.GetFileInfo(subpath);
        public IDirectoryContents GetDirectoryContents(string subpath) => Hidden(subpath) ? NotFoundDirectoryContents.Singleton : inner.GetDirectoryContents(subpath);
        /// <summary>
        /// Change watching is passed straight through, with no folder filtering.
        /// </summary>
        public IChangeToken Watch(string filter) => inner.Watch(filter);
    }

    private static async Task<int> ServeAsync(
        ProjectLoader loader, TextWriter report, int port, bool noBrowser, bool untilStdinCloses, bool forApp, CancellationToken ct)
    {
        // Exit code 2 marks bad arguments, the same code as the check below.
        if (port is < 0 or > 65535) return Program.Fail("--port must be 0 to 65535.", 2);
        // In app mode the sign-in can only arrive on standard input, so the stdin reader must be
        // running.
        if (forApp && !untilStdinCloses)
            return Program.Fail("--app needs --until-stdin-closes: the desktop app hands over its sign-in on standard input.", 2);

        // 16 random bytes give a 32-character lowercase hex token, new on every start.
        string token = Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(16));
        // The comparison below works on bytes, so the token is encoded once here rather than on
        // every request.
        byte[] tokenBytes = Encoding.UTF8.GetBytes(token);

        var builder = WebApplication.CreateSlimBuilder(new WebApplicationOptions
        {
            Args = [], // this command's own arguments; nothing for the host to parse
            ContentRootPath = AppContext.BaseDirectory,
        });
        // Only warnings and errors reach the console, one line each, so the printed address is not
        // buried under request logs.
        builder.Logging.ClearProviders().AddSimpleConsole(o => o.SingleLine = true).SetMinimumLevel(LogLevel.Warning);
        // Port 0 lets Kestrel choose a free port; the chosen port is only known after StartAsync.
        builder.WebHost.ConfigureKestrel(k => k.Listen(System.Net.IPAddress.Loopback, port));
        builder.Services.ConfigureHttpJsonOptions(o => o.SerializerOptions.PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower);
        builder.Services.Configure<HostOptions>(o => o.ShutdownTimeout = UiRuns.ShutdownWait);

        await using var app = builder.Build();
        // Declared after app, so it is disposed before the host when the method returns.
        await using var runs = new UiRuns(loader, forApp);

        // The API surface: every /api request must carry the session token.
        app.Use(async (http, next) =>
        {
            // Host.Host excludes the port, so "localhost:5123" passes. This check runs ahead of
            // the static files too, so the page itself is refused under any other host name.
            if (http.Request.Host.Host is not ("127.0.0.1" or "localhost")) { http.Response.StatusCode = StatusCodes.Status421MisdirectedRequest; return; }
            if (http.Request.Path.StartsWithSegments("/api"))
            {
                // The header wins when both are present; a missing token becomes an empty string,
                // which never matches the 32-byte token.
                string? supplied = http.Request.Headers[TokenHeader].FirstOrDefault() ?? http.Request.Query["token"].FirstOrDefault();
                // FixedTimeEquals returns false for unequal lengths, and for equal lengths it
                // takes the same time wherever the bytes differ.
                if (!CryptographicOperations.FixedTimeEquals(Encoding.UTF8.GetBytes(supplied ?? ""), tokenBytes))
                {
                    http.Response.StatusCode = StatusCodes.Status401Unauthorized;
                    return;
                }
            }
            await next();
        });

        // The page files sit after the token check but outside /api, so the page loads without a
        // token and then sends it on its API calls.
        IFileProvider pageFiles = PageFiles(forApp);
        app.UseDefaultFiles(new DefaultFilesOptions { FileProvider = pageFiles });
        app.UseStaticFiles(new StaticFileOptions { FileProvider = pageFiles });

        MapApi(app, runs);

        // The host must be started before reading Urls, because port 0 is only resolved to a real
        // port once it is listening.
        await app.StartAsync(ct);
        // The token goes in the fragment, which browsers do not send to the server, so the page's
        // own URL carries no token in requests.
        string url = app.Urls.First() + "/#token=" + token;
        report.WriteLine($"botrun ui: {url}");
        report.WriteLine(untilStdinCloses ? "Stops when standard input closes." : "Ctrl+C to stop.");

        if (untilStdinCloses)
        {
            // Fire-and-forget: nothing awaits this task, and it ends either at end of input or
            // when ct is cancelled.
            _ = Task.Run(async () =>
            {
                using var stdin = new StreamReader(Console.OpenStandardInput(), new UTF8Encoding(false));
                // ReadLineAsync yields null at end of input, which ends the loop; lines are
                // ignored unless in app mode, and empty lines are always skipped.
                while (await stdin.ReadLineAsync(ct) is { } line)
                    if (forApp && line.Length > 0) runs.OfferSiteSignIn(line);
                // End of input stops the host, which releases WaitForShutdownAsync below.
                app.Lifetime.StopApplication();
            }, ct);
        }
        if (!noBrowser)
        {
            // UseShellExecute hands the URL to the system's default handler; Win32Exception is
            // raised when none can open it, and serving continues anyway.
            try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); }
            catch (Win32Exception e) { report.WriteLine($"Could not open a browser ({e.Message}): open the address above yourself."); }
        }

        // Returns after Ctrl+C, StopApplication from the stdin reader, or cancellation of ct.
        await app.WaitForShutdownAsync(ct);
        return 0;
    }

    /// <summary>The minimal API the page's script calls, all under the session token.</summary>
    private static void MapApi(WebApplication app, UiRuns runs)
    {
        app.MapGet("/api/session", () => Results.Ok(runs.Describe()));
        // Each handler below turns UiRuns' (result, failure) pair into 200 with the result, or 400
        // with the failure text under "error".
        app.MapPost("/api/signin", async (UiRuns.SignInRequest request) =>
        {
            var (result, failure) = await runs.SignInAsync(request);
            return result is null ? Results.BadRequest(new { error = failure }) : Results.Ok(runs.Describe());
        });
        app.MapGet("/api/projects", async (string? server) =>
        {
            var (result, failure) = await runs.ListProjectsAsync(server);
            return result is null ? Results.BadRequest(new { error = failure }) : Results.Ok(result);
        });
        app.MapGet("/api/playfields", async (string? server, string? project) =>
        {
            var (result, failure) = await runs.ListPlayfieldsAsync(server, project);
            return result is null ? Results.BadRequest(new { error = failure }) : Results.Ok(result);
        });
        app.MapPost("/api/load", async (UiRuns.LoadRequest request) =>
        {
            var (result, failure) = await runs.LoadAsync(request);
            return result is null ? Results.BadRequest(new { error = failure }) : Results.Ok(result);
        });
        app.MapPost("/api/runs", async (UiRuns.RunRequest request) =>
        {
            var (run, failure) = await runs.StartAsync(request);
            return run is null ? Results.BadRequest(new { error = failure }) : Results.Ok(new { id = run.Id });
        });
        // The int route constraint makes a non-numeric id fail to match at all, before reaching
        // this handler.
        app.MapPost("/api/runs/{id:int}/stop", (int id) =>
        {
            if (runs.Get(id) is not { } run) return Results.NotFound(new { error = $"no run {id}." });
            run.Stop();
            return Results.Ok(new { id });
        });
        // Server-sent events: the run's events as they come, and an idle comment every
        // 15 seconds so nothing in between closes the stream.
        app.MapGet("/api/runs/{id:int}/events", async (int id, HttpContext http) =>
        {
            if (runs.Get(id) is not { } run) { http.Response.StatusCode = StatusCodes.Status404NotFound; return; }
            http.Response.Headers.ContentType = "text/event-stream";
            http.Response.Headers.CacheControl = "no-cache";
            var aborted = http.RequestAborted;
            // Counts events already written, so each pass asks the run only for events after that
            // count; for example, 3 events on the first pass make the next call Read(3).
            int sent = 0;
            while (!aborted.IsCancellationRequested)
            {
                var (events, done, changed) = run.Read(sent);
                foreach (var (name, data) in events)
                    await http.Response.WriteAsync($"event: {name}\ndata: {data}\n\n", aborted);
                sent += events.Count;
                // Flushing after each batch pushes events to the browser at once instead of
                // leaving them in the response buffer.
                await http.Response.Body.FlushAsync(aborted);
                if (done) break;
                var waited = Task.Delay(TimeSpan.FromSeconds(15), aborted);
                // If the run signals a change first, the loop reads again at once. If 15 seconds
                // pass, an SSE comment line is written, which clients ignore. On client disconnect
                // the delay ends cancelled, the write is skipped and the loop exits.
                if (ReferenceEquals(await Task.WhenAny(changed, waited), waited) && !aborted.IsCancellationRequested)
                    await http.Response.WriteAsync(": waiting\n\n", aborted);
            }
        });
    }
}
