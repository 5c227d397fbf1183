/*
 * Holds the admin settings form for an integration plugin. Each setting is a bindable property
 * with a localized display label, and most are paired with a bool flag of the same stem ending in
 * _OverrideForStore. The Available* lists carry the option items for settings picked from a list.
 * ActiveStoreScopeConfiguration and the override flags follow the nopCommerce multi-store pattern,
 * where a value is either shared by all stores or kept for one store. The constructor sets every
 * collection to an empty list, so the model can be bound or rendered before anything fills them.
 */
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Rendering;
using Nop.Web.Framework;
using Nop.Web.Framework.Mvc;
using Nop.Web.Framework.Mvc.ModelBinding;
using Nop.Web.Framework.Models;
using System.ComponentModel.DataAnnotations;

namespace MelveVo.Plugin.Misc.BillbeeIntegration.Models
{
    /// <summary>
    /// Because it is a record deriving from BaseNopModel, two instances compare by their property
    /// values rather than by reference, and copies can be made with a with expression.
    /// </summary>
    public record ConfigurationModel : BaseNopModel
    {
        public ConfigurationModel()
        {
            // Each collection expression targeting IList<T> yields a new, empty, writable List<T>
            // rather than null; SelectedOrderStatusIds, for example, has Count 0 until statuses
            // are chosen.
            SelectedOrderStatusIds = [];
            AvailableOrderStatuses = [];
            AvailableBillbeeStates = [];
            PaymentMappings = [];
            AvailablePaymentTypes = [];
            AvailableDefaultPaymentTypes = [];
            StateActions = [];
            AvailableStateActions = [];
            AvailableWarehouses = [];
            AvailableLogModes = [];
        }

