// Stand-in servers, not the real ones: the host of the stand-ins for the servers that
// ServerConfigMode's `local` mode names (users manager, catalogs manager, tables manager with its
// table runner). One web app, one port per server, serving only the calls the client code makes,
// from a users file and a folder of projects.
using lanrovel.shared.ClientServer;
using lanrovel.shared.ClientServer.Common;

namespace lanrovel.stubs;

/// <summary>What the stand-ins serve and where; the ports default to the `local` mode's URLs.</summary>
public sealed class StandInOptions
{
    public string UsersFile { get; set; } = "";
    public string ProjectsFolder { get; set; } = "";
    public int UsersPort { get; set; } = ServerConfigMode.FromMode("local").UsersMgrUri.Port;
    public int CatalogsPort { get; set; } = ServerConfigMode.FromMode("local").CatalogsMgrUri.Port;
    public int TablesPort { get; set; } = ServerConfigMode.FromMode("local").TablesMgrUri.Port;

    /// <summary>
    /// <c>--users FILE --projects DIR [--users-port N] [--catalogs-port N] [--tables-port N]</c>;
    /// throws ArgumentException on anything else.
    /// </summary>
    public static StandInOptions Parse(string[] args)
    {
        var options = new StandInOptions();
        for (var i = 0; i < args.Length; i++)
        {
            var value = i + 1 < args.Length ? args[++i] : throw new ArgumentException($"{args[i]} needs a value.");
            switch (args[i - 1])
            {
                case "--users": options.UsersFile = value; break;
                case "--projects": options.ProjectsFolder = value; break;
                case "--users-port": options.UsersPort = int.Parse(value); break;
                case "--catalogs-port": options.CatalogsPort = int.Parse(value); break;
                case "--tables-port": options.TablesPort = int.Parse(value); break;
                default: throw new ArgumentException($"unknown option {args[i - 1]}.");
            }
        }
        if (options.UsersFile == "" || options.ProjectsFolder == "")
            throw new ArgumentException("--users FILE and --projects DIR are required.");
        return options;
    }
}

public static class StandIns
{
    /// <summary>The three stand-ins in one app, on localhost, each on its own port.</summary>
    public static WebApplication Create(StandInOptions options)
    {
        if (!Directory.Exists(options.ProjectsFolder))
            throw new DirectoryNotFoundException($"projects folder '{options.ProjectsFolder}' not found.");
        var users = UsersMgrStandIn.LoadUsers(options.UsersFile);
        var sessions = new Sessions();

        var builder = WebApplication.CreateSlimBuilder();
        builder.WebHost.UseUrls(
            $"http://localhost:{options.UsersPort}",
            $"http://localhost:{options.CatalogsPort}",
            $"http://localhost:{options.TablesPort}");
        var app = builder.Build();
        app.UseWebSockets();
        UsersMgrStandIn.Map(app.MapGroup("/").RequireHost($"*:{options.UsersPort}"), users, sessions);
        CatalogsMgrStandIn.Map(app.MapGroup("/").RequireHost($"*:{options.CatalogsPort}"),
            new ProjectStore(options.ProjectsFolder, users), sessions);
        TablesMgrStandIn.Map(app.MapGroup("/").RequireHost($"*:{options.TablesPort}"), new Tables(), sessions);
        return app;
    }

    /// <summary>Every reply is the ApiResponse envelope in snake_case; errors keep HTTP 200 and
    /// carry their code in error_code, which the clients read before the HTTP status.</summary>
    internal static IResult Reply<T>(T? data) where T : class =>
        Json(ApiResponse<T>.CreateSuccess(data));

    internal static IResult Error(int code, string message) =>
        Json(ApiResponse<object>.CreateError(code, message));

    internal static IResult Json(object value) =>
        Results.Content(SnakeSerializer.Serialize(value), "application/json");

    internal static async Task<T?> ReadBody<T>(HttpRequest request)
    {
        using var reader = new StreamReader(request.Body);
        var body = await reader.ReadToEndAsync();
        return body.Length == 0 ? default : SnakeSerializer.Deserialize<T>(body);
    }
}
