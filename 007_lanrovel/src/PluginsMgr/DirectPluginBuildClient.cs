using lanrovel.plugins.client;
using lanrovel.shared.PluginsMgr;
using static lanrovel.shared.PluginsMgr.CompileAssemblyAPI;
using Microsoft.Extensions.DependencyInjection;

namespace lanrovel.PluginsMgr;

/// <summary>
/// In-process <see cref="IPluginBuildClient"/>: resolves a fresh <see cref="IPluginBuildService"/> from a
/// new DI scope per call and forwards, with no server hop.
/// </summary>
public sealed class DirectPluginBuildClient(IServiceScopeFactory scopeFactory) : IPluginBuildClient
{
    async Task<CompileAssemblyResponse> IPluginBuildClient.CompileAssembly(
        string pluginName,
        List<FileTextContent> sourceFiles,
        List<byte[]> dependencyDlls,
        bool usePathMap)
    {
        // Disposing the scope at the end of the call releases the scoped build service and editor,
        // so every compile gets fresh instances.
        using var scope = scopeFactory.CreateScope();
        var service = scope.ServiceProvider.GetRequiredService<IPluginBuildService>();
        var response = await service.CompileAssembly(new Request(
            pluginName: pluginName,
            sourceFiles: sourceFiles,
            dependencyDlls: dependencyDlls,
            usePathMap: usePathMap));
        return new CompileAssemblyResponse(response.ExitCode, response.StdOut, response.StdErr, response.Dll, response.Pdb);
    }
}
