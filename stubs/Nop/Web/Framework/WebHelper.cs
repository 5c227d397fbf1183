// Stand-in for nopCommerce (the host program): the web helper of a request. Written from the plug-in's callers.
using Microsoft.AspNetCore.Http;
using Nop.Core;

namespace Nop.Web.Framework;

/// <summary>
/// Web helper: the request's address and the store location it was made to
/// </summary>
public partial class WebHelper(IHttpContextAccessor httpContextAccessor, IStoreContext storeContext) : IWebHelper
{
    private readonly IHttpContextAccessor _httpContextAccessor = httpContextAccessor;
    private readonly IStoreContext _storeContext = storeContext;

    /// <summary>
    /// Gets the IP address of the client of the current request; empty without a request
    /// </summary>
    /// <returns>IP address</returns>
    public virtual string GetCurrentIpAddress()
    {
        var address = _httpContextAccessor.HttpContext?.Connection.RemoteIpAddress;
        if (address == null)
            return string.Empty;

        return (address.IsIPv4MappedToIPv6 ? address.MapToIPv4() : address).ToString();
    }

    /// <summary>
    /// Gets the store location: scheme, host and path base of the current request, else the current store's Url;
    /// always ending with a slash
    /// </summary>
    /// <returns>Store location</returns>
    public virtual string GetStoreLocation()
    {
        var request = _httpContextAccessor.HttpContext?.Request;

        var location = request?.Host.HasValue == true
            ? $"{request.Scheme}://{request.Host.Value}{request.PathBase.Value}"
            : _storeContext.GetCurrentStoreAsync().GetAwaiter().GetResult().Url ?? string.Empty;

        return location.EndsWith('/') ? location : location + "/";
    }
}
