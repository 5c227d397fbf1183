/*
 * Serves the admin configuration page of the Billbee integration plugin and the actions posted
 * from it. Each form action reads the active store scope, writes the posted model into
 * BillbeeIntegrationSettings through _applySettingsFromModelAsync, and then clears the settings
 * caches so later reads see the new values. The save, key-generation and REST-test actions all
 * share the same "Configure" action name and are told apart by which submit button the form sent.
 * SelfTest sends two GET requests to the plugin's own export endpoint: a signed request that must
 * return 200 with a paging total, then a request with a fixed key that must return 401. The other
 * actions restore locale resources, clear or download the log file, and renew the trial.
 */
using MelveVo.Plugin.Misc.BillbeeIntegration.Api;
using MelveVo.Plugin.Misc.BillbeeIntegration.Domain;
using MelveVo.Plugin.Misc.BillbeeIntegration.Factories;
using MelveVo.Plugin.Misc.BillbeeIntegration.Logger;
using MelveVo.Plugin.Misc.BillbeeIntegration.Models;
using MelveVo.Plugin.Misc.BillbeeIntegration.Services;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Nop.Core;
using Nop.Core.Caching;
using Nop.Core.Domain.Localization;
using Nop.Core.Http;
using Nop.Core.Infrastructure;
using Nop.Services.Configuration;
using Nop.Services.Helpers;
using Nop.Services.Localization;
using Nop.Services.Messages;
using Nop.Services.Security;
using Nop.Web.Framework;
using Nop.Web.Framework.Controllers;
using Nop.Web.Framework.Mvc.Filters;
using Nop.Web.Areas.Admin.Controllers;
using System.Diagnostics;
using System.Globalization;
using System.Text.RegularExpressions;

namespace MelveVo.Plugin.Misc.BillbeeIntegration.Controllers;

/// <summary>
/// Admin controller whose dependencies come in through the primary constructor and are copied into
/// readonly fields; the licence and trial calls go through _test.
/// </summary>
public class BillbeeIntegrationSettingsController(BillbeeModelFactory modelFactory, BillbeeRestClient restClient, ZENDATRALogger zendatraLogger, IDateTimeHelper dateTimeHelper, IHttpClientFactory httpClientFactory, ILocalizationService localizationService, INopFileProvider fileProvider, INotificationService notificationService, ISettingService settingService, IStaticCacheManager staticCacheManager, IStoreContext storeContext, TestDataPlugin test) : BaseAdminController
{
    private readonly BillbeeModelFactory _modelFactory = modelFactory;
    private readonly BillbeeRestClient _restClient = restClient;
    private readonly ZENDATRALogger _logger = zendatraLogger;
    private readonly IDateTimeHelper _dateTimeHelper = dateTimeHelper;
    private readonly IHttpClientFactory _httpClientFactory = httpClientFactory;
    private readonly ILocalizationService _localizationService = localizationService;
    private readonly INopFileProvider _fileProvider = fileProvider;
    private readonly INotificationService _notificationService = notificationService;
    private readonly ISettingService _settingService = settingService;
    private readonly IStaticCacheManager _staticCacheManager = staticCacheManager;
    private readonly IStoreContext _storeContext = storeContext;
    private readonly TestDataPlugin _test = test;

    /// <summary>
    /// Every resource key passed to _t is prefixed with this string, so callers pass only the key
    /// tail.
    /// </summary>
    private const string LocalePrefix = "Plugins.MelveVo.Plugin.Misc.BillbeeIntegration.";

    /// <summary>
    /// Builds the full Razor view path from the plugin's view folder and the bare view name.
    /// </summary>
    private static string _viewPath(string viewName) => BillbeeIntegrationDefaults.ViewPath + viewName + ".cshtml";

    /// <summary>
    /// Every POST action finishes with this redirect back to the GET Configure page in the admin
    /// area, so a browser refresh does not resubmit the form.
    /// </summary>
    private IActionResult _configureRedirect()=> RedirectToAction("Configure", "BillbeeIntegrationSettings", new { area = AreaNames.ADMIN });

    private Task<string> _t(string key) => _localizationService.GetResourceAsync(LocalePrefix + key);

    /// <summary>
    /// A key counts as valid only when it is non-empty and matches SecretKeyPattern; null and the
    /// empty string are rejected before the regex runs.
    /// </summary>
    private static bool _isValidSecretKey(string? value) => !string.IsNullOrEmpty(value) && Regex.IsMatch(value, BillbeeIntegrationDefaults.SecretKeyPattern);

