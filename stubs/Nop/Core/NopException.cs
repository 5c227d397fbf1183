// Stand-in for nopCommerce (the host program): the exception type of the host. Written from the plug-in's callers.
namespace Nop.Core;

public class NopException : Exception
{
    public NopException(string message) : base(message)
    {
    }
}
