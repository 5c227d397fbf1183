// Stand-in for nopCommerce (the host program): the base record of MVC models. Written from the plug-in's callers.
namespace Nop.Web.Framework.Models;

/// <summary>
/// Base record of the models the views render and the actions bind
/// </summary>
public partial record BaseNopModel
{
}
