/*
 * Provides two ways to obtain the catalogs API: registering CatalogsMgrApiImpl in a
 * dependency-injection container, or building one directly from a logger factory, config and
 * login.
 */
using lanrovel.client.Network;
using lanrovel.shared.CatalogsMgr;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace lanrovel.client.CatalogsMgr;

public static class CatalogsMgrServiceExtensions
{
    public static IServiceCollection AddCatalogsMgr(this IServiceCollection services)
    {
        // Singleton registration means every resolution of ICatalogsMgrApi from this container
        // shares one instance, whereas each Create call builds a new one.
        services.AddSingleton<ICatalogsMgrApi, CatalogsMgrApiImpl>();
        return services;
    }
}

public static class CatalogsMgrApiFactory
{
    public static ICatalogsMgrApi Create(ILoggerFactory loggerFactory, CatalogsMgrConfig config, ILogin login)
    {
        return new CatalogsMgrApiImpl(loggerFactory.CreateLogger<CatalogsMgrApiImpl>(), config, login);
    }
}
