// Stand-in for nopCommerce (the host program): the route provider a plug-in adds its routes with. Written from the plug-in's callers.
using Microsoft.AspNetCore.Routing;

namespace Nop.Web.Framework.Mvc.Routing;

/// <summary>
/// A class the host finds in a plug-in's assembly and calls in descending Priority while it maps its endpoints
/// </summary>
public interface IRouteProvider
{
    /// <summary>
    /// Register routes
    /// </summary>
    /// <param name="endpointRouteBuilder">Route builder</param>
    void RegisterRoutes(IEndpointRouteBuilder endpointRouteBuilder);

    /// <summary>
    /// Gets a priority of route provider; higher is registered first
    /// </summary>
    int Priority { get; }
}
