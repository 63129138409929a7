using lanrovel.plugins.client;
using Microsoft.Extensions.DependencyInjection;

namespace lanrovel.PluginsMgr;

public static class DirectPluginBuildClientServiceCollectionExtensions
{
    /// <summary>Registers the in-process <see cref="IPluginBuildClient"/>
    /// (<see cref="DirectPluginBuildClient"/>) as a singleton.</summary>
    public static IServiceCollection AddDirectPluginBuildClient(this IServiceCollection services)
    {
        // A singleton is fine because the client only holds the scope factory and creates its own
        // scope per call.
        services.AddSingleton<IPluginBuildClient, DirectPluginBuildClient>();
        return services;
    }
}
