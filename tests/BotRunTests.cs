using lanrovel.app.BotRun;

namespace lanrovel.Tests;

/// <summary>
/// `botrun run --folder` through Program's command tree, on the saved project in data/highcard
/// (two seats, High Card: each game ends with a winner). Console output is process-wide, so these
/// run in a collection of their own, alone.
/// </summary>
[Collection(nameof(BotRunTests))]
[CollectionDefinition(nameof(BotRunTests), DisableParallelization = true)]
public class BotRunTests
{
    private static readonly string Project = Path.Combine(AppContext.BaseDirectory, "data", "highcard");

    /// <summary>Runs botrun's Main; the report is its standard output, refusals and log lines its
    /// standard error.</summary>
    internal static async Task<(int Code, string Report, string Errors)> Botrun(params string[] args)
    {
        var (output, error) = (Console.Out, Console.Error);
        var (report, errors) = (new StringWriter(), new StringWriter());
        Console.SetOut(report);
        Console.SetError(errors);
        try { return (await Program.Main(args), report.ToString(), errors.ToString()); }
        finally { Console.SetOut(output); Console.SetError(error); }
    }

    [Fact]
    public async Task RunFolderPlaysEachGameToAWinnerAndRepeatsForTheSameSeed()
    {
        var lines = Path.Combine(Path.GetTempPath(), $"botrun-{Guid.NewGuid():N}.jsonl");
        var (code, report, _) = await Botrun("run", "--folder", Project, "--games", "3", "--seed", "7", "--seat", "1=random", "--out", lines);

        Assert.Equal(0, code);
        Assert.Contains("High Card: 2 seats, 3 game(s) from seed 7", report);
        Assert.Contains("3/3 game(s) finished.", report);
        var games = File.ReadAllLines(lines);
        Assert.Equal(3, games.Length);
        Assert.All(games, g => Assert.Matches("\"finished\":true,\"winner\":\"p[12]\"", g));
        Assert.Equal(report, (await Botrun("run", "--folder", Project, "--games", "3", "--seed", "7", "--seat", "1=random", "--out", lines)).Report);
        File.Delete(lines);
    }

    [Theory]
    [InlineData("--games", "0", "--games must be at least 1.")]
    [InlineData("--seat", "9=random", "--seat 9: the playfield has 2 seat(s).")]
    [InlineData("--server", "local", "Give --server or --folder, not both.")]
    public async Task RunRefusesABadArgumentWithExitCode2(string option, string value, string refusal)
    {
        var (code, report, errors) = await Botrun("run", "--folder", Project, option, value);
        Assert.Equal(2, code);
        Assert.Contains("botrun: " + refusal, errors);
        Assert.DoesNotContain("finished", report);
    }

    [Fact]
    public async Task RunFailsWithExitCode1OnAFolderWithoutAPlayfield()
    {
        var empty = Directory.CreateTempSubdirectory("botrun-").FullName;
        var (code, _, errors) = await Botrun("run", "--folder", empty);
        Assert.Equal(1, code);
        Assert.Contains("Could not load the project: project '" + Path.GetFileName(empty) + "' has no playfield", errors);
        Directory.Delete(empty);
    }
}
