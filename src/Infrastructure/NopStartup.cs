using MelveVo.Plugin.Misc.BillbeeIntegration.Factories;
using MelveVo.Plugin.Misc.BillbeeIntegration.Logger;
using MelveVo.Plugin.Misc.BillbeeIntegration.Services;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Nop.Core.Infrastructure;
using Nop.Services.Configuration;

namespace MelveVo.Plugin.Misc.BillbeeIntegration.Infrastructure;

/// <summary>
/// Registers the plug-in's services when the application starts.
/// </summary>
public class NopStartup : INopStartup
{
    /// <summary>
    /// Add and configure any of the middleware
    /// </summary>
    /// <param name="services">Collection of service descriptors</param>
    /// <param name="configuration">Configuration of the application</param>
    public void ConfigureServices(IServiceCollection services, IConfiguration configuration)
    {
        //one per request: BillbeeOrderStateService raises the flag, OrderEventConsumer of the same request reads it
        services.AddScoped<BillbeeRequestState>();

        //the debug log file writes only when made with showDebugInfo on; the setting is shared by all stores
        services.AddScoped(serviceProvider => new ZENDATRALogger(serviceProvider.GetRequiredService<ISettingService>()
            .LoadSettingAsync<BillbeeIntegrationSettings>().GetAwaiter().GetResult().showDebugInfo));

        services.AddScoped<IBillbeeLogService, BillbeeLogService>();
        services.AddScoped<IBillbeeOrderSyncService, BillbeeOrderSyncService>();
        services.AddScoped<IBillbeeOrderStateService, BillbeeOrderStateService>();
        services.AddScoped<IBillbeeShopApiService, BillbeeShopApiService>();
        services.AddScoped<IBillbeeStockService, BillbeeStockService>();
        services.AddScoped<BillbeeOrderBuilder>();
        services.AddScoped<BillbeeProductBuilder>();
        services.AddScoped<BillbeeModelFactory>();

        //Billbee's REST API through a typed HttpClient from the host's IHttpClientFactory
        services.AddHttpClient<BillbeeRestClient>();

        //the licence component
        services.AddScoped<TestDataPlugin>();
    }

    /// <summary>
    /// Configure the using of added middleware
    /// </summary>
    /// <param name="application">Builder for configuring an application's request pipeline</param>
    public void Configure(IApplicationBuilder application)
    {
    }

    /// <summary>
    /// Gets order of this startup configuration implementation
    /// </summary>
    public int Order => 3000;
}
