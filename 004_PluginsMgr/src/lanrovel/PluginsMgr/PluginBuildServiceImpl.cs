/*
 * Serves a plugin compile request. It writes each source file under a per-plugin folder of the
 * build directory, then compiles the same contents in memory with an ICSharpEditor taken from a
 * fresh DI scope. Each relative path from the request passes through GetPathInside, so a name
 * resolving outside its folder is rejected before writing. The response carries exit code 0 with
 * DLL and PDB bytes, 1 with diagnostics only, or 2 with exception text.
 */
using System.Collections.Immutable;
using System.Runtime.CompilerServices;
using lanrovel.shared.PluginsMgr;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace lanrovel.PluginsMgr;

public class PluginBuildServiceImpl : IPluginBuildService
{
    private readonly ILogger<PluginBuildServiceImpl> _logger;
    private readonly IBuilder _fileBuilder;
    private readonly IServiceProvider _serviceProvider;

    public PluginBuildServiceImpl(
        ILogger<PluginBuildServiceImpl> logger,
        IBuilder fileBuilder,
        IServiceProvider serviceProvider)
    {
        _logger = logger;
        _fileBuilder = fileBuilder;
        _serviceProvider = serviceProvider;
    }

    /// <summary>
    /// Strips four directory levels from the compile-time path of this source file, so
    /// "/r/x/y/z/F.cs" yields "/r"; a path too short for four levels ends in null and throws.
    /// </summary>
    public string GetSourceRoot([CallerFilePath] string path = "")
    {
        _logger.LogInformation("GetSourceRoot path={path}", path);

        //path is .../.../.../lib/PluginBuildLib/PluginBuildServiceImpl.cs
        var result = Path.GetDirectoryName(Path.GetDirectoryName(Path.GetDirectoryName(Path.GetDirectoryName(path))));
        return result ?? throw new Exception("Failed to get source root");
    }

    /// <summary>
    /// Resolves relativePath against baseDir and requires the result to lie below it: with base
    /// "/b/cs", "p1" gives "/b/cs/p1", while "../x", an absolute path elsewhere, or an empty string
    /// throws, because the prefix needs a trailing separator. The ordinal comparison makes case
    /// differences count.
    /// </summary>
    private static string GetPathInside(string baseDir, string relativePath)
    {
        var fullBase = Path.GetFullPath(baseDir);
        var fullPath = Path.GetFullPath(Path.Combine(fullBase, relativePath));
        var prefix = Path.EndsInDirectorySeparator(fullBase) ? fullBase : fullBase + Path.DirectorySeparatorChar;
        if (!fullPath.StartsWith(prefix, StringComparison.Ordinal))
        {
            throw new ArgumentException($"Path '{relativePath}' is outside of '{fullBase}'");
        }
        return fullPath;
    }

    async Task<CompileAssemblyAPI.Response> IPluginBuildService.CompileAssembly(CompileAssemblyAPI.Request req)
    {
        _logger.LogInformation("CompileAssembly for plugin {PluginName} with {SourceCount} source files", req.PluginName, req.SourceFiles.Count);
        var baseDirectory = _fileBuilder.BaseDirectory();
        var projectDir = GetPathInside(baseDirectory, req.PluginName);
        var sourceDir = Path.Combine(projectDir, "src");

        // These copies on disk are not read back, because the editor compiles from the request's
        // strings.
        foreach (var sourceFile in req.SourceFiles)
        {
            var filePath = GetPathInside(sourceDir, sourceFile.FileName);
            Directory.CreateDirectory(Path.GetDirectoryName(filePath)!);
            await File.WriteAllTextAsync(filePath, sourceFile.Content);
        }

        using var cts = new CancellationTokenSource();

        // A new scope per request gives each compile its own editor and workspace, bounded by the
        // scope's lifetime.
        using var scope = _serviceProvider.CreateScope();
        var editor = scope.ServiceProvider.GetRequiredService<ICSharpEditor>();

        ImmutableArray<KeyValuePair<string, string>>? pathMap = null;
        if (req.UsePathMap)
        {
            var monoRepoRoot = GetSourceRoot();
            // Maps the repository root found by GetSourceRoot to a fixed prefix, so debug paths
            // under that root are recorded under the prefix instead of as local absolute paths.
            pathMap = [new(monoRepoRoot, "/_/lanrovel-monorepo/")];
            _logger.LogInformation("CompileAssembly projectDir={projectDir} monoRepoRoot={monoRepoRoot} pathMap={pathMap}",
                projectDir, monoRepoRoot, pathMap);
        }

        await editor.CreateProject(req.PluginName, pathMap);

        foreach (var sourceFile in req.SourceFiles)
        {
            // The "src/" prefix with projectDir as root gives each document the same path as the
            // file written above.
            editor.AddSource($"src/{sourceFile.FileName}", sourceFile.Content, projectDir);
        }

        var dependencyDlls = new List<byte[]>();
        foreach (var dll in req.DependencyDlls)
        {
            editor.AddAssemblyReferenceFromDll(dll);
            dependencyDlls.Add(dll);
        }

        // Only failures from here on become exit code 2; an exception while writing files or
        // building the project propagates to the caller.
        try
        {
            var result = await editor.Compile(cts.Token);

            byte[]? assemblyBytes = null;
            byte[]? pdbBytes = null;

            if (result.Success)
            {
                assemblyBytes = editor.GetCompiledAssembly();
                pdbBytes = editor.GetCompiledPdb();

                if (assemblyBytes == null)
                {
                    throw new Exception("assemblyBytes is null after successful compile");
                }
                if (pdbBytes == null)
                {
                    throw new Exception("pdbBytes is null after successful compile");
                }
            }

            var stdout = new System.Text.StringBuilder();
            foreach (var d in result.Diagnostics)
            {
                stdout.AppendLine(d.ToString());
            }

            return new CompileAssemblyAPI.Response
            {
                ExitCode = result.Success ? 0 : 1,
                StdOut = stdout.ToString(),
                StdErr = "",
                Dll = assemblyBytes,
                Pdb = pdbBytes
            };
        }
        catch (Exception ex)
        {
            return new CompileAssemblyAPI.Response
            {
                ExitCode = 2,
                StdOut = "",
                StdErr = ex.ToString()
            };
        }
    }
}
