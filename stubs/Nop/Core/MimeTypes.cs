// Stand-in for nopCommerce (the host program): the MIME type names. Written from the plug-in's callers.
namespace Nop.Core;

public static class MimeTypes
{
    public const string TextPlain = "text/plain";
}
