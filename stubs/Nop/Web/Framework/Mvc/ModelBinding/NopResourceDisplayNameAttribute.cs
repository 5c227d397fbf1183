// Stand-in for nopCommerce (the host program): the display name of a model property from a locale resource. Written from the plug-in's callers.
using System.ComponentModel;
using Nop.Core.Infrastructure;
using Nop.Services.Localization;

namespace Nop.Web.Framework.Mvc.ModelBinding;

/// <summary>
/// Gives a model property the display name held by a locale resource. MVC reads DisplayName each time a label
/// is rendered, so the name follows the resource's current value in the request's language.
/// </summary>
[AttributeUsage(AttributeTargets.Property | AttributeTargets.Field | AttributeTargets.Parameter, AllowMultiple = false)]
public class NopResourceDisplayNameAttribute : DisplayNameAttribute
{
    /// <summary>
    /// Ctor
    /// </summary>
    /// <param name="resourceKey">Key of the locale resource</param>
    public NopResourceDisplayNameAttribute(string resourceKey) : base(resourceKey)
    {
        ResourceKey = resourceKey;
    }

    /// <summary>
    /// Gets the key of the locale resource
    /// </summary>
    public string ResourceKey { get; }

    /// <summary>
    /// Gets the resource's value through the request's ILocalizationService; the key itself when the resource is empty
    /// </summary>
    public override string DisplayName
    {
        get
        {
            var localizationService = EngineContext.Current.Resolve<ILocalizationService>();

            //MVC asks for labels synchronously; the resource lookup is async
            var value = localizationService.GetResourceAsync(ResourceKey).GetAwaiter().GetResult();

            return string.IsNullOrEmpty(value) ? ResourceKey : value;
        }
    }
}
