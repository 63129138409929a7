/*
 * Registers the direct host as one shared IPluginHost, so its assembly cache and catalog last for
 * the container's lifetime.
 */
using Microsoft.Extensions.DependencyInjection;

namespace lanrovel.plugins.host;

public static class ServiceCollectionExtensions
{
    public static IServiceCollection AddDirectPluginHost(this IServiceCollection services)
    {
        return services.AddSingleton<IPluginHost, DirectPluginHost>();
    }
}
