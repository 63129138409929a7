/*
 * Compiles C# sources held in memory into a library assembly, its portable PDB and its XML
 * documentation, using a Roslyn AdhocWorkspace that each instance owns. CreateProject must run
 * first: AddSource, AddAssemblyReferenceFromDll and Compile all work on the first project of the
 * workspace's current solution. Compile emits the result, and the outputs of the last successful
 * Compile are kept in fields and read back through the three getters. Disposing the instance
 * disposes the workspace.
 */
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.Text;
using System.IO;
using System.Text;
using System.Collections.Immutable;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.CodeAnalysis.Emit;

namespace lanrovel.PluginsMgr;

public class CSharpEditorImpl : ICSharpEditor
{
    /// <summary>
    /// Returns the assembly bytes from the most recent successful Compile; the value is null until
    /// one succeeds, and a failed Compile leaves the earlier value in place.
    /// </summary>
    public byte[] GetCompiledAssembly()
    {
        return _lastCompiledAssembly;
    }

    public byte[] GetCompiledPdb()
    {
        return _lastCompiledPdb;
    }

    public string GetCompiledXML()
    {
        return _lastCompiledXML;
    }

    private readonly AdhocWorkspace _workspace;
    private byte[]? _lastCompiledAssembly = null;
    private byte[]? _lastCompiledPdb = null;
    private string? _lastCompiledXML = null;
    private readonly Microsoft.Extensions.Logging.ILogger<CSharpEditorImpl> _logger;
    /// <summary>
    /// Set from the host environment; Compile embeds source texts into the PDB only in Development.
    /// </summary>
    private readonly bool _embedSources;

    public CSharpEditorImpl(Microsoft.Extensions.Logging.ILogger<CSharpEditorImpl> logger, IHostEnvironment env)
    {
        _workspace = new AdhocWorkspace();
        _logger = logger;
        _embedSources = env.IsDevelopment();
    }

    private IEnumerable<INamedTypeSymbol> GetAllTypesRecursively(INamespaceSymbol ns)
    {
        foreach (var type in ns.GetTypeMembers())
            yield return type;

        foreach (var childNs in ns.GetNamespaceMembers())
        {
            foreach (var nested in GetAllTypesRecursively(childNs))
                yield return nested;
        }
    }

    /// <summary>
    /// Wraps raw assembly bytes as a metadata reference on the first project and applies the
    /// changed solution back to the workspace, so a later Compile sees the reference.
    /// </summary>
    public void AddAssemblyReferenceFromDll(byte[] assemblyBytes)
    {
        var project = _workspace.CurrentSolution.Projects.First();
        var reference = MetadataReference.CreateFromImage(assemblyBytes);
        var newProject = project.AddMetadataReference(reference);
        _workspace.TryApplyChanges(newProject.Solution);
    }

    /// <summary>
    /// Builds one debug library project and registers it in the workspace; its assembly name is
    /// projectName, or empty when null, and its display name adds a "Project" suffix.
    /// </summary>
    Task ICSharpEditor.CreateProject(string projectName, ImmutableArray<KeyValuePair<string, string>>? pathMap)
    {
        var projectId = ProjectId.CreateNewId();

        var parseOptions = new CSharpParseOptions(
            languageVersion: LanguageVersion.Latest,
            documentationMode: DocumentationMode.Parse,
            kind: SourceCodeKind.Regular);

        var compilationOptions = new CSharpCompilationOptions(
                outputKind: OutputKind.DynamicallyLinkedLibrary,
                optimizationLevel: OptimizationLevel.Debug,
                allowUnsafe: false,
                nullableContextOptions: NullableContextOptions.Disable
                )

                .WithOptimizationLevel(OptimizationLevel.Debug)               // Force Debug
                .WithNullableContextOptions(NullableContextOptions.Enable);  // Force nullable enabled

        // The resolver carries the prefix mapping, so Roslyn rewrites source paths under the local
        // prefix to the mapped prefix when it normalizes them for debug output.
        if (pathMap != null)
        {
            // pathMap comes in as the pairs <local full path, remote relative path>
            var sourceFileresolver = new SourceFileResolver(ImmutableArray<string>.Empty, null, pathMap.Value);
            compilationOptions = compilationOptions.WithSourceReferenceResolver(sourceFileresolver);
        }

        var versionStamp = VersionStamp.Create();
        var projectInfo = ProjectInfo.Create(
            id: projectId,
            version: versionStamp,
            name: projectName + "Project",
            assemblyName: projectName ?? "",
            language: LanguageNames.CSharp,
            compilationOptions: compilationOptions,
            parseOptions: parseOptions);

        var references = Basic.Reference.Assemblies.Net100.References.All; // Automatic! All net10.0 BCL refs
        _logger.LogInformation("[Project refs] Using {Count} net10.0 references from Basic.Reference.Assemblies", references.Length);

        projectInfo = projectInfo.WithMetadataReferences(references);

        _workspace.AddProject(projectInfo);
        return Task.CompletedTask;
    }

