/*
 * Registers IBgWebSocket for dependency injection in two ways: a transient resolved by the
 * container, and a Func<Uri, IBgWebSocket> factory that builds a new instance for each given
 * endpoint.
 */
using Microsoft.Extensions.DependencyInjection;

namespace lanrovel.client.Network;

public static class TableRunnerClientServiceExtensions
{
    public static IServiceCollection AddBgWebSocket(this IServiceCollection services)
    {
        services.AddTransient<IBgWebSocket, BgWebSocketImpl>();

        // Factory pattern for creating BgWebSocketImpl with specific endpoint at runtime
        services.AddTransient<Func<Uri, IBgWebSocket>>(sp =>
            endpoint => ActivatorUtilities.CreateInstance<BgWebSocketImpl>(sp, endpoint)
        );

        return services;
    }
}
