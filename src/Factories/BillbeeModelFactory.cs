/*
 * Builds the admin view models for the integration: the configuration page, the per-order status
 * card, and the log search filters and log rows. Settings come from ISettingService for a store
 * scope, where 0 means all stores and a positive id means one store; that scope also picks the
 * store whose URL forms the endpoint address and whose generic attributes hold the last-request
 * timestamp. Every stored UTC time passes through IDateTimeHelper before it is shown, and enum
 * drop-downs are built from localized enum names. Each public method stands alone and only reads
 * data; no state is kept between calls except the injected services.
 */
using System.Globalization;
using MelveVo.Plugin.Misc.BillbeeIntegration.Domain;
using MelveVo.Plugin.Misc.BillbeeIntegration.Models;
using MelveVo.Plugin.Misc.BillbeeIntegration.Services;
using Microsoft.AspNetCore.Mvc.Rendering;
using Nop.Core;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Shipping;
using Nop.Core.Domain.Stores;
using Nop.Services.Common;
using Nop.Services.Configuration;
using Nop.Services.Extensions;
using Nop.Services.Helpers;
using Nop.Services.Localization;
using Nop.Services.Payments;
using Nop.Services.Plugins;
using Nop.Services.Shipping;
using Nop.Services.Stores;

namespace MelveVo.Plugin.Misc.BillbeeIntegration.Factories;

