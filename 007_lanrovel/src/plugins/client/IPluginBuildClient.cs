/*
 * Contract for compiling named plugin sources against dependency DLL bytes into a
 * CompileAssemblyResponse.
 */
using lanrovel.shared.PluginsMgr;

namespace lanrovel.plugins.client;

public interface IPluginBuildClient
{
    Task<CompileAssemblyResponse> CompileAssembly(string pluginName, List<FileTextContent> sourceFiles, List<byte[]> dependencyDlls, bool usePathMap);
}