    /// <summary>
    /// The int is boxed and unboxed as TEnum, which succeeds only when the enum's underlying type
    /// is int; a value such as 99 that the enum does not define returns the fallback.
    /// </summary>
    private static TEnum _safeEnum<TEnum>(int value, TEnum fallback) where TEnum : struct, Enum
        => Enum.IsDefined(typeof(TEnum), value) ? (TEnum)(object)value : fallback;

    /// <summary>
    /// Same check as _safeEnum, but the stored value stays an int; for example 7 is kept if
    /// BillbeeOrderState defines 7, otherwise the fallback's numeric value is stored.
    /// </summary>
    private static int _parseOrderState(int value, BillbeeOrderState fallback)
        => Enum.IsDefined(typeof(BillbeeOrderState), value) ? value : (int)fallback;

    /// <summary>
    /// Adds ModelState errors only for fields that this scope will actually write, meaning the
    /// default scope (0) or a store scope whose override box is ticked; a store scope that inherits
    /// a field skips its check.
    /// </summary>
    private async Task _validateConfigurationAsync(ConfigurationModel model, int storeScope)
    {
        // Trimmed before the check so that surrounding whitespace pasted with the key does not
        // fail the pattern.
        var secret = model.SecretKey?.Trim();

        if ((storeScope == 0 || model.SecretKey_OverrideForStore) && !_isValidSecretKey(secret))
            ModelState.AddModelError(nameof(model.SecretKey), await _t("Admin.Configuration.SecretKey.Invalid"));

        // MaxPageSize must lie in 1..MaxPageSizeLimit inclusive, so 0 and negative values are
        // rejected.
        if ((storeScope == 0 || model.MaxPageSize_OverrideForStore) && (model.MaxPageSize < 1 || model.MaxPageSize > BillbeeIntegrationDefaults.MaxPageSizeLimit))
            ModelState.AddModelError(nameof(model.MaxPageSize), await _t("Admin.Configuration.MaxPageSize.Range"));

        // The overlap must lie in 0..1440 minutes, which is at most one day.
        if ((storeScope == 0 || model.StartDateOverlapMinutes_OverrideForStore) && (model.StartDateOverlapMinutes < 0 || model.StartDateOverlapMinutes > 1440))
            ModelState.AddModelError(nameof(model.StartDateOverlapMinutes), await _t("Admin.Configuration.StartDateOverlap.Range"));

        var deliverySourceCountry = model.DeliverySourceCountryCode?.Trim();

        // An empty country code is allowed and later stored as empty; otherwise the code must be
        // exactly two letters in either case, because _applySettingsFromModelAsync uppercases it.
        if (!string.IsNullOrEmpty(deliverySourceCountry) && !Regex.IsMatch(deliverySourceCountry, @"^[A-Za-z]{2}$"))
            ModelState.AddModelError(nameof(model.DeliverySourceCountryCode), await _t("Admin.Configuration.DeliverySourceCountryCode.Invalid"));
    }

