// Stand-in for nopCommerce (the host program): the startup hook a plug-in registers its services and middleware with. Written from the plug-in's callers.
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;

namespace Nop.Core.Infrastructure;

/// <summary>
/// A class the host finds in a plug-in's assembly and calls while it starts: ConfigureServices before the
/// service provider is built, Configure while the request pipeline is set up, both in ascending Order.
/// </summary>
public interface INopStartup
{
    /// <summary>
    /// Adds the plug-in's services
    /// </summary>
    /// <param name="services">Collection of service descriptors</param>
    /// <param name="configuration">Configuration of the host</param>
    void ConfigureServices(IServiceCollection services, IConfiguration configuration);

    /// <summary>
    /// Adds the plug-in's middleware to the request pipeline
    /// </summary>
    /// <param name="application">Builder for configuring an application's request pipeline</param>
    void Configure(IApplicationBuilder application);

    /// <summary>
    /// Gets the order of this startup among all startups; lower runs first
    /// </summary>
    int Order { get; }
}
