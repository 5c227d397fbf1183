// Stand-in for nopCommerce (the host program): the permission check of an action. Written from the plug-in's callers.
namespace Nop.Web.Framework.Mvc.Filters;

/// <summary>
/// Names the permission an action needs. The stand-in has no sign-in: every request is the host's admin, who holds
/// every permission, so the attribute checks nothing and the request goes through.
/// </summary>
[AttributeUsage(AttributeTargets.Class | AttributeTargets.Method, AllowMultiple = true, Inherited = true)]
public class CheckPermissionAttribute : Attribute
{
    /// <summary>
    /// Ctor
    /// </summary>
    /// <param name="permissions">System names of the permissions</param>
    public CheckPermissionAttribute(params string[] permissions)
    {
    }
}
