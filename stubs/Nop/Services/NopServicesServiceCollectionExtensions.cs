// Stand-in for nopCommerce (the host program): registration of the host's services. Written from the plug-in's callers.
using System.Reflection;
using Microsoft.Extensions.DependencyInjection;
using Nop.Core;
using Nop.Core.Configuration;
using Nop.Services.Catalog;
using Nop.Services.Common;
using Nop.Services.Configuration;
using Nop.Services.Customers;
using Nop.Services.Directory;
using Nop.Services.Helpers;
using Nop.Services.Localization;
using Nop.Services.Logging;
using Nop.Services.Media;
using Nop.Services.Messages;
using Nop.Services.Orders;
using Nop.Services.Payments;
using Nop.Services.Plugins;
using Nop.Services.ScheduleTasks;
using Nop.Services.Shipping;
using Nop.Services.Stores;
using Nop.Services.Tax;

namespace Nop.Services;

public static class NopServicesServiceCollectionExtensions
{
    /// <summary>
    /// Registers the Nop.Services implementations (scoped) and every concrete ISettings class of the loaded assemblies and the
    /// given ones (scoped, loaded through ISettingService for IStoreContext's current store); pass the plug-in's assembly,
    /// as it may not be loaded yet. Needs IRepository&lt;T&gt;,
    /// IStaticCacheManager, IStoreContext, IWebHelper, INopFileProvider, logging and, for notifications, IHttpContextAccessor
    /// and MVC's TempData.
    /// </summary>
    public static IServiceCollection AddNopServices(this IServiceCollection services, params Assembly[] assemblies)
    {
        services.AddHttpContextAccessor();

        services.AddScoped<ISettingService, SettingService>();
        services.AddScoped<ILocalizationService, LocalizationService>();
        services.AddScoped<IGenericAttributeService, GenericAttributeService>();
        services.AddScoped<IAddressService, AddressService>();
        services.AddScoped<ICountryService, CountryService>();
        services.AddScoped<IStateProvinceService, StateProvinceService>();
        services.AddScoped<ICurrencyService, CurrencyService>();
        services.AddScoped<IMeasureService, MeasureService>();
        services.AddScoped<ICustomerService, CustomerService>();
        services.AddScoped<IStoreService, StoreService>();
        services.AddScoped<IStoreMappingService, StoreMappingService>();
        services.AddScoped<IOrderService, OrderService>();
        services.AddScoped<IOrderProcessingService, OrderProcessingService>();
        services.AddScoped<IGiftCardService, GiftCardService>();
        services.AddScoped<IRewardPointService, RewardPointService>();
        services.AddScoped<IShipmentService, ShipmentService>();
        services.AddScoped<IShippingMethodsService, ShippingMethodsService>();
        services.AddScoped<IWarehouseService, WarehouseService>();
        services.AddScoped<IProductService, ProductService>();
        services.AddScoped<IProductAttributeService, ProductAttributeService>();
        services.AddScoped<IProductAttributeParser, ProductAttributeParser>();
        services.AddScoped<IProductAttributeFormatter, ProductAttributeFormatter>();
        services.AddScoped<IPriceCalculationService, PriceCalculationService>();
        services.AddScoped<IManufacturerService, ManufacturerService>();
        services.AddScoped<IPictureService, PictureService>();
        services.AddScoped<ITaxService, TaxService>();
        services.AddScoped<IScheduleTaskService, ScheduleTaskService>();
        services.AddScoped<IPluginService, PluginService>();
        services.AddScoped<IPaymentPluginManager, PaymentPluginManager>();
        services.AddScoped<ILogger, Logger>();
        services.AddScoped<INotificationService, NotificationService>();
        services.AddScoped<IDateTimeHelper, DateTimeHelper>();

        var settingsTypes = AppDomain.CurrentDomain.GetAssemblies().Concat(assemblies).Distinct()
            .Where(assembly => !assembly.IsDynamic && (assembly == typeof(ISettings).Assembly
                || assembly.GetReferencedAssemblies().Any(name => name.Name == typeof(ISettings).Assembly.GetName().Name)))
            .SelectMany(assembly =>
            {
                try
                {
                    return assembly.GetTypes();
                }
                catch (ReflectionTypeLoadException exception)
                {
                    return exception.Types.Where(type => type is not null);
                }
            })
            .Where(type => type is { IsClass: true, IsAbstract: false } && typeof(ISettings).IsAssignableFrom(type)
                && type.GetConstructor(Type.EmptyTypes) is not null)
            .Distinct();

        foreach (var settingsType in settingsTypes)
            services.AddScoped(settingsType, provider =>
            {
                // Unlike nopCommerce, which loads settings for store 0 until its database is
                // installed, this stub always asks IStoreContext for the current store, falling
                // back to 0 only when it returns null.
                var storeId = provider.GetRequiredService<IStoreContext>().GetCurrentStoreAsync().GetAwaiter().GetResult()?.Id ?? 0;
                return provider.GetRequiredService<ISettingService>().LoadSettingAsync(settingsType, storeId).GetAwaiter().GetResult();
            });

        return services;
    }
}
