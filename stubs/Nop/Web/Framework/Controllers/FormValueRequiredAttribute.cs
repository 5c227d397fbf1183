// Stand-in for nopCommerce (the host program): the action selector that picks a POST action by a form field. Written from the plug-in's callers.
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc.Abstractions;
using Microsoft.AspNetCore.Mvc.ActionConstraints;
using Microsoft.AspNetCore.Routing;

namespace Nop.Web.Framework.Controllers;

/// <summary>
/// Selects the action only when the posted form holds one of the named fields (e.g. the name of the pressed
/// submit button). Among actions of the same name, MVC prefers one whose selector passes over one without a selector.
/// </summary>
[AttributeUsage(AttributeTargets.Method, AllowMultiple = false, Inherited = true)]
public class FormValueRequiredAttribute : ActionMethodSelectorAttribute
{
    private readonly string[] _submitButtonNames;

    /// <summary>
    /// Ctor
    /// </summary>
    /// <param name="submitButtonNames">Names of the form fields, any of which selects the action</param>
    public FormValueRequiredAttribute(params string[] submitButtonNames)
    {
        _submitButtonNames = submitButtonNames;
    }

    /// <summary>
    /// Whether the action is valid for the request
    /// </summary>
    /// <param name="routeContext">Route context</param>
    /// <param name="action">Action descriptor</param>
    /// <returns>True when the form holds one of the fields</returns>
    public override bool IsValidForRequest(RouteContext routeContext, ActionDescriptor action)
    {
        var request = routeContext.HttpContext.Request;

        if (!HttpMethods.IsPost(request.Method) || !request.HasFormContentType)
            return false;

        var form = request.Form;

        return _submitButtonNames.Any(name => form.ContainsKey(name));
    }
}
