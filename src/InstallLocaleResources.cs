/*
 * Builds the plug-in's whole table of English locale texts in one dictionary and passes it to
 * nopCommerce's ILocalizationService. Install adds or overwrites every entry, uninstall deletes
 * the entries by name prefix, and update first uninstalls everything when the installed version is
 * older. GetResources is the single source for both paths, so a key added there is both installed
 * and later removed with no other change. The several prefix constants look alike but differ:
 * "Plugin.Misc." appears only in SettingsPrefix, "Misc." comes first in FactoryPrefix, and
 * OrderPrefix has neither. Each key must match its caller's name exactly.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Nop.Core.Infrastructure;
using Nop.Services.Localization;
using MelveVo.Plugin.Misc.BillbeeIntegration.Domain;

namespace MelveVo.Plugin.Misc.BillbeeIntegration
{
    //the plugin's English locale resources, each under the exact name its caller reads
    public static class InstallLocaleResources
    {
        #region Constants

        //texts of the settings controller (it puts this before its own "Admin.Configuration..." and "RestApi..." keys)
        private const string SettingsPrefix = "Plugins.MelveVo.Plugin.Misc.BillbeeIntegration.";
        //texts of the order controller (preview and resend)
        private const string OrderPrefix = "Plugins.MelveVo.BillbeeIntegration.";
        //texts of the log controller's JSON answers
        private const string LogPrefix = "Admin.MelveVo.BillbeeIntegration.Log.";
        //texts of the model factory
        private const string FactoryPrefix = "Plugins.Misc.MelveVo.BillbeeIntegration.Configuration.";

        #endregion

        #region Utilities

        /// <summary>
        /// Gets the resource names and their English values
        /// </summary>
        /// <returns>Resource name to value</returns>
        private static Dictionary<string, string> GetResources()
        {
            // OrdinalIgnoreCase means that two names differing only in case are one entry, and the
            // later write wins. Names built from different prefixes stay distinct:
            // "plugin-disabled" is stored once with the empty prefix and once as OrderPrefix +
            // "Preview.NotIncluded.plugin-disabled", and both are kept.
            var resources = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

            // Joins the prefix to each key and writes with the indexer, not Add, so a repeated
            // name replaces the earlier text instead of throwing. For example, SettingsPrefix +
            // "Admin.Configuration." with ("Saved", ...) stores
            // "Plugins.MelveVo.Plugin.Misc.BillbeeIntegration.Admin.Configuration.Saved".
            void add(string prefix, params (string Key, string Value)[] items)
            {
                // Because of params, each call can list any number of (key, value) pairs, and a
                // call with none adds nothing. The order of the add calls decides which text
                // survives a repeated name.
                foreach (var (key, value) in items)
                    resources[prefix + key] = value;
            }

            //labels of the configuration model (NopResourceDisplayName)
            add(BillbeeIntegrationDefaults.ResourcePrefix + "Fields.",
                ("Enabled", "Enabled"),
                ("TestMode", "Test mode (no changes to orders or stock)"),
                ("EndpointUrl", "Shop API URL for Billbee"),
                ("SecretKey", "Key (registration key)"),
                ("BasicAuthUserName", "Basic authentication user name"),
                ("BasicAuthPassword", "Basic authentication password"),
                ("AllStoresInOneConnection", "All stores in one Billbee connection"),
                ("ExportFromDateUtc", "Export orders placed from"),
                ("ExportOrderStatusIds", "Export orders with status"),
                ("ExportUnpaidOrders", "Export unpaid orders"),
                ("ExportInCustomerCurrency", "Export in the customer's currency"),
                ("SplitStreetAndHouseNumber", "Split street and house number"),
                ("ExportAdjustmentLines", "Export shipping, fees and discounts as lines"),
                ("ExportCheckoutAttributesAsComment", "Export checkout attributes as comment"),
                ("ExportCustomerVisibleNotes", "Export notes visible to the customer"),
                ("DeliverySourceCountryCode", "Delivery source country code"),
                ("StartDateOverlapMinutes", "Start date overlap (minutes)"),
                ("MaxPageSize", "Maximum page size"),
                ("StateForPending", "Billbee state for pending orders"),
                ("StateForProcessing", "Billbee state for processing orders"),
                ("StateForPaid", "Billbee state for paid orders"),
                ("StateForShipped", "Billbee state for shipped orders"),
                ("StateForComplete", "Billbee state for complete orders"),
                ("StateForCancelled", "Billbee state for cancelled orders"),
                ("PaymentMethodMapping", "Payment method mapping"),
                ("DefaultPaymentTypeId", "Default Billbee payment type"),
                ("ApplyOrderStates", "Apply Billbee order states"),
                ("InboundStateActions", "Action per Billbee state"),
                ("NotifyCustomerShipped", "Notify the customer when shipped"),
                ("NotifyCustomerDelivered", "Notify the customer when delivered"),
                ("NotifyCustomerCancelled", "Notify the customer when cancelled"),
                ("AddOrderNotes", "Add order notes"),
                ("AcknowledgeOrderNote", "Add a note when Billbee acknowledges an order"),
                ("ProductSyncEnabled", "Offer products to Billbee"),
                ("ExportCombinationsAsProducts", "Export attribute combinations as products"),
                ("ExportProductDescriptions", "Export product descriptions"),
                ("StockSyncEnabled", "Accept stock updates from Billbee"),
                ("StockWarehouseId", "Warehouse for stock updates"),
                ("RestApiKey", "Billbee REST API key"),
                ("RestUserName", "Billbee REST user name"),
                ("RestApiPassword", "Billbee REST API password"),
                ("UseRestTrackingLookup", "Look up tracking numbers over the REST API"),
                ("LogModeId", "Log mode"),
                ("LogRetentionDays", "Keep log entries (days)"),
                ("showDebugInfo", "Write the debug log file"),
                ("SerialNumber", "Serial number"),
                ("StoreUrl", "Licensed store URL"));

            //labels of the log entry and the log search models
            add(BillbeeIntegrationDefaults.ResourcePrefix + "Log.Fields.",
                ("CreatedOn", "Created on"),
                ("Store", "Store"),
                ("Direction", "Direction"),
                ("Action", "Action"),
                ("Level", "Level"),
                ("OrderId", "Order"),
                ("ProductRef", "Product"),
                ("HttpStatus", "HTTP status"),
                ("Duration", "Duration (ms)"),
                ("IpAddress", "IP address"),
                ("Message", "Message"),
                ("Details", "Details"));

            // The search labels reuse field names such as "Store" and "Direction" under
            // "Log.Search." instead of "Log.Fields.". They are therefore separate resources that
            // can carry different texts: OrderId reads "Order" under Fields and "Order ID" here.
            add(BillbeeIntegrationDefaults.ResourcePrefix + "Log.Search.",
                ("CreatedFrom", "Created from"),
                ("CreatedTo", "Created to"),
                ("Store", "Store"),
                ("Direction", "Direction"),
                ("Action", "Action"),
                ("Level", "Level"),
                ("OrderId", "Order ID"),
                ("Text", "Text"));

            //labels of the order card model
            add(BillbeeIntegrationDefaults.ResourcePrefix + "OrderCard.",
                ("FirstSent", "First sent"),
                ("LastSent", "Last sent"),
                ("SentCount", "Times sent"),
                ("Acknowledged", "Acknowledged"),
                ("State", "Billbee state"),
                ("StateDate", "State date"),
                ("Tracking", "Tracking number"),
                ("LastError", "Last error"));

            //order notes and results of the order state service
            add(BillbeeIntegrationDefaults.ResourcePrefix,
                ("IgnoredState", "Billbee state \"{0}\" was not applied: {1}"),
                ("State.ShipmentCreated", "Billbee: shipment {0} created."),
                ("Tracking.Assigned", "Billbee: tracking number {0} ({1}) assigned."),
                ("Reason.ShippingStatusDelivered", "the order is already delivered"),
                ("Reason.OrderStatusClosed", "the order is cancelled"),
                ("ApplyResult.AlreadyDelivered", "Order already delivered, nothing changed"),
                ("ApplyResult.ClosedOrder", "Order is cancelled, nothing changed"),
                ("ApplyResult.ShipmentsMarkedShipped", "shipment(s) marked as shipped"),
                ("ApplyResult.TrackingApplied", "; tracking number applied"),
                ("ApplyResult.ShipmentsMarkedDelivered", "shipment(s) marked as delivered"),
                ("ApplyResult.TrackingLookupApplied", "; tracking number found over the REST API and applied"),
                ("ApplyResult.TrackingPending", "; tracking number pending, looked up later"),
                ("AckOrderNote", "Billbee: order acknowledged."),
                ("TestModeState", "Billbee (test mode): state \"{0}\" recorded, order not changed."),
                ("StateComment", "Comment: {0}"),
                ("WorkflowNote", "Billbee: state \"{0}\" ({1}).{2}"));

            //stock history entry of the stock service
            resources[BillbeeIntegrationDefaults.Locales.StockHistory] = "Stock set to {0} by Billbee";

            //settings controller
            add(SettingsPrefix + "Admin.Configuration.",
                ("SecretKey.Invalid", "The key is not valid."),
                ("SecretKey.Regenerated", "A new key was generated. Enter it in Billbee."),
                ("MaxPageSize.Range", "The page size must be between 1 and 250."),
                ("StartDateOverlap.Range", "The overlap must be between 0 and 1440 minutes."),
                ("DeliverySourceCountryCode.Invalid", "Enter a two-letter country code or leave it empty."),
                ("Saved", "The settings were saved."),
                ("Test.Failed", "Self-test failed: {0}"),
                ("Test.NoSecret", "no key is set"),
                ("Test.Passed", "Self-test passed: valid key HTTP {0} with {1} order(s) in {2} ms, invalid key HTTP {3}."),
                ("LocaleResources.Installed", "The default texts were restored."));

            // Same SettingsPrefix as the block above but under "RestApi.Notification." instead of
            // "Admin.Configuration.". The {0} in ShopAccounts and ConnectionFailed is a
            // composite-format placeholder, so the text must keep it for the caller's argument to
            // appear.
            add(SettingsPrefix + "RestApi.Notification.",
                ("NotConfigured", "Enter the REST API key, user name and password first."),
                ("ShopAccounts", "REST connection works. Shops in Billbee: {0}"),
                ("ConnectionFailed", "REST connection failed: {0}"));

            //order controller
            add(OrderPrefix + "Preview.NotIncluded.",
                ("plugin-disabled", "The plug-in is disabled."),
                ("order-deleted", "The order is deleted."),
                ("before-export-start-date", "The order was placed before the export start date."),
                ("order-status-excluded", "The order status is not exported."),
                ("payment-status-excluded", "Unpaid orders are not exported."));

            // OrderPrefix lacks the "Plugin.Misc." part of SettingsPrefix, so "Resend.NotFound"
            // becomes "Plugins.MelveVo.BillbeeIntegration.Resend.NotFound". Moving a key to the
            // other prefix gives it a different resource name.
            add(OrderPrefix + "Resend.",
                ("AccessDenied", "Access denied."),
                ("NotFound", "The order was not found."),
                ("Success", "The order is flagged and will be sent to Billbee again."));

            //log controller
            add(LogPrefix,
                ("Deleted", "The selected log entries were deleted."),
                ("Cleared", "The log was cleared."));

            //model factory
            add(FactoryPrefix,
                ("LastRequest.Never", "Billbee has not called the shop yet"),
                ("LastRequestFormat", "{0} ({1})"),
                ("StockWarehouseNotPinned", "All warehouses of the product"));

            //reasons of the order card, read under the order builder's reason codes
            add(string.Empty,
                ("plugin-disabled", "The plug-in is disabled"),
                ("order-deleted", "The order is deleted"),
                ("before-export-start-date", "Placed before the export start date"),
                ("order-status-excluded", "Order status not exported"),
                ("payment-status-excluded", "Unpaid orders are not exported"));

            //names of the order builder's extra order lines
            add(BillbeeIntegrationDefaults.ResourcePrefix,
                ("checkoutAttributes", "Checkout attributes"),
                ("subtotalDiscount", "Subtotal discount"),
                ("paymentFee", "Payment fee"),
                ("orderDiscount", "Order discount"),
                ("giftCard", "Gift card"),
                ("rewardPoints", "Reward points"),
                ("adjustment", "Rounding adjustment"));

            //texts of the views
            add(BillbeeIntegrationDefaults.ResourcePrefix,
                ("Common.Yes", "Yes"),
                ("Common.No", "No"),
                ("Common.Search", "Search"),
                ("Common.Previous", "Previous"),
                ("Common.Next", "Next"),
                ("Common.PageInfo", "Page {0} of {1} ({2} entries)"),
                ("Common.Failed", "The request failed"),
                ("Common.BackToOrder", "Back to the order"),
                ("Common.OverrideForStore", "Override for this store"),
                ("Configure.Title", "Billbee integration"),
                ("Configure.Save", "Save"),
                ("Configure.StoreScope", "Settings of"),
                ("Configure.StoreScope.All", "All stores"),
                ("Configure.Section.Licence", "Licence"),
                ("Configure.Section.Connection", "Connection"),
                ("Configure.Section.Export", "Order export"),
                ("Configure.Section.States", "Order states sent to Billbee"),
                ("Configure.Section.Payment", "Payment types"),
                ("Configure.Section.Inbound", "Order states from Billbee"),
                ("Configure.Section.Products", "Products and stock"),
                ("Configure.Section.Rest", "Billbee REST API"),
                ("Configure.Section.Log", "Log"),
                ("Configure.Section.Tools", "Tools"),
                ("Configure.LicenseStatus", "Licence status"),
                ("Configure.TrialPeriodEnd", "Trial ends"),
                ("Configure.ExtendTrial", "Extend trial"),
                ("Configure.LastRequest", "Billbee's last call"),
                ("Configure.GenerateKey", "Generate new key"),
                ("Configure.ValueStored", "A value is stored; leave empty to keep it."),
                ("Configure.PaymentMethod", "Payment method"),
                ("Configure.PaymentType", "Billbee payment type"),
                ("Configure.PaymentTypeAuto", "Automatic"),
                ("Configure.BillbeeState", "Billbee state"),
                ("Configure.StateAction", "Action"),
                ("Configure.TestRestConnection", "Test REST connection"),
                ("Configure.SelfTest", "Self-test of the shop API"),
                ("Configure.SelfTest.Running", "Testing..."),
                ("Configure.RestoreDefaultResources", "Restore default texts"),
                ("Configure.GetLogFile", "Download debug log file"),
                ("Configure.ClearLogFile", "Clear debug log file"),
                ("Configure.LogList", "Open the log"),
                ("Log.Title", "Billbee log"),
                ("Log.DeleteSelected", "Delete selected"),
                ("Log.ClearAll", "Clear all"),
                ("Log.ClearAll.Confirm", "Delete all log entries?"),
                ("Log.NoEntries", "No log entries"),
                ("Log.View", "View"),
                ("Log.Entry", "Log entry"),
                ("Log.BackToList", "Back to the log"),
                ("Preview.Title", "Billbee preview of order {0}"),
                ("Preview.Included", "Included in the export"),
                ("Preview.State", "Billbee state"),
                ("Preview.Json", "Data sent to Billbee"),
                ("OrderCard.Title", "Billbee"),
                ("OrderCard.Included", "Included in the export"),
                ("OrderCard.NotIncluded", "Not included in the export"),
                ("OrderCard.NoRecord", "Not sent to Billbee yet."),
                ("OrderCard.SyncState", "Sync state"),
                ("OrderCard.SyncState.Waiting", "Waiting for Billbee"),
                ("OrderCard.SyncState.Sent", "Sent"),
                ("OrderCard.SyncState.Acknowledged", "Acknowledged by Billbee"),
                ("OrderCard.TrackingPending", "pending lookup"),
                ("OrderCard.Preview", "Preview"),
                ("OrderCard.Resend", "Send again"),
                ("OrderCard.Log", "Log entries ({0})"));

            //names of the plugin's enumerations (localized enum lists and values)
            foreach (var (name, text) in new[]
            {
                (nameof(BillbeeOrderState.Ordered), "Ordered"),
                (nameof(BillbeeOrderState.Confirmed), "Confirmed"),
                (nameof(BillbeeOrderState.Paid), "Paid"),
                (nameof(BillbeeOrderState.Shipped), "Shipped"),
                (nameof(BillbeeOrderState.Complaint), "Complaint"),
                (nameof(BillbeeOrderState.Deleted), "Deleted"),
                (nameof(BillbeeOrderState.Completed), "Completed"),
                (nameof(BillbeeOrderState.Cancelled), "Cancelled"),
                (nameof(BillbeeOrderState.Archived), "Archived"),
                (nameof(BillbeeOrderState.Rated), "Rated"),
                (nameof(BillbeeOrderState.FirstReminder), "First reminder"),
                (nameof(BillbeeOrderState.SecondReminder), "Second reminder"),
                (nameof(BillbeeOrderState.Packed), "Packed"),
                (nameof(BillbeeOrderState.Offered), "Offered"),
                (nameof(BillbeeOrderState.PaymentReminder), "Payment reminder"),
                (nameof(BillbeeOrderState.InFulfillment), "In fulfillment"),
                (nameof(BillbeeOrderState.Return), "Return")
            })
                resources[EnumResourceName<BillbeeOrderState>(name)] = text;

            // Each enumeration gets its own loop, and every name comes from nameof, which ties
            // each key to a real member. A member left out of a list simply has no text installed.
            foreach (var (name, text) in new[]
            {
                (nameof(BillbeeStateAction.None), "No action"),
                (nameof(BillbeeStateAction.OrderNote), "Order note only"),
                (nameof(BillbeeStateAction.MarkAsPaid), "Mark as paid"),
                (nameof(BillbeeStateAction.MarkAsShipped), "Mark as shipped"),
                (nameof(BillbeeStateAction.MarkAsDelivered), "Mark as delivered"),
                (nameof(BillbeeStateAction.Cancel), "Cancel order")
            })
                resources[EnumResourceName<BillbeeStateAction>(name)] = text;

            // The enumeration's full type name goes into each key, so members with the same name
            // in different enumerations stay apart. IntegrationLogMode.None and
            // BillbeeStateAction.None become two different resources, "No action" and "None".
            foreach (var (name, text) in new[]
            {
                (nameof(IntegrationLogMode.None), "None"),
                (nameof(IntegrationLogMode.ErrorsOnly), "Errors only"),
                (nameof(IntegrationLogMode.ChangesAndErrors), "Changes and errors"),
                (nameof(IntegrationLogMode.All), "All requests")
            })
                resources[EnumResourceName<IntegrationLogMode>(name)] = text;

            foreach (var (name, text) in new[]
            {
                (nameof(BillbeeLogDirection.Inbound), "Inbound"),
                (nameof(BillbeeLogDirection.Outbound), "Outbound")
            })
                resources[EnumResourceName<BillbeeLogDirection>(name)] = text;

            // Since the names come from nameof, renaming or removing a member breaks compilation
            // here rather than leaving a resource under a stale name.
            foreach (var (name, text) in new[]
            {
                (nameof(BillbeeLogLevel.Information), "Information"),
                (nameof(BillbeeLogLevel.Warning), "Warning"),
                (nameof(BillbeeLogLevel.Error), "Error")
            })
                resources[EnumResourceName<BillbeeLogLevel>(name)] = text;

            // Keys carry the enumeration's FullName, so moving LicenseStatus to another namespace
            // changes every key below. The already installed texts then sit under the old names
            // until InstallAsync runs again.
            foreach (var (name, text) in new[]
            {
                (nameof(LicenseStatus.Unregistered), "Unregistered (trial)"),
                (nameof(LicenseStatus.Registered), "Registered"),
                (nameof(LicenseStatus.Expired), "Expired"),
                (nameof(LicenseStatus.BadProof), "Bad proof"),
                (nameof(LicenseStatus.BadSerialNumber), "Bad serial number"),
                (nameof(LicenseStatus.Development), "Development"),
                (nameof(LicenseStatus.ContactToSupport), "Contact support"),
                (nameof(LicenseStatus.TrialExpired), "Trial expired")
            })
                resources[EnumResourceName<LicenseStatus>(name)] = text;

            // Each call builds a new dictionary, and nothing is cached between InstallAsync and
            // GetPrefixes, so both always see the same current list.
            return resources;
        }

        /// <summary>
        /// Gets the resource name of an enumeration value as the localization service reads it
        /// </summary>
        /// <typeparam name="TEnum">Enumeration type</typeparam>
        /// <param name="name">Name of the value</param>
        /// <returns>Resource name</returns>
        private static string EnumResourceName<TEnum>(string name) where TEnum : struct, Enum
        {
            // FullName is namespace-qualified and uses '+' for a nested type. For example, member
            // Paid of an enumeration BillbeeOrderState in namespace N gives
            // "Enums.N.BillbeeOrderState.Paid".
            return $"Enums.{typeof(TEnum).FullName}.{name}";
        }

        /// <summary>
        /// Gets the name prefixes that remove the plugin's resources: the part of each name up to the end of the mask,
        /// or the whole name when it does not hold the mask
        /// </summary>
        /// <param name="mask">Mask of the plugin's resource names, e.g. "MelveVo.Plugin.Misc.BillbeeIntegration.*"</param>
        /// <returns>Prefixes</returns>
        private static IList<string> GetPrefixes(string mask)
        {
            // A null mask counts as empty, and TrimEnd drops every trailing '*'. For example,
            // "MelveVo.Plugin.Misc.BillbeeIntegration.*" becomes the stem
            // "MelveVo.Plugin.Misc.BillbeeIntegration.".
            var stem = (mask ?? string.Empty).TrimEnd('*');

            // The stem is searched anywhere in each key (ordinal, case-sensitive), and the key is
            // cut just after the first match. With the stem above,
            // "Plugins.MelveVo.Plugin.Misc.BillbeeIntegration.Admin.Configuration.Saved" gives
            // "Plugins.MelveVo.Plugin.Misc.BillbeeIntegration.". A key without the stem, such as
            // "plugin-disabled" or an Enums name whose FullName lacks it, stays whole. An empty
            // stem leaves every key whole. Distinct then folds the many keys sharing a cut into
            // one prefix.
            return GetResources().Keys
                .Select(name => !string.IsNullOrEmpty(stem) && name.IndexOf(stem, StringComparison.Ordinal) is var at && at >= 0
                    ? name[..(at + stem.Length)]
                    : name)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();
        }

        #endregion

        #region Methods

        /// <summary>
        /// Adds the plugin's resources or sets them back to their default values
        /// </summary>
        /// <returns>A task that represents the asynchronous operation</returns>
        public static async Task InstallAsync()
        {
            // The class is static and has no injection, so the service comes from the engine's
            // container. That container must be set up before this is called.
            var localizationService = EngineContext.Current.Resolve<ILocalizationService>();

            // Existing names get the default text written back, so every run, including the one
            // from UpdateAsync, overwrites any edited value of these names. No language id is
            // passed, so the service picks the languages.
            await localizationService.AddOrUpdateLocaleResourceAsync(GetResources());
        }

        /// <summary>
        /// Removes the plugin's resources
        /// </summary>
        /// <param name="mask">Mask of the plugin's resource names, e.g. "MelveVo.Plugin.Misc.BillbeeIntegration.*"</param>
        /// <returns>A task that represents the asynchronous operation</returns>
        public static async Task UnInstallAsync(string mask)
        {
            // Resolved the same way as in InstallAsync, from the engine's container.
            var localizationService = EngineContext.Current.Resolve<ILocalizationService>();

            // One delete runs per distinct prefix, and each removes every resource whose name
            // starts with that prefix. A cut prefix such as
            // "Plugins.MelveVo.Plugin.Misc.BillbeeIntegration." therefore also removes other
            // resources under it, and a whole name such as "plugin-disabled" removes any name that
            // begins with it.
            foreach (var prefix in GetPrefixes(mask))
                await localizationService.DeleteLocaleResourcesAsync(prefix);
        }

        /// <summary>
        /// Refreshes the plugin's resources; an older version first loses all of them, so renamed texts do not linger
        /// </summary>
        /// <param name="isOlderVersion">Whether the installed settings are of an older version</param>
        /// <returns>A task that represents the asynchronous operation</returns>
        public static async Task UpdateAsync(bool isOlderVersion)
        {
            // The mask is ResourceMask plus ".*". GetPrefixes trims the '*' and cuts each matching
            // key just after ResourceMask + ".", so the old names are removed as whole groups.
            if (isOlderVersion)
                await UnInstallAsync($"{BillbeeIntegrationDefaults.ResourceMask}.*");

            // Runs in both cases, so after an update every current key exists with its default
            // text. Without the older-version flag, names this file no longer lists stay
            // installed.
            await InstallAsync();
        }

        #endregion
    }
}
