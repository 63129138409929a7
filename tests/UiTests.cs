using System.Net;
using System.Net.Http.Json;
using lanrovel.app.BotRun;

namespace lanrovel.Tests;

/// <summary>
/// `botrun ui` through Program's command tree: its own server on loopback, the token gate, and the
/// load, runs and events routes the page calls. Shares the console with BotRunTests, so it runs in
/// their collection.
/// </summary>
[Collection(nameof(BotRunTests))]
public class UiTests
{
    private static readonly string Project = Path.Combine(AppContext.BaseDirectory, "data", "highcard");

    [Fact]
    public async Task UiLoadsAFolderAndStreamsEachGameThenTheSummary()
    {
        // The server runs until the test process ends; the address is the first report line.
        var output = Console.Out;
        var report = new StringWriter();
        Console.SetOut(report);
        string url;
        try
        {
            _ = Task.Run(() => Program.Main(["ui", "--no-browser", "--port", "0"]));
            var deadline = DateTime.UtcNow.AddSeconds(60);
            while (!report.ToString().Contains("#token=") && DateTime.UtcNow < deadline) await Task.Delay(100);
            url = report.ToString().Split("botrun ui: ")[1].Split('\n')[0].Trim();
        }
        finally { Console.SetOut(output); }
        var baseUrl = url[..url.IndexOf("/#", StringComparison.Ordinal)];
        var token = url[(url.IndexOf("#token=", StringComparison.Ordinal) + 7)..];

        using var http = new HttpClient { BaseAddress = new Uri(baseUrl) };
        Assert.Equal(HttpStatusCode.Unauthorized, (await http.GetAsync("/api/session")).StatusCode);
        http.DefaultRequestHeaders.Add("X-Botrun-Token", token);

        var load = await http.PostAsJsonAsync("/api/load", new { source = "folder", folder = Project });
        Assert.Contains("\"game\":\"High Card\"", await load.Content.ReadAsStringAsync());
        var bad = await http.PostAsJsonAsync("/api/load", new { source = "folder", folder = "" });
        Assert.Equal(HttpStatusCode.BadRequest, bad.StatusCode);

        var run = await (await http.PostAsJsonAsync("/api/runs", new { games = 2, seed = 5 })).Content.ReadFromJsonAsync<Dictionary<string, int>>();
        var events = await http.GetStringAsync($"/api/runs/{run!["id"]}/events?token={token}");
        Assert.StartsWith("event: start", events);
        Assert.Equal(2, events.Split("event: game\n").Length - 1);
        Assert.Contains("event: done", events);
        Assert.Contains("2/2 game(s) finished.", events);
    }
}
