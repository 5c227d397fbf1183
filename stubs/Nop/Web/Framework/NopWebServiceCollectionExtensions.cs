// Stand-in for nopCommerce (the host program): the registration of the web layer. Written from the plug-in's callers.
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.DependencyInjection;
using Nop.Core;
using Nop.Web.Framework.Mvc.ModelBinding;

namespace Nop.Web.Framework;

/// <summary>
/// Registration of the web layer
/// </summary>
public static class NopWebServiceCollectionExtensions
{
    /// <summary>
    /// Registers IWorkContext, IStoreContext and IWebHelper (scoped, per request), the HttpContext accessor, and MVC
    /// options: model binding that trims posted strings except NoTrim ones, no implicit [Required] on strings. The host
    /// adds MVC itself (AddControllersWithViews); the plug-in's labels come from NopResourceDisplayName through MVC's
    /// data annotations.
    /// </summary>
    /// <param name="services">Collection of service descriptors</param>
    /// <returns>The same collection</returns>
    public static IServiceCollection AddNopWeb(this IServiceCollection services)
    {
        services.AddHttpContextAccessor();

        services.AddScoped<IWorkContext, WebWorkContext>();
        services.AddScoped<IStoreContext, WebStoreContext>();
        services.AddScoped<IWebHelper, WebHelper>();

        services.Configure<MvcOptions>(options =>
        {
            options.ModelBinderProviders.Insert(0, new NopTrimModelBinderProvider());

            //a model's string property may be left empty unless it says [Required], also where the plug-in's
            //nullable annotations call it non-nullable
            options.SuppressImplicitRequiredAttributeForNonNullableReferenceTypes = true;
        });

        return services;
    }
}
