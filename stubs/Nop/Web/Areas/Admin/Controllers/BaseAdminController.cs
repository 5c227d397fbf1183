// Stand-in for nopCommerce (the host program): the base class of the admin area's controllers. Written from the plug-in's callers.
using Microsoft.AspNetCore.Mvc;
using Nop.Web.Framework;
using Nop.Web.Framework.Controllers;

namespace Nop.Web.Areas.Admin.Controllers;

/// <summary>
/// Base controller of the admin area: its actions need the route value area = "Admin"
/// </summary>
[Area(AreaNames.ADMIN)]
public abstract partial class BaseAdminController : BaseController
{
}