/// <summary>
/// The model factory.
/// </summary>
/// <remarks>
/// Constructor
/// </remarks>
/// <param name="orderBuilder">
/// OrderBuilder
/// </param>
/// <param name="dateTimeHelper">
/// DateTimeHelper
/// </param>
/// <param name="genericAttributeService">
/// GenericAttributeService
/// </param>
/// <param name="localizationService">
/// LocalizationService
/// </param>
/// <param name="paymentPluginManager">
/// PaymentPluginManager
/// </param>
/// <param name="settingService">
/// SettingService
/// </param>
/// <param name="storeContext">
/// StoreContext
/// </param>
/// <param name="storeService">
/// StoreService
/// </param>
/// <param name="warehouseService">
/// WarehouseService
/// </param>
/// <param name="testData">
/// TestData
/// </param>
public class BillbeeModelFactory(BillbeeOrderBuilder orderBuilder,
    IDateTimeHelper dateTimeHelper,
    IGenericAttributeService genericAttributeService,
    ILocalizationService localizationService,
    IPaymentPluginManager paymentPluginManager,
    ISettingService settingService,
    IStoreContext storeContext,
    IStoreService storeService,
    IWarehouseService warehouseService,
    TestDataPlugin testData)
{
    /// <summary>
    /// Services captured from the primary constructor; none is reassigned after construction.
    /// </summary>
    private readonly BillbeeOrderBuilder _orderBuilder = orderBuilder;
    private readonly IDateTimeHelper _dateTimeHelper = dateTimeHelper;
    private readonly IGenericAttributeService _genericAttributeService = genericAttributeService;
    private readonly ILocalizationService _locService = localizationService;
    private readonly IPaymentPluginManager _paymentPluginManager = paymentPluginManager;
    private readonly ISettingService _settingService = settingService;
    private readonly IStoreContext _storeContext = storeContext;
    private readonly IStoreService _storeService = storeService;
    private readonly IWarehouseService _warehouseService = warehouseService;
    /// <summary>
    /// Supplies the license status, store URL and trial end date shown on the configuration page;
    /// nothing else here uses it.
    /// </summary>
    private readonly TestDataPlugin _testData = testData;

    /// <summary>
    /// Prepares the store scope.
    /// </summary>
    /// <param name="storeScope">
    /// Store scope.
    /// </param>
    /// <returns>
    /// The store.
    /// </returns>
    public virtual async Task<Store> GetScopeStoreAsync(int storeScope)
    {
        // A positive scope whose id matches no store falls back to the current store, and so does
        // scope 0, so the result is null only if the store context itself yields null.
        return (storeScope > 0 ? await _storeService.GetStoreByIdAsync(storeScope) : null)
            ?? await _storeContext.GetCurrentStoreAsync();
    }

    /// <summary>
    /// Builds the Billbee endpoint URL for a store.
    /// </summary>
    /// <param name="store">The store.</param>
    /// <returns>The endpoint URL.</returns>
    public static string GetEndpointUrl(Store store)
    {
        // A null store or a store with no URL starts from an empty string, so the result is then
        // "/" followed by the route path.
        string url = (store?.Url ?? string.Empty).Trim();

        // Adds a trailing slash so the route path is always appended after a separator, whether or
        // not the stored URL ended with one.
        if (!url.EndsWith('/'))
        {
            url += "/";
        }

        if (store?.SslEnabled == true
            && url.StartsWith("http://", StringComparison.OrdinalIgnoreCase))
        {
            url = "https://" + url[7..];
        }

        return url + BillbeeIntegrationDefaults.ApiRoutePath;
    }

    /// <summary>
    /// Gets the last request display text.
    /// </summary>
    /// <param name="store">
    /// The store.
    /// </param>
    /// <returns>
    /// The last request text.
    /// </returns>
    public virtual async Task<string> GetLastRequestTextAsync(Store store)
    {
        // The timestamp is kept as a string attribute on the store. RoundtripKind keeps the kind
        // written in the text, so a trailing "Z" parses as UTC.
        string timestamp = await _genericAttributeService.GetAttributeAsync<string>(store,
            BillbeeIntegrationDefaults.LastRequestUtcAttribute);

        // A missing, blank or unparseable timestamp returns the localized "never" text at once,
        // and the action attribute is not read.
        if (string.IsNullOrWhiteSpace(timestamp)
            || !DateTime.TryParse(timestamp, CultureInfo.InvariantCulture,
                DateTimeStyles.RoundtripKind, out DateTime lastRequestUtc))
        {
            return await GetLocaleValueAsync("Plugins.Misc.MelveVo.BillbeeIntegration.Configuration.LastRequest.Never");
        }

        string action = await _genericAttributeService.GetAttributeAsync<string>(store,
            BillbeeIntegrationDefaults.LastRequestActionAttribute);

        // ToUniversalTime leaves a UTC value unchanged and shifts a local one to UTC, so the
        // helper always receives a UTC time to turn into the admin user's time zone.
        DateTime userTime = await _dateTimeHelper.ConvertToUserTimeAsync(lastRequestUtc.ToUniversalTime(), DateTimeKind.Utc);

        // The localized format gets the user time in the general "G" pattern of the current
        // culture as its first argument and the stored action as its second; a missing action is
        // passed as null.
        return string.Format(
            await GetLocaleValueAsync("Plugins.Misc.MelveVo.BillbeeIntegration.Configuration.LastRequestFormat"),
            userTime.ToString("G"), action);
    }

    /// <summary>
    /// Prepares the configuration model.
    /// </summary>
    /// <param name="storeScope">
    /// Store scope.
    /// </param>
    /// <returns>
    /// The configuration model.
    /// </returns>
    public virtual async Task<ConfigurationModel> PrepareConfigurationModelAsync(int storeScope)
    {
        // Values for the selected scope; almost every field of the model is read from these.
        BillbeeIntegrationSettings activeSettings =
            await _settingService.LoadSettingAsync<BillbeeIntegrationSettings>(storeScope);

        // For a single store this loads the settings again without a store id, so log retention,
        // the debug flag and the serial number always show the shared values. At scope 0 both
        // variables hold the same object.
        BillbeeIntegrationSettings loadedSettings = storeScope > 0
            ? await _settingService.LoadSettingAsync<BillbeeIntegrationSettings>()
            : activeSettings;

        // The same store feeds both the endpoint URL and the last-request text.
        Store scopeStore = await GetScopeStoreAsync(storeScope);

        // The basic-auth password, REST key and REST password are not copied into the model; only
        // flags saying whether they are set are filled. The enum value given to each list call
        // only fixes the enum type, because no item is marked as selected.
        ConfigurationModel model = new()
        {
            ActiveStoreScopeConfiguration = storeScope,
            Enabled = activeSettings.Enabled,
            TestMode = activeSettings.TestMode,
            EndpointUrl = GetEndpointUrl(scopeStore),
            SecretKey = activeSettings.SecretKey,
            BasicAuthUserName = activeSettings.BasicAuthUserName,
            HasBasicAuthPassword = !string.IsNullOrEmpty(activeSettings.BasicAuthPassword),
            AllStoresInOneConnection = activeSettings.AllStoresInOneConnection,
            LastRequest = await GetLastRequestTextAsync(scopeStore),
            ExportFromDateUtc = await LocalizeUtcAsync(activeSettings.ExportFromDateUtc),
            SelectedOrderStatusIds = BillbeeOrderBuilder.ParseOrderStatusIds(activeSettings.ExportOrderStatusIds),
            ExportUnpaidOrders = activeSettings.ExportUnpaidOrders,
            ExportInCustomerCurrency = activeSettings.ExportInCustomerCurrency,
            SplitStreetAndHouseNumber = activeSettings.SplitStreetAndHouseNumber,
            ExportAdjustmentLines = activeSettings.ExportAdjustmentLines,
            ExportCheckoutAttributesAsComment = activeSettings.ExportCheckoutAttributesAsComment,
            ExportCustomerVisibleNotes = activeSettings.ExportCustomerVisibleNotes,
            DeliverySourceCountryCode = activeSettings.DeliverySourceCountryCode,
            StartDateOverlapMinutes = activeSettings.StartDateOverlapMinutes,
            MaxPageSize = activeSettings.MaxPageSize,
            StateForPending = activeSettings.StateForPending,
            StateForProcessing = activeSettings.StateForProcessing,
            StateForPaid = activeSettings.StateForPaid,
            StateForShipped = activeSettings.StateForShipped,
            StateForComplete = activeSettings.StateForComplete,
            StateForCancelled = activeSettings.StateForCancelled,
            DefaultPaymentTypeId = activeSettings.DefaultPaymentTypeId,
            ApplyOrderStates = activeSettings.ApplyOrderStates,
            NotifyCustomerShipped = activeSettings.NotifyCustomerShipped,
            NotifyCustomerDelivered = activeSettings.NotifyCustomerDelivered,
            NotifyCustomerCancelled = activeSettings.NotifyCustomerCancelled,
            AddOrderNotes = activeSettings.AddOrderNotes,
            AcknowledgeOrderNote = activeSettings.AcknowledgeOrderNote,
            ProductSyncEnabled = activeSettings.ProductSyncEnabled,
            ExportCombinationsAsProducts = activeSettings.ExportCombinationsAsProducts,
            ExportProductDescriptions = activeSettings.ExportProductDescriptions,
            StockSyncEnabled = activeSettings.StockSyncEnabled,
            StockWarehouseId = activeSettings.StockWarehouseId,
            HasRestApiKey = !string.IsNullOrEmpty(activeSettings.RestApiKey),
            RestUserName = activeSettings.RestUserName,
            HasRestApiPassword = !string.IsNullOrEmpty(activeSettings.RestApiPassword),
            UseRestTrackingLookup = activeSettings.UseRestTrackingLookup,
            LogModeId = (int)activeSettings.LogMode,
            LogRetentionDays = loadedSettings.LogRetentionDays,
            showDebugInfo = loadedSettings.showDebugInfo,
            SerialNumber = loadedSettings.SerialNumber,
            LicenseStatus = await _testData.GetLicenseStatusAsync(),
            StoreUrl = await _testData.GetStoreUrlAsync(),
            TrialPeriodEnd = _testData.GetTrialPeriodEnd(),
            AvailableOrderStatuses = await PrepareEnumListAsync(OrderStatus.Pending),
            AvailableBillbeeStates = await PrepareEnumListAsync(BillbeeOrderState.Ordered),
            AvailableStateActions = await PrepareEnumListAsync(BillbeeStateAction.None),
            AvailableLogModes = await PrepareEnumListAsync(activeSettings.LogMode),
        };

        // Each payment type is shown as "Name - Id" and uses its id, in invariant format, as the
        // value.
        model.AvailableDefaultPaymentTypes = BillbeeMappingHelper.PaymentTypes
            .Select(type => new SelectListItem { Text = $"{type.Name} - {type.Id}", Value = type.Id.ToString(CultureInfo.InvariantCulture) })
            .ToList();

        // Makes new SelectListItem objects instead of sharing them, so the "auto" entry inserted
        // next goes only into this list and the default-type list stays without it.
        model.AvailablePaymentTypes = model.AvailableDefaultPaymentTypes
            .Select(item => new SelectListItem { Text = item.Text, Value = item.Value })
            .ToList();

        // Value "0" stands for automatic choice; it matches the TypeId of 0 given below to payment
        // methods that have no stored mapping.
        model.AvailablePaymentTypes.Insert(0, new SelectListItem
        {
            Text = await GetLocaleValueAsync("Admin.MelveVo.Plugin.Misc.BillbeeIntegration.Configure.PaymentTypeAuto"),
            Value = "0",
        });

        // The "not pinned" entry with value "0" is placed first, ahead of the warehouses, which
        // follow in the order the service returns them.
        model.AvailableWarehouses.Add(new SelectListItem
        {
            Text = await GetLocaleValueAsync("Plugins.Misc.MelveVo.BillbeeIntegration.Configuration.StockWarehouseNotPinned"),
            Value = "0",
        });

        foreach (Warehouse warehouse in await _warehouseService.GetAllWarehousesAsync())
        {
            model.AvailableWarehouses.Add(new SelectListItem { Text = warehouse.Name, Value = warehouse.Id.ToString(CultureInfo.InvariantCulture) });
        }

        // Stored mapping from payment plugin system name to payment type id, used to preselect
        // each row.
        IDictionary<string, int> paymentMapping =
            BillbeeMappingHelper.ParsePaymentMapping(activeSettings.PaymentMethodMapping);

        foreach (IPaymentMethod paymentMethod in await _paymentPluginManager.LoadAllPluginsAsync())
        {
            string systemName = paymentMethod.PluginDescriptor.SystemName;

            // The automatic type for a method is the helper's built-in default for its system
            // name, or the configured default type when the helper has none. For example, a method
            // the helper doesn't know, with default type 3, shows the name of type 3.
            int defaultTypeId = BillbeeMappingHelper.GetDefaultPaymentTypeId(systemName) ?? activeSettings.DefaultPaymentTypeId;

            // TypeId is the stored mapping or 0 when the system name has no entry, which selects
            // the "auto" item; AutoTypeName shows what that automatic choice resolves to.
            model.PaymentMappings.Add(new PaymentMappingModel
            {
                SystemName = systemName,
                FriendlyName = paymentMethod.PluginDescriptor.FriendlyName,
                TypeId = paymentMapping.TryGetValue(systemName, out int typeId) ? typeId : 0,
                AutoTypeName = BillbeeMappingHelper.GetPaymentTypeName(defaultTypeId),
            });
        }

        // Stored actions keyed by the numeric order state.
        IDictionary<int, BillbeeStateAction> actionMapping =
            BillbeeMappingHelper.ParseStateActions(activeSettings.InboundStateActions);

        // One row for every defined order state, in ascending numeric order, so states with no
        // stored action still appear with action id 0.
        foreach (BillbeeOrderState state in Enum.GetValues<BillbeeOrderState>())
        {
            model.StateActions.Add(new StateActionModel
            {
                StateId = (int)state,
                StateName = await _locService.GetLocalizedEnumAsync(state),
                ActionId = actionMapping.TryGetValue((int)state, out BillbeeStateAction action) ? (int)action : 0,
            });
        }

        // Override flags are only set for a single store; at scope 0 they keep the model's
        // defaults. Log retention, the debug flag and the serial number get no flag because they
        // are read from the shared settings.
        if (storeScope > 0)
        {
            // Each call reports whether the given setting has its own value stored for this store,
            // as opposed to inheriting the shared one.
            model.Enabled_OverrideForStore =
                await _settingService.SettingExistsAsync(activeSettings, settings => settings.Enabled, storeScope);

            model.TestMode_OverrideForStore =
                await _settingService.SettingExistsAsync(activeSettings, settings => settings.TestMode, storeScope);

            model.SecretKey_OverrideForStore =
                await _settingService.SettingExistsAsync(activeSettings, settings => settings.SecretKey, storeScope);

            model.BasicAuthUserName_OverrideForStore =
                await _settingService.SettingExistsAsync(activeSettings, settings => settings.BasicAuthUserName, storeScope);

            model.BasicAuthPassword_OverrideForStore =
                await _settingService.SettingExistsAsync(activeSettings, settings => settings.BasicAuthPassword, storeScope);

            model.AllStoresInOneConnection_OverrideForStore =
                await _settingService.SettingExistsAsync(activeSettings, settings => settings.AllStoresInOneConnection, storeScope);

            model.ExportFromDateUtc_OverrideForStore =
                await _settingService.SettingExistsAsync(activeSettings, settings => settings.ExportFromDateUtc, storeScope);

            model.ExportOrderStatusIds_OverrideForStore =
                await _settingService.SettingExistsAsync(activeSettings, settings => settings.ExportOrderStatusIds, storeScope);

            model.ExportUnpaidOrders_OverrideForStore =
                await _settingService.SettingExistsAsync(activeSettings, settings => settings.ExportUnpaidOrders, storeScope);

            model.ExportInCustomerCurrency_OverrideForStore =
                await _settingService.SettingExistsAsync(activeSettings, settings => settings.ExportInCustomerCurrency, storeScope);

            model.SplitStreetAndHouseNumber_OverrideForStore =
                await _settingService.SettingExistsAsync(activeSettings, settings => settings.SplitStreetAndHouseNumber, storeScope);

            model.ExportAdjustmentLines_OverrideForStore =
                await _settingService.SettingExistsAsync(activeSettings, settings => settings.ExportAdjustmentLines, storeScope);

            model.ExportCheckoutAttributesAsComment_OverrideForStore =
                await _settingService.SettingExistsAsync(activeSettings, settings => settings.ExportCheckoutAttributesAsComment, storeScope);

            model.ExportCustomerVisibleNotes_OverrideForStore =
                await _settingService.SettingExistsAsync(activeSettings, settings => settings.ExportCustomerVisibleNotes, storeScope);

            model.DeliverySourceCountryCode_OverrideForStore =
                await _settingService.SettingExistsAsync(activeSettings, settings => settings.DeliverySourceCountryCode, storeScope);

            model.StartDateOverlapMinutes_OverrideForStore =
                await _settingService.SettingExistsAsync(activeSettings, settings => settings.StartDateOverlapMinutes, storeScope);

            model.MaxPageSize_OverrideForStore =
                await _settingService.SettingExistsAsync(activeSettings, settings => settings.MaxPageSize, storeScope);

            model.StateForPending_OverrideForStore =
                await _settingService.SettingExistsAsync(activeSettings, settings => settings.StateForPending, storeScope);

            model.StateForProcessing_OverrideForStore =
                await _settingService.SettingExistsAsync(activeSettings, settings => settings.StateForProcessing, storeScope);

            model.StateForPaid_OverrideForStore =
                await _settingService.SettingExistsAsync(activeSettings, settings => settings.StateForPaid, storeScope);

            model.StateForShipped_OverrideForStore =
                await _settingService.SettingExistsAsync(activeSettings, settings => settings.StateForShipped, storeScope);

            model.StateForComplete_OverrideForStore =
                await _settingService.SettingExistsAsync(activeSettings, settings => settings.StateForComplete, storeScope);

            model.StateForCancelled_OverrideForStore =
                await _settingService.SettingExistsAsync(activeSettings, settings => settings.StateForCancelled, storeScope);

            // The payment mapping and inbound state actions are stored as single settings, so one
            // flag covers a whole grid rather than each row.
            model.PaymentMethodMapping_OverrideForStore =
                await _settingService.SettingExistsAsync(activeSettings, settings => settings.PaymentMethodMapping, storeScope);

            model.DefaultPaymentTypeId_OverrideForStore =
                await _settingService.SettingExistsAsync(activeSettings, settings => settings.DefaultPaymentTypeId, storeScope);

            model.ApplyOrderStates_OverrideForStore =
                await _settingService.SettingExistsAsync(activeSettings, settings => settings.ApplyOrderStates, storeScope);

            model.InboundStateActions_OverrideForStore =
                await _settingService.SettingExistsAsync(activeSettings, settings => settings.InboundStateActions, storeScope);

            model.NotifyCustomerShipped_OverrideForStore =
                await _settingService.SettingExistsAsync(activeSettings, settings => settings.NotifyCustomerShipped, storeScope);

            model.NotifyCustomerDelivered_OverrideForStore =
                await _settingService.SettingExistsAsync(activeSettings, settings => settings.NotifyCustomerDelivered, storeScope);

            model.NotifyCustomerCancelled_OverrideForStore =
                await _settingService.SettingExistsAsync(activeSettings, settings => settings.NotifyCustomerCancelled, storeScope);

            model.AddOrderNotes_OverrideForStore =
                await _settingService.SettingExistsAsync(activeSettings, settings => settings.AddOrderNotes, storeScope);

            model.AcknowledgeOrderNote_OverrideForStore =
                await _settingService.SettingExistsAsync(activeSettings, settings => settings.AcknowledgeOrderNote, storeScope);

            model.ProductSyncEnabled_OverrideForStore =
                await _settingService.SettingExistsAsync(activeSettings, settings => settings.ProductSyncEnabled, storeScope);

            model.ExportCombinationsAsProducts_OverrideForStore =
                await _settingService.SettingExistsAsync(activeSettings, settings => settings.ExportCombinationsAsProducts, storeScope);

            model.ExportProductDescriptions_OverrideForStore =
                await _settingService.SettingExistsAsync(activeSettings, settings => settings.ExportProductDescriptions, storeScope);

            model.StockSyncEnabled_OverrideForStore =
                await _settingService.SettingExistsAsync(activeSettings, settings => settings.StockSyncEnabled, storeScope);

            model.StockWarehouseId_OverrideForStore =
                await _settingService.SettingExistsAsync(activeSettings, settings => settings.StockWarehouseId, storeScope);

            model.RestApiKey_OverrideForStore =
                await _settingService.SettingExistsAsync(activeSettings, settings => settings.RestApiKey, storeScope);

            model.RestUserName_OverrideForStore =
                await _settingService.SettingExistsAsync(activeSettings, settings => settings.RestUserName, storeScope);

            model.RestApiPassword_OverrideForStore =
                await _settingService.SettingExistsAsync(activeSettings, settings => settings.RestApiPassword, storeScope);

            model.UseRestTrackingLookup_OverrideForStore =
                await _settingService.SettingExistsAsync(activeSettings, settings => settings.UseRestTrackingLookup, storeScope);

            // The model holds the log mode as an int id, so this flag checks the enum-typed
            // LogMode setting behind it.
            model.LogModeId_OverrideForStore =
                await _settingService.SettingExistsAsync(activeSettings, settings => settings.LogMode, storeScope);
        }

        return model;
    }

    /// <summary>
    /// Prepares the order card model.
    /// </summary>
    /// <param name="order">
    /// The order.
    /// </param>
    /// <param name="row">
    /// The sync row.
    /// </param>
    /// <param name="settings">
    /// The settings.
    /// </param>
    /// <returns>
    /// The model.
    /// </returns>
    public virtual async Task<BillbeeOrderCardModel> PrepareOrderCardModelAsync(Order order, BillbeeOrderSync row,
        BillbeeIntegrationSettings settings)
    {
        (bool included, string reason) = _orderBuilder.Evaluate(order, settings);

        // Evaluate gives an inclusion flag and a resource key; the key is turned into localized
        // text only when the order is excluded, otherwise the reason is null.
        BillbeeOrderCardModel model = new()
        {
            OrderId = order.Id,
            HasRecord = row != null,
            IsIncluded = included,
            NotIncludedReason = included ? null : await GetLocaleValueAsync(reason),
        };

        // An order with no sync row returns only its id and inclusion details; every sync field
        // stays at its default.
        if (row is null)
        {
            return model;
        }

        // Each stored UTC time becomes user time, and a null time stays null.
        model.FirstSentOn = await LocalizeUtcAsync(row.FirstSentOnUtc);
        model.LastSentOn = await LocalizeUtcAsync(row.LastSentOnUtc);
        model.SentCount = row.SentCount;
        model.AcknowledgedOn = await LocalizeUtcAsync(row.AcknowledgedOnUtc);
        model.StateId = row.BillbeeStateId;
        model.StateName = row.BillbeeStateName;

        // When no state name is stored but the id matches a defined order state, the localized
        // enum name is used; an id outside the enum leaves the name blank.
        if (string.IsNullOrWhiteSpace(model.StateName) && row.BillbeeStateId.HasValue
            && Enum.IsDefined(typeof(BillbeeOrderState), row.BillbeeStateId.Value))
        {
            model.StateName = await _locService.GetLocalizedEnumAsync((BillbeeOrderState)row.BillbeeStateId.Value);
        }

        model.StateOn = await LocalizeUtcAsync(row.BillbeeStateOnUtc);
        model.TrackingNumber = row.TrackingNumber;
        model.ShippingCarrier = row.ShippingCarrier;
        model.TrackingUrl = row.TrackingUrl;
        model.TrackingPending = row.TrackingPending;
        model.LastError = row.LastError;
        model.LastErrorOn = await LocalizeUtcAsync(row.LastErrorOnUtc);

        return model;
    }

    /// <summary>
    /// Prepares the log search model.
    /// </summary>
    /// <param name="searchModel">
    /// The search model.
    /// </param>
    /// <param name="actions">
    /// The action values present in the log.
    /// </param>
    /// <returns>
    /// A task.
    /// </returns>
    public virtual async Task PrepareLogSearchModelAsync(BillbeeLogSearchModel searchModel, IEnumerable<string> actions)
    {
        // The page size is set before the filter lists are filled; the lists are only added to and
        // inserted into, never cleared, so the method expects a fresh search model.
        searchModel.SetGridPageSize();

        string allText = await GetLocaleValueAsync("Admin.Common.All");

        // Value "0" means all stores; the stores follow with their ids in invariant format.
        searchModel.AvailableStores.Add(new SelectListItem { Text = allText, Value = "0" });
        foreach (Store store in await _storeService.GetAllStoresAsync())
        {
            searchModel.AvailableStores.Add(new SelectListItem
            {
                Text = store.Name,
                Value = store.Id.ToString(CultureInfo.InvariantCulture),
            });
        }

        // The enum value only fixes the list type; the "All" entry with value "0" is put in front.
        searchModel.AvailableDirections = await PrepareEnumListAsync(BillbeeLogDirection.Inbound);
        searchModel.AvailableDirections.Insert(0, new SelectListItem { Text = allText, Value = "0" });

        searchModel.AvailableLogLevels = await PrepareEnumListAsync(BillbeeLogLevel.Information);
        searchModel.AvailableLogLevels.Insert(0, new SelectListItem { Text = allText, Value = "0" });

        // Actions are free-text strings, so "All" uses an empty value rather than "0".
        searchModel.AvailableActions.Add(new SelectListItem { Text = allText, Value = string.Empty });
        // Actions are added in the order given, with no sorting or removal of duplicates.
        foreach (string action in actions)
        {
            searchModel.AvailableActions.Add(new SelectListItem { Text = action, Value = action });
        }
    }

    /// <summary>
    /// Prepares one log model.
    /// </summary>
    /// <param name="logItem">
    /// The log entry.
    /// </param>
    /// <param name="storeName">
    /// The store name.
    /// </param>
    /// <param name="customOrderNumber">
    /// The custom order number.
    /// </param>
    /// <param name="withDetails">
    /// Include request and response bodies?
    /// </param>
    /// <returns>
    /// The model.
    /// </returns>
    public virtual async Task<BillbeeLogModel> PrepareLogModelAsync(BillbeeLog logItem, string storeName,
        string customOrderNumber, bool withDetails)
    {
        // Direction and log level show the localized enum name when the stored id is defined and
        // the raw number otherwise. Without a custom order number the order id is shown, or null
        // when the id is 0 or less. The request and response details are included only when
        // withDetails is true.
        return new BillbeeLogModel
        {
            Id = logItem.Id,
            CreatedOn = await _dateTimeHelper.ConvertToUserTimeAsync(logItem.CreatedOnUtc, DateTimeKind.Utc),
            StoreName = storeName,
            DirectionId = logItem.DirectionId,
            Direction = Enum.IsDefined(typeof(BillbeeLogDirection), logItem.DirectionId)
                ? await _locService.GetLocalizedEnumAsync(logItem.Direction) : logItem.DirectionId.ToString(CultureInfo.InvariantCulture),
            Action = logItem.Action,
            LogLevelId = logItem.LogLevelId,
            LogLevel = Enum.IsDefined(typeof(BillbeeLogLevel), logItem.LogLevelId)
                ? await _locService.GetLocalizedEnumAsync(logItem.LogLevel) : logItem.LogLevelId.ToString(CultureInfo.InvariantCulture),
            OrderId = logItem.OrderId,
            CustomOrderNumber = customOrderNumber
                ?? (logItem.OrderId > 0 ? logItem.OrderId.ToString(CultureInfo.InvariantCulture) : null),
            ProductRef = logItem.ProductRef,
            HttpStatus = logItem.HttpStatus,
            DurationMs = logItem.DurationMs,
            IpAddress = logItem.IpAddress,
            Message = logItem.Message,
            Details = withDetails ? logItem.Details : null,
        };
    }

    /// <summary>
    /// Thin wrapper that fetches a localized string by resource key.
    /// </summary>
    private async Task<string> GetLocaleValueAsync(string key)
    {
        return await _locService.GetResourceAsync(key);
    }

    /// <summary>
    /// A null date passes through unchanged, so an unset timestamp stays empty on the page.
    /// </summary>
    private async Task<DateTime?> LocalizeUtcAsync(DateTime? utcDate)
    {
        return utcDate.HasValue
            ? await _dateTimeHelper.ConvertToUserTimeAsync(utcDate.Value, DateTimeKind.Utc)
            : null;
    }

    /// <summary>
    /// The argument serves only to infer TEnum; with markCurrentAsSelected false its value has no
    /// effect on the result.
    /// </summary>
    private static async Task<IList<SelectListItem>> PrepareEnumListAsync<TEnum>(TEnum value) where TEnum : struct, Enum
    {
        SelectList list = await value.ToSelectListAsync(markCurrentAsSelected: false, valuesToExclude: null, useLocalization: true);

        // Copies the items into a new list so callers get a mutable IList and can insert an "All"
        // or similar entry at index 0.
        return list.Select(item => new SelectListItem { Text = item.Text, Value = item.Value }).ToList();
    }
}
