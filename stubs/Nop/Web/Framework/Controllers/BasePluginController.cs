// Stand-in for nopCommerce (the host program): the base class of plug-in controllers outside the admin area. Written from the plug-in's callers.
namespace Nop.Web.Framework.Controllers;

/// <summary>
/// Base controller for plug-ins; reached through the routes of the plug-in's IRouteProvider
/// </summary>
public abstract partial class BasePluginController : BaseController
{
}
