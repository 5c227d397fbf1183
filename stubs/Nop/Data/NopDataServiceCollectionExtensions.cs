// Stand-in for nopCommerce (the host program): the registration of the data layer and core services. Written from the plug-in's callers.
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Nop.Core.Caching;
using Nop.Core.Infrastructure;
using Nop.Data.Migrations;
using Nop.Services.Events;

namespace Nop.Data;

public static class NopDataServiceCollectionExtensions
{
    /// <summary>
    /// Registers the scope's data connection, the repositories, the event publisher (scoped), the cache and locker,
    /// the file provider (content root of the host) and the migration manager (singletons).
    /// </summary>
    public static IServiceCollection AddNopCoreAndData(this IServiceCollection services, string sqliteConnectionString)
    {
        services.AddScoped(_ => new NopDataConnection(sqliteConnectionString));
        services.AddScoped(typeof(IRepository<>), typeof(EntityRepository<>));
        services.AddScoped<IEventPublisher, EventPublisher>();

        services.AddMemoryCache();
        services.AddSingleton<MemoryCacheManager>();
        services.AddSingleton<IStaticCacheManager>(provider => provider.GetRequiredService<MemoryCacheManager>());
        services.AddSingleton<ILocker>(provider => provider.GetRequiredService<MemoryCacheManager>());

        services.AddHttpContextAccessor();
        services.AddSingleton<INopFileProvider>(provider =>
            new NopFileProvider(provider.GetService<IHostEnvironment>()?.ContentRootPath ?? AppContext.BaseDirectory));
        services.AddSingleton(new MigrationManager(sqliteConnectionString));

        return services;
    }
}
