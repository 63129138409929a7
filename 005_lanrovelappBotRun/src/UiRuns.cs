using System.Diagnostics.CodeAnalysis;
using System.Threading.Channels;
using DORROVAN.Shared.Data;
using lanrovel.client.Network;
using lanrovel.lib.BotRunner;
using lanrovel.lib.RuleEngine.Autoplay;
using HeadlessRunOptions = lanrovel.lib.RuleEngine.Autoplay.HeadlessRunOptions;
using HeadlessRunner = lanrovel.lib.RuleEngine.Autoplay.HeadlessGameRunner;
using ILogin = lanrovel.client.Network.ILogin;

namespace lanrovel.app.BotRun;

/// <summary>
/// The sign-in and the loaded project of the UI, held across requests. A load and a run hold
/// <see cref="_gate"/> once, for their whole duration: that is what keeps two game threads off
/// one runner at the same time, and one server sign-in at a time. A run's games share the runner
/// and its one connection to the game host, so no two runs overlap either. At most one run is
/// going; a second one is refused while it runs.
/// </summary>
internal sealed class UiRuns : IAsyncDisposable
{
    /// <summary>The longest <see cref="DisposeAsync"/> waits for the game or the sign-in in flight.
    /// Past it the process ends without having disposed the runner.</summary>
    public static readonly TimeSpan ShutdownWait = TimeSpan.FromSeconds(2);

    /// <summary>
    /// In the app's mode only the prod servers are offered, and a folder is not a source; otherwise
    /// a folder comes first, then each server.
    /// </summary>
    public UiRuns(ProjectLoader loader, bool app)
    {
        _loader = loader;
        _app = app;
        Servers = app ? new[] { "prod" } : ProjectLoader.Servers;
        Sources = app ? ["prod"] : ["folder", .. ProjectLoader.Servers];
        _gate = new SemaphoreSlim(1, 1);
        _site = new SiteState("waiting", Login: null, Detail: null);
        // One slot: a newer offer replaces a queued one, and the callback completes the replaced
        // offer's task so its request does not hang. Only the applier reads, so SingleReader
        // holds.
        _offers = Channel.CreateBounded<PendingOffer>(
            new BoundedChannelOptions(capacity: 1) { FullMode = BoundedChannelFullMode.DropOldest, SingleReader = true },
            replaced => replaced.Done.TrySetResult());
        _stopping = new CancellationTokenSource();
        _applierLock = new object();
    }

    public const string Busy = "a load, a sign-in or a run is going: wait for it to end, or stop it.";

    public IReadOnlyList<string> Servers { get; }

    public IReadOnlyList<string> Sources { get; }

    public LoadedProject? Loaded { get; private set; }

    /// <summary>The page's read: everything <c>main.js</c> paints, with the site's state taken
    /// once so the state and the user it shows are the ones that came together.</summary>
    public Session Describe()
    {
        // Read the volatile field once, so the state and the user below come from the same
        // SiteState even if the applier replaces it meanwhile.
        var site = _site;
        return new Session(
            _app, Sources,
            Servers.Select(s => new ServerStatus(s, _app ? SiteUser(site) : _loader.SignedInAs(s))).ToList(),
            _app ? new SiteSignInStatus(
                site.State == "signed_in" && SiteUser(site) is null ? "renewal_failed" : site.State,
                site.Detail,
                _offerWaits && _current is { Done: false }) : null,
            Loaded, _current?.Id, _current is { Done: false });
    }

    private bool TryServer(string? server, [NotNullWhen(true)] out string? valid, out string refused)
    {
        // Only a name in Servers is valid; null or any other string is refused with the list of
        // allowed names.
        valid = server != null && Servers.Contains(server) ? server : null;
        refused = valid == null ? $"server must be {string.Join(" or ", Servers)}." : "";
        return valid != null;
    }

    /// <summary>The user a site sign-in holds: <c>null</c> when there is none or it is no longer
    /// authenticated.</summary>
    private static string? SiteUser(SiteState site) =>
        site.Login is { } l && l.IsAuthenticated() ? l.Username() : null;

