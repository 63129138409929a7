/*
 * Contract for compiling plugin source into an assembly. A Request carries the plugin name, source
 * files, dependency DLL bytes and a path-map flag, and a Response returns the exit code, captured
 * stdout and stderr, and any DLL and PDB bytes. IPluginBuildService exposes this as an async call.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Newtonsoft.Json;
using lanrovel.shared.CatalogsMgr.Models;

namespace lanrovel.shared.PluginsMgr;

public static class CompileAssemblyAPI
{
	public const string Route = "/build/compile-assembly";

	public sealed class Request
	{
		public Request(string pluginName, List<FileTextContent> sourceFiles, List<byte[]> dependencyDlls, bool usePathMap)
		{
			PluginName = pluginName;
			SourceFiles = sourceFiles;
			DependencyDlls = dependencyDlls;
			UsePathMap = usePathMap;
		}
		public string PluginName { get; set; }
		public List<FileTextContent> SourceFiles { get; set; }
		public bool UsePathMap { get; set; }
		/// <summary>
		/// The constructor runs after this initializer and assigns the caller's list, so passing
		/// null leaves the property null.
		/// </summary>
		public List<byte[]> DependencyDlls { get; set; } = new List<byte[]>();
	}

	public sealed class Response
	{
		public int ExitCode { get; set; }
		public string StdOut { get; set; } = "";
		public string StdErr { get; set; } = "";
		public byte[]? Dll { get; set; } = null;
		public byte[]? Pdb { get; set; } = null;
	}
}

public interface IPluginBuildService
{
	Task<CompileAssemblyAPI.Response> CompileAssembly(CompileAssemblyAPI.Request req);
}
