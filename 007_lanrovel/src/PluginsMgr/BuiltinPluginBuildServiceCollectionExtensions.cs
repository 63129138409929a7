using lanrovel.plugins.client;
using lanrovel.shared.PluginsMgr;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.FileProviders;
using Microsoft.Extensions.Hosting;

namespace lanrovel.PluginsMgr;

public static class BuiltinPluginBuildServiceCollectionExtensions
{
    /// <summary>
    /// Registers the in-process (no server) plugin build stack: a BuilderImpl working in a temp
    /// directory, the C# editor and build service, a stub IHostEnvironment (ContentRootPath is
    /// pointed at the AppContext directory) and the builtin plugin assembly loader.
    /// </summary>
    public static IServiceCollection AddBuiltinPluginBuild(this IServiceCollection services)
    {
        // A fixed shared path, so every process using this stack on the machine builds in the same
        // directory.
        string buildDir = Path.Combine(Path.GetTempPath(), "lanrovel-plugin-build");

        // Supplies an IHostEnvironment when none comes from a generic host; registering it after a
        // real one would replace that for single resolves.
        services.AddSingleton<IHostEnvironment>(_ => new StubHostEnvironment());
        services.AddSingleton<IBuilder>(sp =>
            new BuilderImpl(buildDir));
        // Scoped, so these services need a scope; the loader is a singleton that takes
        // IPluginBuildService in its constructor.
        services.AddScoped<ICSharpEditor, CSharpEditorImpl>();
        services.AddScoped<IPluginBuildService, PluginBuildServiceImpl>();
        services.AddSingleton<IPluginAssemblyLoader, BuiltinPluginAssemblyLoader>();

        return services;
    }

    private sealed class StubHostEnvironment : IHostEnvironment
    {
        public string EnvironmentName { get; set; } = Environments.Production;
        public string ApplicationName { get; set; } = "BuiltinPluginBuild";
        public string ContentRootPath { get; set; } = AppContext.BaseDirectory;
        /// <summary>
        /// Has no files, so anything reading content through the provider finds nothing.
        /// </summary>
        public IFileProvider ContentRootFileProvider { get; set; } = new NullFileProvider();
    }
}