    /// <summary>
    /// Queue one line of the site's message for the applier, one at a time: a second offer takes
    /// the slot of one that has not been taken yet, and the replaced offer is done. <para>The
    /// returned task completes once the offer is taken, and is cancelled for an offer still
    /// queued when <see cref="DisposeAsync"/> runs.</para>
    /// </summary>
    public Task OfferSiteSignIn(string line)
    {
        if (!_app)
        {
            throw new InvalidOperationException("only the desktop app's mode takes Board Game Lab's sign-in.");
        }
        var offer = new PendingOffer(line, new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously));
        // TryWrite on a DropOldest channel only fails once the writer is completed, so the offer
        // is cancelled rather than left pending.
        if (!_offers.Writer.TryWrite(offer))
        {
            // Unreachable on a channel that drops its oldest, unless the channel is already
            // completed by disposal.
            offer.Done.TrySetCanceled();
        }
        // The lock makes sure only one applier task is ever started, even with offers arriving at
        // once.
        lock (_applierLock)
        {
            _applier ??= Task.Run(ApplyOffersAsync);
        }
        return offer.Done.Task;
    }

    /// <summary>Takes the offered sign-ins one at a time, for the process's life.</summary>
    private async Task ApplyOffersAsync()
    {
        try
        {
            // WaitToReadAsync returns false once disposal completes the writer and the channel is
            // empty, which ends the loop.
            while (await _offers.Reader.WaitToReadAsync(_stopping.Token))
            {
                // Set only around the gate wait, so Describe reports an offer blocked behind a
                // load, sign-in or run.
                _offerWaits = true;
                try
                {
                    // The offer waits for the gate rather than being refused, so a sign-in offered
                    // mid-run is taken once the run ends.
                    await _gate.WaitAsync(_stopping.Token);
                }
                finally
                {
                    _offerWaits = false;
                }
                PendingOffer? offer = null;
                try
                {
                    try
                    {
                        // The offer is read only after the gate is held, so a newer offer that
                        // arrived during the wait replaces the older one and only the latest line
                        // is applied.
                        if (!_offers.Reader.TryRead(out offer))
                        {
                            // Continue still runs the finally, which releases the gate.
                            continue;
                        }
                        await ApplyOfferAsync(offer.Line);
                    }
                    catch (Exception e) when (e is not OperationCanceledException || !_stopping.IsCancellationRequested)
                    {
                        Console.Error.WriteLine($"botrun ui: Board Game Lab's sign-in could not be taken ({e.GetType().Name}).");
                        var previous = _site;
                        // The state is replaced before the previous login is disposed, so no
                        // reader takes a login that is already disposed.
                        _site = new SiteState("unreadable", null, $"it could not be taken ({e.GetType().Name})");
                        previous.Login?.Dispose();
                    }
                }
                finally
                {
                    // The gate is released before the offer completes, so the request that awaited
                    // it finds the gate free.
                    _gate.Release();
                    offer?.Done.TrySetResult();
                }
            }
        }
        catch (OperationCanceledException) when (_stopping.IsCancellationRequested)
        {
            // Offers left after disposal are cancelled, not completed, so their requests can tell
            // the sign-in was not taken.
            while (_offers.Reader.TryRead(out var offer))
            {
                offer.Done.TrySetCanceled();
            }
        }
    }

    /// <summary>Read one line of the site's message and sign in from it. A line saying the site's
    /// window cannot tell keeps the current user where there is one.</summary>
    private async Task ApplyOfferAsync(string line)
    {
        var previous = _site;
        // The login of the previous state is kept while checking, so a reader still sees the old
        // user until the outcome is in.
        _site = previous with { State = "checking", Detail = null };
        var renewUnavailable = false;
        SiteSignIn.Outcome outcome;
        try
        {
            var offer = SiteSignIn.Parse(line);
            // These replies mean the site could not tell, not that the user signed out; they keep
            // a signed-in user below.
            renewUnavailable = offer.Unavailable is "main_window_elsewhere" or "no_main_window" or "unreadable";
            outcome = await SiteSignIn.SignInAsync(offer, _loader.SignInFromState);
        }
        catch (FormatException e)
        {
            outcome = new SiteSignIn.Outcome("unreadable", null, "the desktop app's message is not understood: " + e.Message);
        }
        if (outcome.State == "unreadable")
        {
            Console.Error.WriteLine("botrun ui: Board Game Lab's sign-in is unreadable: " + outcome.Detail);
        }
        // Restores the previous state whole, login included, which this method then does not
        // dispose.
        if (renewUnavailable && SiteUser(previous) is not null)
        {
            _site = previous;
            return;
        }
        // Ordinal comparison: users whose names differ only in case count as different. Both null
        // counts as the same.
        var differentUser = !string.Equals(
            SiteUser(previous), outcome.Login?.Username(), StringComparison.Ordinal);
        // A different user's sign-in does not get the loaded project: drop it, so no view paints
        // the old contents.
        if (differentUser && _runner is not null)
        {
            // The field is cleared before the await, so nothing reaches a runner that is being
            // disposed.
            var runner = _runner;
            _runner = null;
            Loaded = null;
            await runner.DisposeAsync();
        }
        // The new state is published before the old login is disposed, for the same reason as in
        // the applier.
        _site = new SiteState(outcome.State, outcome.Login, outcome.Detail);
        previous.Login?.Dispose();
    }

    /// <summary>
    /// The runner's login: the keyfile's ticket in the browser's mode, the offered site sign-in's
    /// in the app's.
    /// </summary>
    private ILogin LoginFor(string server)
    {
        if (!_app)
        {
            return _loader.KeyfileSignIn(server);
        }
        // One read of the volatile field, so the login checked is the one returned.
        var login = _site.Login;
        if (login is null || !login.IsAuthenticated())
        {
            throw new InvalidOperationException("Bot runs has no Board Game Lab sign-in: see above.");
        } 
        return login;
    }

    /// <summary>Sign in to a server: behind the same gate as the load, off the request thread.</summary>
    public async Task<(string? User, string? Refused)> SignInAsync(SignInRequest request)
    {
        if (_app)
        {
            return (null, "in the desktop app, Bot runs uses Board Game Lab's sign-in: sign in there, then reopen Bot runs.");
        }
        if (!TryServer(request.Server, out var server, out var refused))
        {
            return (null, refused);
        }
        // A password is not trimmed or checked for blanks, since spaces may belong to it; the
        // username is trimmed.
        if (string.IsNullOrWhiteSpace(request.Username) || string.IsNullOrEmpty(request.Password))
        {
            return ((string?)null, "a username and a password are required.");
        }
        // WaitAsync(0) refuses at once instead of queueing behind a load or a run.
        if (!await _gate.WaitAsync(0))
        {
            return ((string?)null, Busy);
        }
        try
        {
            if (!await _loader.SignInAsync(server, request.Username.Trim(), request.Password))
            {
                return ((string?)null, $"the {server} servers refused the sign-in: a wrong username or password, or the server could not be reached.");
            }
            var user = _loader.SignedInAs(server);
            // An accepted sign-in can still not hold: its token may already be expired.
            return user is not null
                ? (user, null)
                : ((string?)null, $"the {server} servers accepted the sign-in, but it does not hold (its token is already expired).");
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>One server's projects, as its catalog lists them.</summary>
    public async Task<(IReadOnlyList<ProjectEntry>? Projects, string? Refused)> ListProjectsAsync(string server)
    {
        if (!TryServer(server, out var valid, out var refused))
        {
            return (null, refused);
        }
        return await ReadCatalogAsync(valid, async () =>
        {
            // LoginFor runs inside the gate and can throw in the app's mode when there is no
            // sign-in; that exception is passed to IsLoadFailure like a read failure.
            var projects = await _loader.ListProjectsAsync(valid, LoginFor(valid), null, null);
            return (IReadOnlyList<ProjectEntry>)projects.Select(p => new ProjectEntry(
                p.Uid, p.Name, p.CreatedByUsername,
                lanrovel.shared.ClientServer.Utils.FormatUtils.FormatUtcUnixTimestamp(p.LastModifiedAt))).ToList();
        });
    }

    /// <summary>One project's playfields, each as the server gave it: the page names the first as
    /// the default, and <see cref="LoadAsync"/> takes a display name as its choice.</summary>
    public async Task<(ProjectPlayfields? Playfields, string? Refused)> ListPlayfieldsAsync(string server, string? project)
    {
        if (!TryServer(server, out var valid, out var refused))
        {
            return (null, refused);
        }
        if (string.IsNullOrWhiteSpace(project))
        {
            return (null, "a project uid is required.");
        }
        var uid = project.Trim();
        return await ReadCatalogAsync(valid, async () =>
        {
            var (name, playfields) = await _loader.ListPlayfieldsAsync(valid, LoginFor(valid), uid);
            return new ProjectPlayfields(name, playfields);
        });
    }

    /// <summary>
    /// A catalog read, behind the same gate as the load: a load, a sign-in or a run in flight
    /// refuses the read instead of interleaving with it.
    /// </summary>
    private async Task<(T? Value, string? Refused)> ReadCatalogAsync<T>(string server, Func<Task<T>> read) where T : class
    {
        // A zero wait: a busy gate gives the Busy reply, never a blocked request.
        if (!await _gate.WaitAsync(0))
        {
            return (null, Busy);
        }
        try
        {
            return (await read(), null);
        }
        catch (Exception e) when (ProjectLoader.IsLoadFailure(e))
        {
            return (null, $"could not read the {server} catalog: {e.Message}");
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>Build a runner from a folder or a server's catalog. Replaces the previous project;
    /// a run in flight holds the gate, so a load is refused while one is going.</summary>
    public async Task<(LoadedProject? Loaded, string? Refused)> LoadAsync(LoadRequest request)
    {
        var source = request.Source;
        if (source is null || !Sources.Contains(source))
        {
            return (null, $"source must be {string.Join(" or ", Sources)}.");
        }
        // A blank playfield becomes null, which leaves the choice to the loader.
        var playfield = string.IsNullOrWhiteSpace(request.Playfield) ? null : request.Playfield.Trim();
        if (source == "folder")
        {
            if (string.IsNullOrWhiteSpace(request.Folder))
            {
                return (null, "a folder is required.");
            }
            var folder = request.Folder.Trim();
            return await LoadWithAsync(source, () => ProjectLoader.LoadFolderAsync(folder, null, playfield));
        }
        if (string.IsNullOrWhiteSpace(request.Project))
        {
            return (null, "a project uid is required.");
        }
        var project = request.Project.Trim();
        return await LoadWithAsync(source, () => _loader.LoadFromCatalogAsync(source, LoginFor(source), project, playfield));
    }

    /// <summary>
    /// The old runner is disposed before the new load, so a failed load leaves no project loaded
    /// rather than the old one.
    /// </summary>
    internal async Task<(LoadedProject? Loaded, string? Refused)> LoadWithAsync(
        string source, Func<Task<SavedProjectRunner>> load)
    {
        if (!await _gate.WaitAsync(0))
        {
            return (null, Busy);
        }
        try
        {
            if (_runner is not null)
            {
                await _runner.DisposeAsync();
                // The fields are cleared only after disposal completes; the gate keeps every other
                // reader off them meanwhile.
                _runner = null;
                Loaded = null;
            }
            _runner = await load();
            var notes = _runner.Notes.Select(n => n.ToString()).ToList();
            Loaded = new LoadedProject(_runner.Project.Game, _runner.Project.PlayfieldDisplayName,
                _runner.Project.Seats, source, notes, HeadlessRunner.StrategyNames);
            return (Loaded, null);
        }
        catch (Exception e) when (ProjectLoader.IsLoadFailure(e))
        {
            return (null, $"could not load the project: {e.Message}");
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>Start a run: one game host connection for all its games, one thread. Validates
    /// the request and takes the gate before handing off - a request the runner refuses never
    /// reports a live run.</summary>
    public async Task<(UiRun? Run, string? Refused)> StartAsync(RunRequest request)
    {
        if (request.Games < 1)
        {
            return (null, "games must be at least 1.");
        }
        // A null limit passes and later takes the default from HeadlessRunOptions.
        if (request.MaxActions is < 1)
        {
            return (null, "max actions must be at least 1.");
        }
        if (request.MaxIdleSeatTurns is < 1)
        {
            return (null, "max idle seat turns must be at least 1.");
        }
        // From here on every refusal must release the gate; on success the run's task releases it
        // when it ends.
        if (!await _gate.WaitAsync(0))
        {
            return (null, Busy);
        }
        // The runner is captured once, so the run keeps using it even if the field changes; a load
        // cannot change it while the gate is held.
        var runner = _runner;
        if (runner is null)
        {
            _gate.Release();
            return (null, "load a project first.");
        }
        var seats = new Dictionary<int, string>();
        // A missing seat map means no seat strategies. A blank strategy leaves the seat out, so
        // the runner's own choice applies.
        foreach (var (seat, strategy) in request.Seats ?? new Dictionary<int, string>())
        {
            if (seat < 1 || seat > runner.Project.Seats)
            {
                _gate.Release();
                return (null, $"seat {seat}: the playfield has {runner.Project.Seats} seat(s).");
            }
            if (!string.IsNullOrWhiteSpace(strategy))
            {
                // The name match ignores case, but the trimmed name is stored as typed.
                if (!HeadlessRunner.StrategyNames.Contains(strategy.Trim(), StringComparer.OrdinalIgnoreCase))
                {
                    _gate.Release();
                    return (null, $"seat {seat}: no bot strategy '{strategy.Trim()}'.");
                }
                seats[seat] = strategy.Trim();
            }
        }
        // Ids only grow, so Get for an older run's id finds nothing once a new run replaces it.
        var run = new UiRun(Interlocked.Increment(ref _nextRunId));
        _current = run;
        var defaults = new HeadlessRunOptions();
        _ = Task.Run(async () =>
        {
            var results = new List<HeadlessRunResult>(request.Games);
            try
            {
                run.Add("start", new { games = request.Games, seed = request.Seed, game = runner.Project.Game });
                // Stop is checked only between games; a game in play runs to its end.
                for (var i = 0; i < request.Games && !run.Stopping.IsCancellationRequested; i++)
                {
                    // Game seeds count up from the request's seed: seed 7 with 3 games plays seeds
                    // 7, 8 and 9. This int addition can wrap past int.MaxValue.
                    var gameSeed = request.Seed + i;
                    var result = await runner.PlayAsync(gameSeed, new HeadlessRunOptions
                    {
                        MaxActions = request.MaxActions ?? defaults.MaxActions,
                        MaxSeatTurnsWithoutBoardChange = request.MaxIdleSeatTurns ?? defaults.MaxSeatTurnsWithoutBoardChange,
                        SeatStrategies = seats
                    });
                    results.Add(result);
                    run.Add("game", GameLine.From(i + 1, gameSeed, result, withMoves: false));
                }
                // The summary covers only the games finished, including when the run was stopped
                // early.
                run.Add("done", new { stopped = run.Stopping.IsCancellationRequested, summary = GameReport.Summary(results).ToList() });
            }
            catch (Exception e)
            {
                run.Add("error", new { message = e.Message, kind = e.GetType().Name });
            }
            finally
            {
                // Finish comes before the release, so a run that reports done no longer holds the
                // gate a new request would need.
                run.Finish();
                _gate.Release();
            }
        });
        return (run, null);
    }

    /// <summary>
    /// Only the current run can be read; any other id gives null.
    /// </summary>
    public UiRun? Get(int id) => _current is { } run && run.Id == id ? run : null;

    public async ValueTask DisposeAsync()
    {
        // Stops the run and the sign-in applier; the gate then makes disposal wait for the
        // runner's connection to be free.
        _current?.Stop();
        // The run and the applier are cancelled first, so the gate wait below is for the work in
        // flight, not for new work.
        _stopping.Cancel();
        // Completing the writer makes every later offer cancelled at once.
        _offers.Writer.TryComplete();
        // Bounded: past the wait the process ends without having disposed the runner.
        if (!await _gate.WaitAsync(ShutdownWait))
        {
            Console.Error.WriteLine(
                $"botrun ui: stopping without the game or sign-in in flight (still going after {ShutdownWait.TotalSeconds:0} s).");
            // The gate is then never released or disposed, and the runner and login are left as
            // they are.
            return;
        }
        if (_runner is not null)
        {
            await _runner.DisposeAsync();
        }
        _site.Login?.Dispose();
        _gate.Dispose();
    }

    /// <summary>The load form, as posted: the source and its fields, strings as the page typed
    /// them.</summary>
    public sealed record LoadRequest(string? Source, string? Folder, string? Project, string? Playfield);

    /// <summary>The project a runner is holding: the page's picture of it.</summary>
    public sealed record LoadedProject(
        string Game, string Playfield, int Seats, string Source,
        IReadOnlyList<string> Notes, IReadOnlyList<string> Strategies);

    /// <summary>A run's form, as posted.</summary>
    public sealed record RunRequest(
        int Games, int Seed, Dictionary<int, string>? Seats, int? MaxActions, int? MaxIdleSeatTurns);

    /// <summary>The sign-in form, as posted: the server to sign in to and the credentials.</summary>
    public sealed record SignInRequest(string? Server, string? Username, string? Password);

    /// <summary>One server's state in the source pane: which user the server holds ('null'
    /// is none).</summary>
    public sealed record ServerStatus(string Name, string? SignedInAs);

    /// <remarks><para>
    /// The page's <c>GET /api/session</c>: the pane state and the run id the latest-run panel
    /// shows as current.
    /// </para><para>
    /// <paramref name="SiteSignIn"/> is present only in the app's mode. <c>"renewal_failed"</c> is
    /// never this holder's own state: it is a 'signed_in' holder whose site user is no longer
    /// authenticated.
    /// </para></remarks>
    public sealed record Session(
        bool App, IReadOnlyList<string> Sources,
        IReadOnlyList<ServerStatus> Servers, SiteSignInStatus? SiteSignIn,
        LoadedProject? Loaded, int? RunId, bool Running);

    /// <summary>The app's sign-in state, and the reason for that state. <paramref name="WaitsForRun"/>
    /// is <c>true</c> while an offer waits at the gate and a run is going.</summary>
    public sealed record SiteSignInStatus(string State, string? Detail, bool WaitsForRun);

    /// <summary>A project the source lists: <c>lastModified</c> in the catalog's own display form.</summary>
    public sealed record ProjectEntry(string Uid, string Name, string Owner, string LastModified);

    /// <summary>A project's playfields as its server gave them - the first is the default.</summary>
    public sealed record ProjectPlayfields(string Project, IReadOnlyList<ProjectPlayfield> Playfields);

    /// <summary>
    /// The desktop app's sign-in: <c>state</c> - 'waiting' (nothing read yet), 'checking' (an offer
    /// is being taken), 'signed_in' (<see cref="Login"/> holds the site's user), 'signed_out' or
    /// 'unreadable' - and the <paramref name="Detail"/> for a state the page explains. Replaced as
    /// one value: readers take the reference and see the state and the login of the same line.
    /// </summary>
    private sealed record SiteState(string State, AuthenticationManager? Login, string? Detail);

    /// <summary>One sign-in offer waiting for the gate and the taking: the line the site sent, and
    /// the completion of the request that sent it. A newer offer completes the waiting one in its
    /// place (see <see cref="OfferSiteSignIn"/>).</summary>
    private sealed record PendingOffer(string Line, TaskCompletionSource Done);

    private readonly ProjectLoader _loader;

    /// <summary>The desktop app's mode: sign-ins go to the prod servers only, and come from the
    /// site's own window.</summary>
    private readonly bool _app;

    /// <summary>Held by a load, a sign-in, a catalog read and a whole run.</summary>
    private readonly SemaphoreSlim _gate;

    /// <summary>The desktop app's sign-in, taken once per offered line (see
    /// <see cref="OfferSiteSignIn"/>). Replaced as one <see cref="SiteState"/> value.</summary>
    private volatile SiteState _site;

    /// <summary>
    /// The offers waiting for the taking, one at a time. A full channel's write drops the waiting
    /// offer and completes it. Disposal completes the channel and cancels the offers left on it.
    /// </summary>
    private readonly Channel<PendingOffer> _offers;
    private readonly CancellationTokenSource _stopping;
    private readonly object _applierLock;
    private Task? _applier;

    /// <summary>
    /// The runner of the loaded project: created by a load, disposed by the next one and by the
    /// UI's disposal.</summary>
    private SavedProjectRunner? _runner;

    /// <summary>The current run, by id: a run's own games and outcome. Overwritten by the next
    /// <see cref="StartAsync"/>, which is refused while this one is going.</summary>
    private UiRun? _current;
    private int _nextRunId;
    private volatile bool _offerWaits;
}
