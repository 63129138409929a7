using lanrovel.client.CatalogsMgr;
using lanrovel.client.Network;
using lanrovel.plugins.client;
using lanrovel.plugins.host;
using lanrovel.plugins.models;
using lanrovel.PluginsMgr;
using lanrovel.shared.BGUI;
using lanrovel.shared.CatalogsMgr.Models;
using lanrovel.shared.PluginsMgr;
using lanrovel.Tests;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging.Abstractions;

public class CatalogsAndPluginBuildTests
{
    private static ServiceProvider PluginServices() => new ServiceCollection()
        .AddLogging()
        .AddBuiltinPluginBuild()
        .AddDirectPluginHost()
        .BuildServiceProvider();

    [Fact]
    public async Task RulePluginSource_CompilesLoadsAndIsFoundByItsPluginType()
    {
        using var sp = PluginServices();
        var host = sp.GetRequiredService<IPluginHost>();
        var source = """
            using lanrovel.plugins.interfaces;
            using lanrovel.plugins.models;
            public class ReverseHand : ISortHand
            {
                public List<Card> SortHand(List<Card> handCards) => Enumerable.Reverse(handCards).ToList();
            }
            """;

        await sp.GetRequiredService<IPluginAssemblyLoader>().LoadAssembly(host,
            new PluginResource("ReverseHand", PluginConfig.Empty, [new FileTextContent("ReverseHand.cs", source)]));

        var wrapper = host.CreatePluginWrapper("ReverseHand");
        Assert.Equal("ISortHand", wrapper.InterfaceName);
        Assert.Equal("ReverseHand", wrapper.PluginType.Name);
    }

    [Fact]
    public async Task RulePluginSourceWithCompileError_FailsWithTheCompilerMessage()
    {
        using var sp = PluginServices();
        var source = "public class Broken : lanrovel.plugins.interfaces.ISortHand { int x = ; }";

        var ex = await Assert.ThrowsAsync<Exception>(() => sp.GetRequiredService<IPluginAssemblyLoader>().LoadAssembly(
            sp.GetRequiredService<IPluginHost>(),
            new PluginResource("Broken", PluginConfig.Empty, [new FileTextContent("Broken.cs", source)])));

        Assert.Contains("Failed to compile plugin Broken", ex.Message);
        Assert.Contains("error CS1525", ex.Message);
    }

    [Fact]
    public async Task CatalogPaging_ReadsEveryPageOfTheListing()
    {
        var seen = new List<string?>();
        // Three pages: p0 -> c1 -> c2 -> end.
        using var server = new LoopbackServer((request, body) =>
        {
            var cursor = request.QueryString["cursor"];
            seen.Add(cursor);
            int i = cursor == null ? 0 : int.Parse(cursor[1..]);
            var next = i < 2 ? $"\"c{i + 1}\"" : "null";
            return $$$"""{"next_cursor":{{{next}}},"items":[{"uid":"p{{{2 * i}}}"},{"uid":"p{{{2 * i + 1}}}"}]}""";
        });

        using var mgr = CatalogsMgrApiFactory.Create(NullLoggerFactory.Instance, new CatalogsMgrConfig
        {
            CatalogsMgrEndpoint = server.Url,
            AssetStoreRootFolder = Path.Combine(Path.GetTempPath(), "lanrovel-test-assets"),
        }, new LoginImpl());

        var uids = new List<string>();
        await foreach (var p in mgr.GetCatalog<GameProject>("projects").AllEntries(pageSize: 2))
            uids.Add(p.Uid);

        Assert.Equal(["p0", "p1", "p2", "p3", "p4", "p5"], uids);
        Assert.Equal([null, "c1", "c2"], seen);
    }
}
