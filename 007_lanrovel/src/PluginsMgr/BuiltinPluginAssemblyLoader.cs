/*
 * Puts a plugin's IPlugin type into an IPluginHost, either by reusing a type already loaded in the
 * process or by compiling C# sources in-process. Sources given on the PluginResource always go to
 * the compiler. Only when none are given does LoadAssembly look for a preloaded type, and then for
 * embedded sources. Compiling references only the bytes of the assembly that defines IPlugin. The
 * resulting DLL goes to the host through AddCSAssembly, and then RegisterPlugin is called.
 */
using System.Reflection;
using lanrovel.plugins.client;
using lanrovel.plugins.host;
using lanrovel.plugins.interfaces;
using lanrovel.shared.BGUI;
using lanrovel.shared.PluginsMgr;
using static lanrovel.shared.PluginsMgr.CompileAssemblyAPI;
using Microsoft.Extensions.Logging;

namespace lanrovel.PluginsMgr;

/// <summary>
/// <see cref="IPluginAssemblyLoader"/> for headless/replay use. Checks the process's already-loaded
/// assemblies for a matching IPlugin type (see <see cref="FindPreloadedPluginType"/>), then falls back to
/// <see cref="IPluginBuildService"/> staying in-process: sources come from the embedded PluginSources
/// resource (<see cref="BuiltinPluginSources"/>), and the PluginContracts assembly is read from the
/// location of the loaded IPlugin assembly. The compiled assembly is handed to the host's IPluginHost.
/// </summary>
public sealed class BuiltinPluginAssemblyLoader(IPluginBuildService buildService, ILogger<BuiltinPluginAssemblyLoader> logger) : IPluginAssemblyLoader
{
    public async Task LoadAssembly(IPluginHost pluginHost, PluginResource pluginRef,
        IProgress<PluginLoadProgress>? progress = null)
    {
        string pluginKey = pluginRef.PluginName;
        // A null SourceFiles counts as an empty list, so it takes the same preloaded and embedded
        // fallbacks.
        var sourceFiles = pluginRef.SourceFiles ?? [];

        if (sourceFiles.Count == 0)
        {
            // A preloaded match skips compiling entirely, and the contracts file is never read.
            var preloaded = FindPreloadedPluginType(pluginKey);
            if (preloaded != null)
            {
                logger.LogInformation("Using pre-loaded assembly {Asm} for {PluginKey}",
                    preloaded.Value.Assembly.GetName().Name, pluginKey);
                pluginHost.RegisterPlugin(pluginKey, preloaded.Value.PluginType);
                return;
            }
            // Embedded sources are used only when no preloaded type matched, and having none of
            // them is an error.
            sourceFiles = BuiltinPluginSources.ReadSources(pluginKey);
            if (sourceFiles.Count == 0)
            {
                throw new InvalidOperationException($"Plugin '{pluginKey}' has no embedded sources in PluginSources");
            }
        }

        // An empty Location is rejected here, for example when that assembly was not loaded from a
        // file.
        string pluginContractsPath = typeof(IPlugin).Assembly.Location;
        if (string.IsNullOrEmpty(pluginContractsPath) || !File.Exists(pluginContractsPath))
        {
            throw new InvalidOperationException(
                $"PluginContracts.dll not found at '{pluginContractsPath}'");
        }
        byte[] pluginContractBytes = await File.ReadAllBytesAsync(pluginContractsPath);

        // The compiler receives only the contracts DLL as an extra dependency.
        Response resp = await buildService.CompileAssembly(new Request(
            pluginName: pluginKey,
            sourceFiles: sourceFiles,
            dependencyDlls: [pluginContractBytes],
            usePathMap: false));

        // A zero exit code with no DLL still counts as a failure.
        if (resp.ExitCode != 0 || resp.Dll is null)
        {
            string detail =
                $"[PluginBuild] Compile FAILED for plugin '{pluginKey}':\n" +
                $"  stderr: {resp.StdErr}\n" +
                $"  stdout: {resp.StdOut}";
            logger.LogError(detail);
            throw new Exception($"Failed to compile plugin {pluginKey}: {resp.StdErr}\n{resp.StdOut}");
        }

        // A missing PDB becomes an empty array, so the host always gets non-null debug bytes.
        var compiled = new CSPluginAssembly
        {
            Dll = resp.Dll,
            Pdb = resp.Pdb ?? [],
            Name = pluginKey,
        };

        // The assembly has already been added to the host at this point, even when no plugin type
        // comes back.
        Type? pluginType = pluginHost.AddCSAssembly(compiled);
        if (pluginType == null)
        {
            logger.LogWarning("Compiled assembly for {PluginKey} has no IPlugin impl, treating as CORE",
                pluginKey);
            return;
        }

        pluginHost.RegisterPlugin(pluginKey, pluginType);
    }

    /// <summary>
    /// Finds a concrete, already-loaded type implementing IPlugin whose name has the same
    /// <see cref="PluginKey.ToKey"/> key as the plugin name.
    /// </summary>
    private static (Type PluginType, Assembly Assembly)? FindPreloadedPluginType(string pluginKey)
    {
        // Type names are compared to the plugin name only after both go through PluginKey.ToKey.
        string wantedKey = PluginKey.ToKey(pluginKey);

        foreach (var asm in AppDomain.CurrentDomain.GetAssemblies())
        {
            Type[] types;
            try
            {
                types = asm.GetTypes();
            }
            catch (ReflectionTypeLoadException e)
            {
                // Types that failed to load come back as nulls and are dropped, so the rest of the
                // assembly is still searched.
                types = e.Types.Where(t => t != null).ToArray()!;
            }
            catch
            {
                // Any other reflection failure skips that assembly rather than aborting the
                // search.
                continue;
            }

            foreach (var t in types)
            {
                if (t.IsInterface || t.IsAbstract)
                    continue;
                if (PluginKey.ToKey(t.Name) != wantedKey)
                    continue;
                // The interface is matched by full name rather than type identity, so an IPlugin
                // from another loaded copy of the contracts assembly also matches. The first hit
                // in GetAssemblies order wins.
                if (t.GetInterfaces().Any(i => string.Equals(i.FullName, typeof(IPlugin).FullName, StringComparison.Ordinal)))
                    return (t, asm);
            }
        }

        return null;
    }
}
