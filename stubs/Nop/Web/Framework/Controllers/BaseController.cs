// Stand-in for nopCommerce (the host program): the base class of all controllers. Written from the plug-in's callers.
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;

namespace Nop.Web.Framework.Controllers;

/// <summary>
/// Base controller
/// </summary>
public abstract partial class BaseController : Controller
{
    /// <summary>
    /// Answers a request the current customer may not make: 403 Forbidden (the stand-in has no sign-in page to send to)
    /// </summary>
    /// <returns>Access denied result</returns>
    protected virtual IActionResult AccessDeniedView()
    {
        return StatusCode(StatusCodes.Status403Forbidden);
    }
}
