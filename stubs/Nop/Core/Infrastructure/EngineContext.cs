// Stand-in for nopCommerce (the host program): the access to the host's services from code without injection. Written from the plug-in's callers.
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;

namespace Nop.Core.Infrastructure;

public static class EngineContext
{
    public static NopEngine Current { get; } = new();
}

/// <summary>
/// Resolves from the scope set for the current async flow, else the current request's services, else the root provider.
/// </summary>
public class NopEngine
{
    private readonly AsyncLocal<IServiceProvider> _scopeServiceProvider = new();

    /// <summary>
    /// The host's root service provider; the host sets it once it is built.
    /// </summary>
    public IServiceProvider ServiceProvider { get; set; }

    /// <summary>
    /// Services of a scope the host opens outside a request (install, update, tasks), for the current async flow only.
    /// </summary>
    public IServiceProvider ScopeServiceProvider
    {
        get => _scopeServiceProvider.Value;
        set => _scopeServiceProvider.Value = value;
    }

    public T Resolve<T>() where T : class
    {
        var provider = ScopeServiceProvider
            ?? ServiceProvider?.GetService<IHttpContextAccessor>()?.HttpContext?.RequestServices
            ?? ServiceProvider
            ?? throw new InvalidOperationException("EngineContext.Current.ServiceProvider is not set");

        return provider.GetRequiredService<T>();
    }
}