    /// <summary>
    /// Loads the settings for the scope, copies and normalises every model field onto them, and
    /// then persists each property. Global-only properties are saved at store 0, and every other
    /// property is saved per store. The normalising here also matters because GenerateKey and
    /// TestRestConnection call this without running _validateConfigurationAsync.
    /// </summary>
    private async Task _applySettingsFromModelAsync(ConfigurationModel model, int storeScope)
    {
       var settings = await _settingService.LoadSettingAsync<BillbeeIntegrationSettings>(storeScope);

        settings.Enabled = model.Enabled;
        settings.TestMode = model.TestMode;

        var secret = model.SecretKey?.Trim();

        // An invalid or empty secret leaves the stored key unchanged instead of blanking it; on
        // the paths that skip validation, a bad key is silently ignored.
        if (_isValidSecretKey(secret))
            settings.SecretKey = secret!;

        settings.BasicAuthUserName = model.BasicAuthUserName?.Trim() ?? string.Empty;

        // An empty password box means "keep the stored password", because password inputs are
        // normally posted back empty.
        var persistBasicAuthPassword = !string.IsNullOrEmpty(model.BasicAuthPassword);

        if (persistBasicAuthPassword)
            settings.BasicAuthPassword = model.BasicAuthPassword!;

        settings.AllStoresInOneConnection = model.AllStoresInOneConnection;
        // The admin enters the date in their own time zone, so it is converted to UTC before
        // storing; clearing the field stores null.
        settings.ExportFromDateUtc = model.ExportFromDateUtc.HasValue ? _dateTimeHelper.ConvertToUtcTime(model.ExportFromDateUtc.Value, await _dateTimeHelper.GetCurrentTimeZoneAsync())
                                                                       : null;

        // Ids are de-duplicated and sorted so the stored string is stable; for example a selection
        // of 40, 10, 40 is stored as "10,40".
        var selectedStates = (model.SelectedOrderStatusIds ?? []).Distinct().OrderBy(id => id).ToList();
        // When nothing is selected the fixed list "10,20,30,40,60" is stored instead of an empty
        // string.
        settings.ExportOrderStatusIds = selectedStates.Any() ? string.Join(",", selectedStates.Select(id => id.ToString(CultureInfo.InvariantCulture)))
                                                             : "10,20,30,40,60";
        settings.ExportUnpaidOrders = model.ExportUnpaidOrders;
        settings.ExportInCustomerCurrency = model.ExportInCustomerCurrency;
        settings.SplitStreetAndHouseNumber = model.SplitStreetAndHouseNumber;
        settings.ExportAdjustmentLines = model.ExportAdjustmentLines;
        settings.ExportCheckoutAttributesAsComment = model.ExportCheckoutAttributesAsComment;
        settings.ExportCustomerVisibleNotes = model.ExportCustomerVisibleNotes;
        var deliverySourceCountry = model.DeliverySourceCountryCode?.Trim().ToUpperInvariant() ?? string.Empty;
        // After uppercasing, anything that is not exactly two letters A-Z is stored as empty; for
        // example " de " becomes "DE", and "D1" becomes empty.
        settings.DeliverySourceCountryCode = Regex.IsMatch(deliverySourceCountry, @"^[A-Z]{2}$")?deliverySourceCountry : string.Empty;
        // Clamped as well as validated, because GenerateKey and TestRestConnection reach this
        // method without validation; for example 2000 is stored as 1440.
        settings.StartDateOverlapMinutes = Math.Clamp(model.StartDateOverlapMinutes, 0, 1440);
        settings.MaxPageSize = Math.Clamp(model.MaxPageSize, 1, BillbeeIntegrationDefaults.MaxPageSizeLimit);
        // Each state field falls back to its matching BillbeeOrderState member when the posted
        // number is not defined in that enum.
        settings.StateForPending = _parseOrderState(model.StateForPending, BillbeeOrderState.Ordered);
        settings.StateForProcessing = _parseOrderState(model.StateForProcessing, BillbeeOrderState.Confirmed);
        settings.StateForPaid = _parseOrderState(model.StateForPaid, BillbeeOrderState.Paid);
        settings.StateForShipped = _parseOrderState(model.StateForShipped, BillbeeOrderState.Shipped);
        settings.StateForComplete = _parseOrderState(model.StateForComplete, BillbeeOrderState.Completed);
        settings.StateForCancelled = _parseOrderState(model.StateForCancelled, BillbeeOrderState.Cancelled);

        // A null or empty mapping list leaves the stored mapping untouched. Rows whose TypeId is
        // not among PaymentTypes are dropped before serialising.
        if (model.PaymentMappings?.Any() == true)
        {
            settings.PaymentMethodMapping = BillbeeMappingHelper.SerializePaymentMapping(
                model.PaymentMappings
                    .Where(row => BillbeeMappingHelper.PaymentTypes.Any(type => type.Id == row.TypeId))
                    .Select(row => (row.SystemName, row.TypeId)));
        }

        // An unknown default payment type id is replaced by the plugin's default id.
        settings.DefaultPaymentTypeId = BillbeeMappingHelper.PaymentTypes.Any(type => type.Id == model.DefaultPaymentTypeId) ? model.DefaultPaymentTypeId : BillbeeIntegrationDefaults.DefaultPaymentTypeId;
        settings.ApplyOrderStates = model.ApplyOrderStates;

        // As with payment mappings, no posted rows means the stored inbound state actions are kept
        // as they are.
        if (model.StateActions?.Any() == true)
        {
            settings.InboundStateActions = BillbeeMappingHelper.SerializeStateActions(
                model.StateActions.Select(row => (row.StateId, row.ActionId)));
        }

        settings.NotifyCustomerShipped = model.NotifyCustomerShipped;
        settings.NotifyCustomerDelivered = model.NotifyCustomerDelivered;
        settings.NotifyCustomerCancelled = model.NotifyCustomerCancelled;
        settings.AddOrderNotes = model.AddOrderNotes;
        settings.AcknowledgeOrderNote = model.AcknowledgeOrderNote;
        settings.ProductSyncEnabled = model.ProductSyncEnabled;
        settings.ExportCombinationsAsProducts = model.ExportCombinationsAsProducts;
        settings.ExportProductDescriptions = model.ExportProductDescriptions;
        settings.StockSyncEnabled = model.StockSyncEnabled;
        // Negative warehouse ids are raised to 0.
        settings.StockWarehouseId = Math.Max(0, model.StockWarehouseId);

        // Unlike the password fields, a whitespace-only API key also counts as "not entered", and
        // the key is trimmed before storing.
        var persistRestApiKey = !string.IsNullOrWhiteSpace(model.RestApiKey);

        if (persistRestApiKey)
            settings.RestApiKey = model.RestApiKey!.Trim();

        settings.RestUserName = model.RestUserName?.Trim() ?? string.Empty;

        var persistRestApiPassword = !string.IsNullOrEmpty(model.RestApiPassword);

        if (persistRestApiPassword)
            settings.RestApiPassword = model.RestApiPassword!;

        settings.UseRestTrackingLookup = model.UseRestTrackingLookup;
        // A LogModeId that IntegrationLogMode does not define falls back to ChangesAndErrors.
        settings.LogMode = _safeEnum(model.LogModeId, IntegrationLogMode.ChangesAndErrors);
        settings.LogRetentionDays = Math.Max(0, model.LogRetentionDays);
        settings.showDebugInfo = model.showDebugInfo;
        settings.SerialNumber = model.SerialNumber?.Trim() ?? string.Empty;

        // These three properties are always written to store 0, whatever scope is active, so they
        // are global. Their values still come from the posted model, even when the settings object
        // was loaded for a store.
        await _settingService.SaveSettingAsync(settings, s => s.LogRetentionDays, 0, false);
        await _settingService.SaveSettingAsync(settings, s => s.showDebugInfo, 0, false);
        await _settingService.SaveSettingAsync(settings, s => s.SerialNumber, 0, false);

        // With nopCommerce's per-store save, a value is written when the override flag is true or
        // the scope is 0; otherwise any store-specific value is deleted so the store inherits the
        // default. Passing false for clearCache defers cache clearing to the single call at the
        // end.
        await _settingService.SaveSettingOverridablePerStoreAsync(settings, s => s.Enabled, model.Enabled_OverrideForStore, storeScope, false);
        await _settingService.SaveSettingOverridablePerStoreAsync(settings, s => s.TestMode, model.TestMode_OverrideForStore, storeScope, false);
        await _settingService.SaveSettingOverridablePerStoreAsync(settings, s => s.SecretKey, model.SecretKey_OverrideForStore, storeScope, false);
        await _settingService.SaveSettingOverridablePerStoreAsync(settings, s => s.BasicAuthUserName, model.BasicAuthUserName_OverrideForStore, storeScope, false);
        // In a store scope, typing a password forces a store-level save even if its override box
        // is unticked, so the entered secret is not discarded. With the box unticked and nothing
        // typed, the store value is removed.
        await _settingService.SaveSettingOverridablePerStoreAsync(settings, s => s.BasicAuthPassword, model.BasicAuthPassword_OverrideForStore || storeScope > 0 && persistBasicAuthPassword, storeScope, false);
        await _settingService.SaveSettingOverridablePerStoreAsync(settings, s => s.AllStoresInOneConnection, model.AllStoresInOneConnection_OverrideForStore, storeScope, false);
        await _settingService.SaveSettingOverridablePerStoreAsync(settings, s => s.ExportFromDateUtc, model.ExportFromDateUtc_OverrideForStore, storeScope, false);
        await _settingService.SaveSettingOverridablePerStoreAsync(settings, s => s.ExportOrderStatusIds, model.ExportOrderStatusIds_OverrideForStore, storeScope, false);
        await _settingService.SaveSettingOverridablePerStoreAsync(settings, s => s.ExportUnpaidOrders, model.ExportUnpaidOrders_OverrideForStore, storeScope, false);
        await _settingService.SaveSettingOverridablePerStoreAsync(settings, s => s.ExportInCustomerCurrency, model.ExportInCustomerCurrency_OverrideForStore, storeScope, false);
        await _settingService.SaveSettingOverridablePerStoreAsync(settings, s => s.SplitStreetAndHouseNumber, model.SplitStreetAndHouseNumber_OverrideForStore, storeScope, false);
        await _settingService.SaveSettingOverridablePerStoreAsync(settings, s => s.ExportAdjustmentLines, model.ExportAdjustmentLines_OverrideForStore, storeScope, false);
        await _settingService.SaveSettingOverridablePerStoreAsync(settings, s => s.ExportCheckoutAttributesAsComment, model.ExportCheckoutAttributesAsComment_OverrideForStore, storeScope, false);
        await _settingService.SaveSettingOverridablePerStoreAsync(settings, s => s.ExportCustomerVisibleNotes, model.ExportCustomerVisibleNotes_OverrideForStore, storeScope, false);
        await _settingService.SaveSettingOverridablePerStoreAsync(settings, s => s.DeliverySourceCountryCode, model.DeliverySourceCountryCode_OverrideForStore, storeScope, false);
        await _settingService.SaveSettingOverridablePerStoreAsync(settings, s => s.StartDateOverlapMinutes, model.StartDateOverlapMinutes_OverrideForStore, storeScope, false);
        await _settingService.SaveSettingOverridablePerStoreAsync(settings, s => s.MaxPageSize, model.MaxPageSize_OverrideForStore, storeScope, false);
        await _settingService.SaveSettingOverridablePerStoreAsync(settings, s => s.StateForPending, model.StateForPending_OverrideForStore, storeScope, false);
        await _settingService.SaveSettingOverridablePerStoreAsync(settings, s => s.StateForProcessing, model.StateForProcessing_OverrideForStore, storeScope, false);
        await _settingService.SaveSettingOverridablePerStoreAsync(settings, s => s.StateForPaid, model.StateForPaid_OverrideForStore, storeScope, false);
        await _settingService.SaveSettingOverridablePerStoreAsync(settings, s => s.StateForShipped, model.StateForShipped_OverrideForStore, storeScope, false);
        await _settingService.SaveSettingOverridablePerStoreAsync(settings, s => s.StateForComplete, model.StateForComplete_OverrideForStore, storeScope, false);
        await _settingService.SaveSettingOverridablePerStoreAsync(settings, s => s.StateForCancelled, model.StateForCancelled_OverrideForStore, storeScope, false);
        await _settingService.SaveSettingOverridablePerStoreAsync(settings, s => s.PaymentMethodMapping, model.PaymentMethodMapping_OverrideForStore, storeScope, false);
        await _settingService.SaveSettingOverridablePerStoreAsync(settings, s => s.DefaultPaymentTypeId, model.DefaultPaymentTypeId_OverrideForStore, storeScope, false);
        await _settingService.SaveSettingOverridablePerStoreAsync(settings, s => s.ApplyOrderStates, model.ApplyOrderStates_OverrideForStore, storeScope, false);
        await _settingService.SaveSettingOverridablePerStoreAsync(settings, s => s.InboundStateActions, model.InboundStateActions_OverrideForStore, storeScope, false);
        await _settingService.SaveSettingOverridablePerStoreAsync(settings, s => s.NotifyCustomerShipped, model.NotifyCustomerShipped_OverrideForStore, storeScope, false);
        await _settingService.SaveSettingOverridablePerStoreAsync(settings, s => s.NotifyCustomerDelivered, model.NotifyCustomerDelivered_OverrideForStore, storeScope, false);
        await _settingService.SaveSettingOverridablePerStoreAsync(settings, s => s.NotifyCustomerCancelled, model.NotifyCustomerCancelled_OverrideForStore, storeScope, false);
        await _settingService.SaveSettingOverridablePerStoreAsync(settings, s => s.AddOrderNotes, model.AddOrderNotes_OverrideForStore, storeScope, false);
        await _settingService.SaveSettingOverridablePerStoreAsync(settings, s => s.AcknowledgeOrderNote, model.AcknowledgeOrderNote_OverrideForStore, storeScope, false);
        await _settingService.SaveSettingOverridablePerStoreAsync(settings, s => s.ProductSyncEnabled, model.ProductSyncEnabled_OverrideForStore, storeScope, false);
        await _settingService.SaveSettingOverridablePerStoreAsync(settings, s => s.ExportCombinationsAsProducts, model.ExportCombinationsAsProducts_OverrideForStore, storeScope, false);
        await _settingService.SaveSettingOverridablePerStoreAsync(settings, s => s.ExportProductDescriptions, model.ExportProductDescriptions_OverrideForStore, storeScope, false);
        await _settingService.SaveSettingOverridablePerStoreAsync(settings, s => s.StockSyncEnabled, model.StockSyncEnabled_OverrideForStore, storeScope, false);
        await _settingService.SaveSettingOverridablePerStoreAsync(settings, s => s.StockWarehouseId, model.StockWarehouseId_OverrideForStore, storeScope, false);
        // The REST API key and password follow the same rule as the basic-auth password: entering
        // a value in a store scope implies an override.
        await _settingService.SaveSettingOverridablePerStoreAsync(settings, s => s.RestApiKey, model.RestApiKey_OverrideForStore || storeScope > 0 && persistRestApiKey, storeScope, false);
        await _settingService.SaveSettingOverridablePerStoreAsync(settings, s => s.RestUserName, model.RestUserName_OverrideForStore, storeScope, false);
        await _settingService.SaveSettingOverridablePerStoreAsync(settings, s => s.RestApiPassword, model.RestApiPassword_OverrideForStore || storeScope > 0 && persistRestApiPassword, storeScope, false);
        await _settingService.SaveSettingOverridablePerStoreAsync(settings, s => s.UseRestTrackingLookup, model.UseRestTrackingLookup_OverrideForStore, storeScope, false);
        await _settingService.SaveSettingOverridablePerStoreAsync(settings, s => s.LogMode, model.LogModeId_OverrideForStore, storeScope, false);

        // Needed because every save above passed clearCache false; without it, cached settings
        // would keep serving the old values.
        await _clearSettingsCacheAsync();
    }

