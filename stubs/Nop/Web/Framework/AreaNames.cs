// Stand-in for nopCommerce (the host program): the names of the MVC areas. Written from the plug-in's callers.
namespace Nop.Web.Framework;

/// <summary>
/// Area names as route values
/// </summary>
public static class AreaNames
{
    /// <summary>
    /// The admin area; BaseAdminController and its subclasses live in it
    /// </summary>
    public const string ADMIN = "Admin";
}
