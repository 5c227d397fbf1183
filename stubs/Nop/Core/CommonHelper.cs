// Stand-in for nopCommerce (the host program): common string helpers. Written from the plug-in's callers.
namespace Nop.Core;

public static class CommonHelper
{
    /// <summary>
    /// Cuts a string to at most maxLength characters; null and empty stay as they are.
    /// </summary>
    public static string EnsureMaximumLength(string str, int maxLength)
    {
        if (string.IsNullOrEmpty(str) || str.Length <= maxLength)
            return str;

        return str[..maxLength];
    }
}