    /// <summary>
    /// Clears both the setting service's cache and the static cached dictionary of all settings, so
    /// that the next LoadSettingAsync reads from the store.
    /// </summary>
    private async Task _clearSettingsCacheAsync()
    {
        await _settingService.ClearCacheAsync();
        await _staticCacheManager.RemoveAsync(NopSettingsDefaults.SettingsAllAsDictionaryCacheKey);
    }

    /// <summary>
    /// Shows the licence message, if one exists, on each page load. A registered or development
    /// licence shows it as a warning, and any other status shows it as an error.
    /// </summary>
    private async Task _refreshLicenceAsync()
    {

        var message = await _test.GetMessageAboutLicenceAsync();

        // No message means there is nothing to show, and the status lookup is skipped.
        if (string.IsNullOrEmpty(message))
            return;
        var licenseResult = await _test.GetLicenseStatusAsync();

        if (licenseResult == LicenseStatus.Registered || licenseResult == LicenseStatus.Development)
            _notificationService.WarningNotification(message);
        else
            _notificationService.ErrorNotification(message);
    }

    /// <summary>
    /// Sends one GET and reports the outcome as a tuple instead of throwing. Any HTTP response,
    /// including 4xx or 5xx, returns its status and body with a null error. A timeout or network
    /// failure returns status 0 and an error text. Other exception types propagate to the caller.
    /// </summary>
    private async Task<(int Status, string? Body, string? Error)> _sendBillbeeAsync(
        System.Net.Http.HttpClient client, string url, BillbeeIntegrationSettings settings)
    {
        using var request = new System.Net.Http.HttpRequestMessage(System.Net.Http.HttpMethod.Get, url);
        request.Headers.TryAddWithoutValidation("Accept", "application/json");
        request.Headers.TryAddWithoutValidation("User-Agent", BillbeeIntegrationDefaults.SelfTestUserAgent);
        // The Authorization header is added only when both the user name and the password are set,
        // so that an endpoint behind basic auth can still be reached.
        if (!string.IsNullOrEmpty(settings.BasicAuthUserName) && !string.IsNullOrEmpty(settings.BasicAuthPassword))
            request.Headers.TryAddWithoutValidation(
                "Authorization",
                BillbeeKeyAuthenticator.BuildBasicAuth(settings.BasicAuthUserName, settings.BasicAuthPassword));

        // One token covers both sending and reading the body, so the limit applies to the whole
        // exchange and not to each step.
        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(BillbeeIntegrationDefaults.SelfTestTimeoutSeconds));
        try
        {
            using var response = await client.SendAsync(request, cts.Token);
            var raw = await response.Content.ReadAsStringAsync(cts.Token);
            return ((int)response.StatusCode, raw, null);
        }
        catch (OperationCanceledException)
        {
            return (0, null, $"timed out after {BillbeeIntegrationDefaults.SelfTestTimeoutSeconds}s");
        }
        catch (HttpRequestException ex)
        {
            // The inner exception usually holds the socket or DNS reason, so its message is
            // preferred.
            return (0, null, ex.InnerException?.Message ?? ex.Message);
        }
    }



    /// <summary>
    /// Renders the page for the active store scope; the licence notification is queued before the
    /// view is returned, so it is shown on this render.
    /// </summary>
    [CheckPermission(StandardPermission.Configuration.MANAGE_SETTINGS)]
    public async Task<IActionResult> Configure()
    {
        var storeScope = await _storeContext.GetActiveStoreScopeConfigurationAsync();
        var model = await _modelFactory.PrepareConfigurationModelAsync(storeScope);

        await _refreshLicenceAsync();

        return View(_viewPath("Configure"), model);
    }

    [HttpPost]
    [CheckPermission(StandardPermission.Configuration.MANAGE_SETTINGS)]
    public async Task<IActionResult> Configure(ConfigurationModel model)
    {
        var storeScope = await _storeContext.GetActiveStoreScopeConfigurationAsync();

        await _validateConfigurationAsync(model, storeScope);

        // On errors it delegates to the GET action, which prepares a fresh model from stored
        // settings. The view is rendered in the same request, so the ModelState errors still show.
        if (!ModelState.IsValid)
            return await Configure();

        await _applySettingsFromModelAsync(model, storeScope);

        await _test.RefreshRegisterAsync();

        _notificationService.SuccessNotification(await _t("Admin.Configuration.Saved"));
        return _configureRedirect();
    }

    [HttpPost, ActionName("Configure")]
    [FormValueRequired("generatekey")]
    [CheckPermission(StandardPermission.Configuration.MANAGE_SETTINGS)]
    public async Task<IActionResult> GenerateKey(ConfigurationModel model)
    {
        var storeScope = await _storeContext.GetActiveStoreScopeConfigurationAsync();

        await _applySettingsFromModelAsync(model, storeScope);

        // Reloaded instead of reusing the model, because the save normalised and possibly skipped
        // fields.
        var settings = await _settingService.LoadSettingAsync<BillbeeIntegrationSettings>(storeScope);

        settings.SecretKey = BillbeeKeyAuthenticator.GenerateSecret(BillbeeIntegrationDefaults.SecretKeyLength);
        // The override flag is true, so in a store scope the new key is stored for that store and
        // not for the default scope.
        await _settingService.SaveSettingOverridablePerStoreAsync(settings, s => s.SecretKey, true, storeScope, false);
        await _clearSettingsCacheAsync();

        _notificationService.SuccessNotification(await _t("Admin.Configuration.SecretKey.Regenerated"));
        return _configureRedirect();
    }

    [HttpPost, ActionName("Configure")]
    [FormValueRequired("testrestconnection")]
    [CheckPermission(StandardPermission.Configuration.MANAGE_SETTINGS)]
    public async Task<IActionResult> TestRestConnection(ConfigurationModel model)
    {
        var storeScope = await _storeContext.GetActiveStoreScopeConfigurationAsync();

        await _applySettingsFromModelAsync(model, storeScope);

        var settings = await _settingService.LoadSettingAsync<BillbeeIntegrationSettings>(storeScope);

        // If the REST client reports it is not configured, the test stops with a warning and no
        // request is made.
        if (!BillbeeRestClient.IsConfigured(settings))
        {
            _notificationService.WarningNotification(await _t("RestApi.Notification.NotConfigured"));
            return _configureRedirect();
        }

        var (shops, error) = await _restClient.GetShopAccountsAsync(settings, storeScope);

        if (string.IsNullOrEmpty(error))
        {
            // Lists each shop by name, falling back to its id when the name is blank; an empty
            // list is shown as "-".
            var names = shops.Any()
                ? string.Join(", ", shops.Select(shop => string.IsNullOrWhiteSpace(shop.Name) ? shop.Id : shop.Name))
                : "-";

            _notificationService.SuccessNotification(string.Format(await _t("RestApi.Notification.ShopAccounts"), names));
        }
        else
        {
            _notificationService.ErrorNotification(string.Format(await _t("RestApi.Notification.ConnectionFailed"), error));
        }

        return _configureRedirect();
    }

    // Probes the export endpoint as Billbee would: a GET with a valid key must return the order count
    // (startDate = yesterday), the same request with an invalid key must be rejected with 401.
    [HttpPost]
    [CheckPermission(StandardPermission.Configuration.MANAGE_SETTINGS)]
    public async Task<IActionResult> SelfTest()
    {
        try
        {
            var storeScope = await _storeContext.GetActiveStoreScopeConfigurationAsync();
            var store = await _modelFactory.GetScopeStoreAsync(storeScope);
            // Settings are loaded for the resolved store's id, which comes from GetScopeStoreAsync
            // and not directly from storeScope.
            var settings = await _settingService.LoadSettingAsync<BillbeeIntegrationSettings>(store.Id);
            var endpointUrl = BillbeeModelFactory.GetEndpointUrl(store);
            // The start date is 24 hours before now in UTC, formatted without an offset and with
            // the invariant culture, so the query string does not depend on the server's locale.
            var startDate = DateTime.UtcNow.AddDays(-1).ToString("yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture);

            // Without a secret no valid token can be computed, so the test fails before any
            // request is sent.
            if (string.IsNullOrEmpty(settings.SecretKey))
            {
                return Json(new { success = false, message = string.Format(await _t("Admin.Configuration.Test.Failed"), await _t("Admin.Configuration.Test.NoSecret")) });
            }

            var client = _httpClientFactory.CreateClient(NopHttpDefaults.DefaultHttpClient);
            // The client's own timeout is turned off, because _sendBillbeeAsync limits each
            // request with its own cancellation token.
            client.Timeout = Timeout.InfiniteTimeSpan;

            // The token is derived from the secret and the current Unix time in seconds, so it is
            // valid only for the time window the endpoint accepts.
            var token = BillbeeKeyAuthenticator.ComputeKey(settings.SecretKey, DateTimeOffset.UtcNow.ToUnixTimeSeconds());
            // Only the signed request is timed; the elapsed milliseconds are reported in the
            // success message.
            var stopwatch = Stopwatch.StartNew();
            var (validStatus, raw, validError) = await _sendBillbeeAsync(
                client, $"{endpointUrl}?{BillbeeApiController.ActionParamName}=GetOrders&{BillbeeApiController.ApiKeyParamName}={Uri.EscapeDataString(token)}&StartDate={Uri.EscapeDataString(startDate)}", settings);
            stopwatch.Stop();

            if (validStatus != 200)
            {
                // A transport error is reported as it is; otherwise the status is shown with the
                // body shortened to at most 300 characters.
                var detail = validError ?? $"HTTP {validStatus}: {CommonHelper.EnsureMaximumLength(raw, 300)}";
                return Json(new { success = false, message = string.Format(await _t("Admin.Configuration.Test.Failed"), $"{endpointUrl} → {detail}") });
            }

            var orderCount = 0;

            try
            {
                var root = JObject.Parse(raw!);
                // A 200 response without paging.totalCount counts as a failure and is raised as a
                // FormatException. A totalCount that is present but null gives 0 orders.
                var totalCount = root["paging"]?["totalCount"] ?? throw new FormatException("response has no paging.totalCount");
                orderCount = totalCount.ToObject<int?>().GetValueOrDefault();
            }
            catch (Exception ex)
            {
                return Json(new { success = false, message = string.Format(await _t("Admin.Configuration.Test.Failed"), $"{endpointUrl} → {ex.Message}, body: ") });
            }

            // The second probe reuses the start date and the basic-auth header, so only the key
            // differs from the signed request.
            var (invalidStatus, _, invalidError) = await _sendBillbeeAsync(
                client, $"{endpointUrl}?{BillbeeApiController.ActionParamName}=GetOrders&{BillbeeApiController.ApiKeyParamName}=0000000000000000&StartDate={Uri.EscapeDataString(startDate)}", settings);

            // Any result other than 401 fails the test, including 200 and a transport error with
            // status 0.
            if (invalidStatus != StatusCodes.Status401Unauthorized)
            {
                var detail = invalidError ?? $"HTTP {invalidStatus}";
                return Json(new { success = false, message = string.Format(await _t("Admin.Configuration.Test.Failed"), detail) });
            }

            var passed = await _t("Admin.Configuration.Test.Passed");

            // The success text is a format string filled, in order, with the valid status, the
            // order count, the elapsed milliseconds and the rejection status.
            return Json(new
            {
                success = true,
                message = string.Format(passed, validStatus, orderCount, stopwatch.ElapsedMilliseconds, invalidStatus)
            });
        }
        catch (Exception ex)
        {
            return Json(new { success = false, message = string.Format(await _t("Admin.Configuration.Test.Failed"), ex.Message) });
        }
    }

    [HttpPost]
    [CheckPermission(StandardPermission.Configuration.MANAGE_SETTINGS)]
    public async Task<IActionResult> RestoreDefaultResources()
    {
        try
        {
            // Reinstalls the plugin's locale resources; on failure the exception is passed to the
            // notification service instead of being thrown.
            await InstallLocaleResources.InstallAsync();
            _notificationService.SuccessNotification(await _t("Admin.Configuration.LocaleResources.Installed"));
        }
        catch (Exception ex)
        {
            await _notificationService.ErrorNotificationAsync(ex);
        }

        return _configureRedirect();
    }

    [HttpPost]
    [CheckPermission(StandardPermission.Configuration.MANAGE_SETTINGS)]
    public IActionResult ClearLogFile()
    {
        // Clears the plugin's log file and then returns to the page.
        _logger.ClearLogFile();

        return _configureRedirect();
    }

    [CheckPermission(StandardPermission.Configuration.MANAGE_SETTINGS)]
    public async Task<IActionResult> GetLogFile()
    {
        // A null result makes the action redirect back instead of returning an empty download.
        var bytes = await _logger.ReadAllBytesAsync();

        if (bytes == null)
            return _configureRedirect();

        // Returned as plain text, with the download named after the log file's own file name.
        return File(bytes, MimeTypes.TextPlain, _fileProvider.GetFileName(_logger.GetLogFilePath()));
    }


    [CheckPermission(StandardPermission.Configuration.MANAGE_SETTINGS)]
    public async Task<IActionResult> ExtendTrial()
    {
        // On failure, each error that _test reports is shown as a separate notification; if there
        // are none, the page just reloads with no message.
        if (await _test.RenewTrialPeriodAsync())
        {
            _notificationService.SuccessNotification("Admin.Configuration.Success.ExtendTrial");
        }
        else
        {
            if (_test.HasErrors())
            {
                var errors = _test.GetErrors();

                foreach (var item in errors)
                {
                    _notificationService.ErrorNotification(item);
                }
            }
        }

        return _configureRedirect();
    }
}
