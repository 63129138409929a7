// Stand-in servers, not the real ones: starts the stand-ins for the users manager, the catalogs
// manager and the tables manager (with its table runner) on the ports of ServerConfigMode's
// `local` mode, serving the users of FILE and the projects under DIR.
namespace lanrovel.stubs;

internal static class Program
{
    public static async Task<int> Main(string[] args)
    {
        StandInOptions options;
        try
        {
            options = StandInOptions.Parse(args);
        }
        catch (Exception e) when (e is ArgumentException or FormatException)
        {
            Console.Error.WriteLine(e.Message);
            Console.Error.WriteLine("usage: stubs --users FILE --projects DIR [--users-port N] [--catalogs-port N] [--tables-port N]");
            return 2;
        }
        await StandIns.Create(options).RunAsync();
        return 0;
    }
}
