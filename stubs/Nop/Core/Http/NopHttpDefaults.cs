// Stand-in for nopCommerce (the host program): the names of the host's HTTP clients. Written from the plug-in's callers.
namespace Nop.Core.Http;

public static class NopHttpDefaults
{
    /// <summary>
    /// Name of the default HttpClient (the host registers it with AddHttpClient).
    /// </summary>
    public const string DefaultHttpClient = "default";
}
