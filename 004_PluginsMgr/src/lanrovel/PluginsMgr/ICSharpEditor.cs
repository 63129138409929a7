/*
 * Declares an in-memory C# compiler: a caller creates a project first, then adds sources and DLL
 * references, compiles, and reads back the outputs of the last successful compile.
 */
using System.Collections.Immutable;
using Microsoft.CodeAnalysis.Emit;

namespace lanrovel.PluginsMgr;

public interface ICSharpEditor : IDisposable
{
    Task CreateProject(string projectName, ImmutableArray<KeyValuePair<string, string>>? pathMap);
    void AddSource(string fileName, string fileContent, string rootDir);
    Task<EmitResult> Compile(CancellationToken ct);
    byte[]? GetCompiledAssembly();
    byte[]? GetCompiledPdb();
    string? GetCompiledXML();
    void AddAssemblyReferenceFromDll(byte[] assemblyBytes);
}