    /// <summary>
    /// Adds one in-memory document to the first project; the text comes from fileContent, not from
    /// disk. Given "src/a/B.cs" with root "/w/p", the document is named "B.cs" and gets the path
    /// "/w/p/src/a/B.cs".
    /// </summary>
    void ICSharpEditor.AddSource(string filePath, string fileContent, string rootDir)
    {
        var projectId = _workspace.CurrentSolution.Projects.First()?.Id
            ?? throw new Exception("No project found in workspace");
        var documentId = DocumentId.CreateNewId(projectId);
        var fileName = Path.GetFileName(filePath);

        var sourceText = SourceText.From(fileContent, Encoding.UTF8);
        var textLoader = TextLoader.From(TextAndVersion.Create(sourceText, VersionStamp.Create()));
        var documentInfo = DocumentInfo.Create(
            id: documentId,
            name: fileName,
            folders: null,
            sourceCodeKind: SourceCodeKind.Regular,
            loader: textLoader,
            filePath: Path.GetFullPath(filePath, rootDir));

        _workspace.AddDocument(documentInfo);
    }

    /// <summary>
    /// Takes the first project's compilation and adds the two generated trees to that compilation
    /// only, not to the workspace, so repeated calls never pile up duplicate attributes.
    /// </summary>
    async Task<EmitResult> ICSharpEditor.Compile(CancellationToken ct)
    {
        var project = _workspace.CurrentSolution.Projects.First();
        var comp = await project.GetCompilationAsync() ?? throw new Exception("Compilation failed");

        var now = DateTime.UtcNow;
        // On day 32 of the year at 13:05:30 UTC, build is 32*24+13 = 781 and revision is 5*60+30 =
        // 330; the largest possible values, 8807 and 3599, stay under the 65535 limit for version
        // parts.
        var version = new Version(major: 1, minor: now.Year, build: now.DayOfYear * 24 + now.Hour, revision: now.Minute * 60 + now.Second);
        var assemblyAttributes = $"""

    using System.Reflection;
    [assembly: AssemblyVersion("{version}")]
    [assembly: AssemblyFileVersion("{version}")]
    
  """;

        var parseOptions = new CSharpParseOptions(
            languageVersion: LanguageVersion.Latest,
            documentationMode: DocumentationMode.Parse,
            kind: SourceCodeKind.Regular);
        var assemblyAttributesTree = CSharpSyntaxTree.ParseText(assemblyAttributes, parseOptions);
        comp = comp.AddSyntaxTrees(assemblyAttributesTree);

        // These global usings let plugin sources use the listed namespaces without their own using
        // directives.
        var globalUsings = """

global using global::System;
global using global::System.Collections.Generic;
global using global::System.IO;
global using global::System.Linq;
global using global::System.Net.Http;
global using global::System.Threading;
global using global::System.Threading.Tasks;

""";
        var globalUsingsTree = CSharpSyntaxTree.ParseText(globalUsings, parseOptions);
        comp = comp.AddSyntaxTrees(globalUsingsTree);

        using var ms = new MemoryStream();
        using var pdbMemoryStream = new MemoryStream();
        using var xmlDocMemoryStream = new MemoryStream();
        var emitOpts = new EmitOptions(
            includePrivateMembers: true,
            debugInformationFormat: DebugInformationFormat.PortablePdb,
            pdbFilePath: project.AssemblyName + ".pdb");

        // Only trees with a file path are embedded, which keeps the two generated trees, parsed
        // without a path, out of the PDB.
        var sources = _embedSources ? comp.SyntaxTrees
            .Where(t => !string.IsNullOrEmpty(t.FilePath))
            .Select(t => EmbeddedText.FromSource(t.FilePath ?? "", t.GetText()))
            .ToList() : null;

        var result = comp.Emit(
            peStream: ms,
            pdbStream: pdbMemoryStream,
            xmlDocumentationStream: xmlDocMemoryStream,
            options: emitOpts,
            embeddedTexts: sources,
            cancellationToken: ct);

        if (result.Success)
        {
            _lastCompiledAssembly = ms.ToArray();
            _lastCompiledPdb = pdbMemoryStream.ToArray();
            // Emit leaves the stream at its end, so it is rewound before reading; leaveOpen stops
            // the reader from disposing a stream that its own using statement already owns.
            xmlDocMemoryStream.Position = 0;
            using (var reader = new StreamReader(xmlDocMemoryStream, Encoding.UTF8, detectEncodingFromByteOrderMarks: true, bufferSize: 1024, leaveOpen: true))
            {
                _lastCompiledXML = reader.ReadToEnd();
            }
        }

        return result;
    }

    void IDisposable.Dispose()
    {
        _workspace.Dispose();
    }
}
