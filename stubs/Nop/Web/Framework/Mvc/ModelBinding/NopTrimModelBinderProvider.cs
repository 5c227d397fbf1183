// Stand-in for nopCommerce (the host program): the model binding that trims posted strings. Written from the plug-in's callers.
using Microsoft.AspNetCore.Mvc.ModelBinding;
using Microsoft.AspNetCore.Mvc.ModelBinding.Binders;
using Microsoft.AspNetCore.Mvc.ModelBinding.Metadata;
using Microsoft.Extensions.Logging;

namespace Nop.Web.Framework.Mvc.ModelBinding;

/// <summary>
/// Binds strings as MVC does and trims them, except for properties marked NoTrim. AddNopWeb puts it first among
/// the model binder providers.
/// </summary>
public class NopTrimModelBinderProvider : IModelBinderProvider
{
    /// <summary>
    /// Gets the binder of a string; null for other types
    /// </summary>
    /// <param name="context">Binder provider context</param>
    /// <returns>Model binder</returns>
    public IModelBinder GetBinder(ModelBinderProviderContext context)
    {
        ArgumentNullException.ThrowIfNull(context);

        if (context.Metadata.ModelType != typeof(string))
            return null;

        var loggerFactory = context.Services.GetService(typeof(ILoggerFactory)) as ILoggerFactory
            ?? Microsoft.Extensions.Logging.Abstractions.NullLoggerFactory.Instance;
        var binder = new SimpleTypeModelBinder(typeof(string), loggerFactory);

        var noTrim = context.Metadata is DefaultModelMetadata metadata
            && metadata.Attributes.PropertyAttributes?.OfType<NoTrimAttribute>().Any() == true;

        return noTrim ? binder : new TrimModelBinder(binder);
    }

    private class TrimModelBinder(IModelBinder inner) : IModelBinder
    {
        public async Task BindModelAsync(ModelBindingContext bindingContext)
        {
            await inner.BindModelAsync(bindingContext);

            if (bindingContext.Result.IsModelSet && bindingContext.Result.Model is string value)
                bindingContext.Result = ModelBindingResult.Success(value.Trim());
        }
    }
}