        /// <summary>
        /// In the nopCommerce convention, 0 stands for the scope shared by all stores, and each
        /// _OverrideForStore flag records whether its paired value is kept for the chosen store
        /// instead.
        /// </summary>
        public int ActiveStoreScopeConfiguration { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.BillbeeIntegration.Fields.Enabled")]
        public bool Enabled { get; set; }
        /// <summary>
        /// Override flags carry no label of their own. Here the flag stem matches the setting's
        /// property name, but that is not true everywhere in this model.
        /// </summary>
        public bool Enabled_OverrideForStore { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.BillbeeIntegration.Fields.TestMode")]
        public bool TestMode { get; set; }
        public bool TestMode_OverrideForStore { get; set; }

        /// <summary>
        /// Unlike most settings around it, this has no _OverrideForStore companion.
        /// </summary>
        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.BillbeeIntegration.Fields.EndpointUrl")]
        public string EndpointUrl { get; set; }

        /// <summary>
        /// NoTrim stops the nopCommerce model binder from trimming this value, so a secret with
        /// leading or trailing spaces is kept exactly as typed.
        /// </summary>
        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.BillbeeIntegration.Fields.SecretKey"), NoTrim]
        public string SecretKey { get; set; }
        public bool SecretKey_OverrideForStore { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.BillbeeIntegration.Fields.BasicAuthUserName")]
        public string BasicAuthUserName { get; set; }
        public bool BasicAuthUserName_OverrideForStore { get; set; }

        /// <summary>
        /// DataType.Password renders this as a password input and NoTrim keeps it untrimmed.
        /// HasBasicAuthPassword beside it is a plain bool with no label or override flag, kept
        /// apart from the password text itself.
        /// </summary>
        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.BillbeeIntegration.Fields.BasicAuthPassword"), DataType(DataType.Password), NoTrim]
        public string BasicAuthPassword { get; set; }
        public bool BasicAuthPassword_OverrideForStore { get; set; }
        public bool HasBasicAuthPassword { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.BillbeeIntegration.Fields.AllStoresInOneConnection")]
        public bool AllStoresInOneConnection { get; set; }
        public bool AllStoresInOneConnection_OverrideForStore { get; set; }

        public string? LastRequest { get; set; }

        /// <summary>
        /// UIHint selects the DateTimeNullable editor template, so the field may be left empty and
        /// then binds as null.
        /// </summary>
        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.BillbeeIntegration.Fields.ExportFromDateUtc"), UIHint("DateTimeNullable")]
        public DateTime? ExportFromDateUtc { get; set; }
        public bool ExportFromDateUtc_OverrideForStore { get; set; }

        /// <summary>
        /// The chosen ids bind here, but the matching override flag is named after the resource
        /// key, ExportOrderStatusIds_OverrideForStore, not after this property.
        /// </summary>
        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.BillbeeIntegration.Fields.ExportOrderStatusIds")]
        public IList<int> SelectedOrderStatusIds { get; set; }
        public bool ExportOrderStatusIds_OverrideForStore { get; set; }

        /// <summary>
        /// Option items, each with display text and a string value, listed for the order status
        /// choice.
        /// </summary>
        public IList<SelectListItem> AvailableOrderStatuses { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.BillbeeIntegration.Fields.ExportUnpaidOrders")]
        public bool ExportUnpaidOrders { get; set; }
        public bool ExportUnpaidOrders_OverrideForStore { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.BillbeeIntegration.Fields.ExportInCustomerCurrency")]
        public bool ExportInCustomerCurrency { get; set; }
        public bool ExportInCustomerCurrency_OverrideForStore { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.BillbeeIntegration.Fields.SplitStreetAndHouseNumber")]
        public bool SplitStreetAndHouseNumber { get; set; }
        public bool SplitStreetAndHouseNumber_OverrideForStore { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.BillbeeIntegration.Fields.ExportAdjustmentLines")]
        public bool ExportAdjustmentLines { get; set; }
        public bool ExportAdjustmentLines_OverrideForStore { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.BillbeeIntegration.Fields.ExportCheckoutAttributesAsComment")]
        public bool ExportCheckoutAttributesAsComment { get; set; }
        public bool ExportCheckoutAttributesAsComment_OverrideForStore { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.BillbeeIntegration.Fields.ExportCustomerVisibleNotes")]
        public bool ExportCustomerVisibleNotes { get; set; }
        public bool ExportCustomerVisibleNotes_OverrideForStore { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.BillbeeIntegration.Fields.DeliverySourceCountryCode")]
        public string? DeliverySourceCountryCode { get; set; }
        public bool DeliverySourceCountryCode_OverrideForStore { get; set; }

        /// <summary>
        /// No range or validation attribute is present, so the model itself accepts zero or
        /// negative minutes; any limit lies outside this type.
        /// </summary>
        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.BillbeeIntegration.Fields.StartDateOverlapMinutes")]
        public int StartDateOverlapMinutes { get; set; }
        public bool StartDateOverlapMinutes_OverrideForStore { get; set; }

        /// <summary>
        /// Also a bare int with no range attribute, so a page size of 0 or less passes binding
        /// unchanged.
        /// </summary>
        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.BillbeeIntegration.Fields.MaxPageSize")]
        public int MaxPageSize { get; set; }
        public bool MaxPageSize_OverrideForStore { get; set; }

        /// <summary>
        /// Each of the six StateFor* ints holds one chosen value, with its options listed in
        /// AvailableBillbeeStates below. As ints, they stay 0 when a form leaves them out.
        /// </summary>
        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.BillbeeIntegration.Fields.StateForPending")]
        public int StateForPending { get; set; }
        public bool StateForPending_OverrideForStore { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.BillbeeIntegration.Fields.StateForProcessing")]
        public int StateForProcessing { get; set; }
        public bool StateForProcessing_OverrideForStore { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.BillbeeIntegration.Fields.StateForPaid")]
        public int StateForPaid { get; set; }
        public bool StateForPaid_OverrideForStore { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.BillbeeIntegration.Fields.StateForShipped")]
        public int StateForShipped { get; set; }
        public bool StateForShipped_OverrideForStore { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.BillbeeIntegration.Fields.StateForComplete")]
        public int StateForComplete { get; set; }
        public bool StateForComplete_OverrideForStore { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.BillbeeIntegration.Fields.StateForCancelled")]
        public int StateForCancelled { get; set; }
        public bool StateForCancelled_OverrideForStore { get; set; }

        public IList<SelectListItem> AvailableBillbeeStates { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.BillbeeIntegration.Fields.PaymentMethodMapping")]
        public IList<PaymentMappingModel> PaymentMappings { get; set; }
        public bool PaymentMethodMapping_OverrideForStore { get; set; }

        public IList<SelectListItem> AvailablePaymentTypes { get; set; }

        /// <summary>
        /// A single int choice whose option items sit in AvailableDefaultPaymentTypes, a list
        /// separate from AvailablePaymentTypes above.
        /// </summary>
        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.BillbeeIntegration.Fields.DefaultPaymentTypeId")]
        public int DefaultPaymentTypeId { get; set; }
        public bool DefaultPaymentTypeId_OverrideForStore { get; set; }

        public IList<SelectListItem> AvailableDefaultPaymentTypes { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.BillbeeIntegration.Fields.ApplyOrderStates")]
        public bool ApplyOrderStates { get; set; }
        public bool ApplyOrderStates_OverrideForStore { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.BillbeeIntegration.Fields.InboundStateActions")]
        public IList<StateActionModel> StateActions { get; set; }
        public bool InboundStateActions_OverrideForStore { get; set; }

        public IList<SelectListItem> AvailableStateActions { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.BillbeeIntegration.Fields.NotifyCustomerShipped")]
        public bool NotifyCustomerShipped { get; set; }
        public bool NotifyCustomerShipped_OverrideForStore { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.BillbeeIntegration.Fields.NotifyCustomerDelivered")]
        public bool NotifyCustomerDelivered { get; set; }
        public bool NotifyCustomerDelivered_OverrideForStore { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.BillbeeIntegration.Fields.NotifyCustomerCancelled")]
        public bool NotifyCustomerCancelled { get; set; }
        public bool NotifyCustomerCancelled_OverrideForStore { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.BillbeeIntegration.Fields.AddOrderNotes")]
        public bool AddOrderNotes { get; set; }
        public bool AddOrderNotes_OverrideForStore { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.BillbeeIntegration.Fields.AcknowledgeOrderNote")]
        public bool AcknowledgeOrderNote { get; set; }
        public bool AcknowledgeOrderNote_OverrideForStore { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.BillbeeIntegration.Fields.ProductSyncEnabled")]
        public bool ProductSyncEnabled { get; set; }
        public bool ProductSyncEnabled_OverrideForStore { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.BillbeeIntegration.Fields.ExportCombinationsAsProducts")]
        public bool ExportCombinationsAsProducts { get; set; }
        public bool ExportCombinationsAsProducts_OverrideForStore { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.BillbeeIntegration.Fields.ExportProductDescriptions")]
        public bool ExportProductDescriptions { get; set; }
        public bool ExportProductDescriptions_OverrideForStore { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.BillbeeIntegration.Fields.StockSyncEnabled")]
        public bool StockSyncEnabled { get; set; }
        public bool StockSyncEnabled_OverrideForStore { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.BillbeeIntegration.Fields.StockWarehouseId")]
        public int StockWarehouseId { get; set; }
        public bool StockWarehouseId_OverrideForStore { get; set; }

        public IList<SelectListItem> AvailableWarehouses { get; set; }

        /// <summary>
        /// Like the Basic Auth password, this is kept untrimmed and shown as a password input.
        /// HasRestApiKey is a separate bool with no label or override flag.
        /// </summary>
        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.BillbeeIntegration.Fields.RestApiKey"), DataType(DataType.Password), NoTrim]
        public string RestApiKey { get; set; }
        public bool RestApiKey_OverrideForStore { get; set; }
        public bool HasRestApiKey { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.BillbeeIntegration.Fields.RestUserName")]
        public string RestUserName { get; set; }
        public bool RestUserName_OverrideForStore { get; set; }

        /// <summary>
        /// Same handling as RestApiKey: no trimming, a password input, and presence held apart in
        /// HasRestApiPassword.
        /// </summary>
        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.BillbeeIntegration.Fields.RestApiPassword"), DataType(DataType.Password), NoTrim]
        public string RestApiPassword { get; set; }
        public bool RestApiPassword_OverrideForStore { get; set; }
        public bool HasRestApiPassword { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.BillbeeIntegration.Fields.UseRestTrackingLookup")]
        public bool UseRestTrackingLookup { get; set; }
        public bool UseRestTrackingLookup_OverrideForStore { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.BillbeeIntegration.Fields.LogModeId")]
        public int LogModeId { get; set; }
        public bool LogModeId_OverrideForStore { get; set; }

        public IList<SelectListItem> AvailableLogModes { get; set; }

        /// <summary>
        /// This and every property after it have no _OverrideForStore companion.
        /// </summary>
        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.BillbeeIntegration.Fields.LogRetentionDays")]
        public int LogRetentionDays { get; set; }

        /// <summary>
        /// The lower-case name is used as written, and its resource key repeats it as
        /// Fields.showDebugInfo. Because the key is a plain string, renaming the property alone
        /// leaves the key unchanged.
        /// </summary>
        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.BillbeeIntegration.Fields.showDebugInfo")]
        public bool showDebugInfo { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.BillbeeIntegration.Fields.SerialNumber")]
        public string SerialNumber { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.BillbeeIntegration.Fields.StoreUrl")]
        public string StoreUrl { get; set; }

        public LicenseStatus LicenseStatus { get; set; }

        /// <summary>
        /// Kept as a nullable string rather than a DateTime, so the model holds the text as given,
        /// applies no date parsing, and allows null.
        /// </summary>
        public string? TrialPeriodEnd { get; set; }
    }
}
