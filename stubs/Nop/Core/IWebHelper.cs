// Stand-in for nopCommerce (the host program): the web helper of a request. Written from the plug-in's callers.
namespace Nop.Core;

public interface IWebHelper
{
    string GetCurrentIpAddress();

    /// <summary>
    /// The store's base URL, ending with a slash.
    /// </summary>
    string GetStoreLocation();
}
