// Stand-in for nopCommerce (the host program): the base class of view components. Written from the plug-in's callers.
using Microsoft.AspNetCore.Mvc;

namespace Nop.Web.Framework.Components;

/// <summary>
/// Base class of the view components of plug-ins and widgets
/// </summary>
public abstract partial class NopViewComponent : ViewComponent
{
}
