using lanrovel.client.CatalogsMgr;
using lanrovel.plugins.client;
using lanrovel.plugins.host;
using lanrovel.plugins.models;
using lanrovel.PluginsMgr;
using lanrovel.shared.BGUI;
using lanrovel.shared.CatalogsMgr.Models;
using lanrovel.shared.PluginsMgr;
using lanrovel.Tests;
using Microsoft.Extensions.DependencyInjection;

[Collection("stand-ins")]
public class CatalogsAndPluginBuildTests(StandInsFixture stubs)
{
    private static ServiceProvider PluginServices() => new ServiceCollection()
        .AddLogging()
        .AddBuiltinPluginBuild()
        .AddDirectPluginHost()
        .BuildServiceProvider();

    [Fact]
    public async Task RulePluginSourceWithCompileError_FailsWithTheCompilerMessage()
    {
        using var sp = PluginServices();
        // "int x = ;" lacks an expression, which the compiler reports as CS1525.
        var source = "public class Broken : lanrovel.plugins.interfaces.ISortHand { int x = ; }";

        // ThrowsAsync<Exception> passes only when the thrown type is exactly Exception, not a
        // subclass.
        var ex = await Assert.ThrowsAsync<Exception>(() => sp.GetRequiredService<IPluginAssemblyLoader>().LoadAssembly(
            sp.GetRequiredService<IPluginHost>(),
            new PluginResource("Broken", PluginConfig.Empty, [new FileTextContent("Broken.cs", source)])));

        Assert.Contains("Failed to compile plugin Broken", ex.Message);
        Assert.Contains("error CS1525", ex.Message);
    }

    [Fact]
    public async Task CatalogPaging_ReadsEveryPageOfTheListing()
    {
        // Three projects at page size 2 need at least two pages.
        string[] made = [CatalogTestHost.NewProject("Paging 1"), CatalogTestHost.NewProject("Paging 2"), CatalogTestHost.NewProject("Paging 3")];
        using var mgr = await CatalogTestHost.OpenCatalogsAsync(stubs.Designer);

        var uids = new List<string>();
        int pages = 0;
        await foreach (var p in mgr.GetCatalog<GameProject>("projects").AllEntries(pageSize: 2, onPage: (_, _) => pages++))
            uids.Add(p.Uid);

        // No uid comes back twice across pages.
        Assert.Equal(uids.Distinct(), uids);
        // Other tests' projects may be listed too, so only containment of the three is checked.
        Assert.Subset(uids.ToHashSet(), made.ToHashSet());
        Assert.True(pages >= 2);
    }
}
