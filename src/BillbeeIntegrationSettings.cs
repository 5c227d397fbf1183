/*
 * Holds the plugin's configuration as a nopCommerce ISettings object, with values grouped by
 * concern: connection credentials, order export options, order state codes, inbound state
 * handling, customer notifications, product and stock sync, REST credentials, logging and
 * licensing. Property initializers supply the values a fresh instance starts with, and properties
 * without one start at null, false or zero. The class has no behaviour of its own; other code
 * reads these properties to decide what the integration does.
 */
using Nop.Core.Configuration;

namespace MelveVo.Plugin.Misc.BillbeeIntegration;

public class BillbeeIntegrationSettings : ISettings
{
    public bool Enabled { get; set; } = true;
    public bool TestMode { get; set; }
    /// <summary>
    /// Has no initializer, so it is null until a value is assigned.
    /// </summary>
    public string SecretKey { get; set; }

    public string BasicAuthUserName { get; set; }
    public string BasicAuthPassword { get; set; }

    // Export
    public string ExportOrderStatusIds { get; set; } = "";
    public bool ExportUnpaidOrders { get; set; } = true;
    public bool ExportInCustomerCurrency { get; set; } = true;
    public bool AllStoresInOneConnection { get; set; }

    /// <summary>
    /// Nullable, so it can be left unset; a new instance starts with null.
    /// </summary>
    public DateTime? ExportFromDateUtc { get; set; }
    public bool SplitStreetAndHouseNumber { get; set; } = true;
    public bool ExportAdjustmentLines { get; set; } = true;
    public bool ExportCheckoutAttributesAsComment { get; set; } = true;
    public bool ExportCustomerVisibleNotes { get; set; }
    public string DeliverySourceCountryCode { get; set; }
    public string PaymentMethodMapping { get; set; }
    /// <summary>
    /// The default of 120 minutes equals two hours.
    /// </summary>
    public int StartDateOverlapMinutes { get; set; } = 120;
    public int MaxPageSize { get; set; } = BillbeeIntegrationDefaults.DefaultPageSize;

    // Status mapping
    public int StateForPending { get; set; } = 1;
    public int StateForProcessing { get; set; } = 2;
    public int StateForPaid { get; set; } = 3;
    public int StateForShipped { get; set; } = 4;
    public int StateForComplete { get; set; } = 7;
    public int StateForCancelled { get; set; } = 8;
    public int DefaultPaymentTypeId { get; set; } = BillbeeIntegrationDefaults.DefaultPaymentTypeId;

    // Inbound state writeback
    public bool ApplyOrderStates { get; set; } = true;
    /// <summary>
    /// Kept as a single string and empty by default.
    /// </summary>
    public string InboundStateActions { get; set; } = "";

    // Customer notifications
    public bool NotifyCustomerShipped { get; set; } = true;
    public bool NotifyCustomerDelivered { get; set; }
    public bool NotifyCustomerCancelled { get; set; }

    // Order Notes
    public bool AddOrderNotes { get; set; } = true;

    public bool AcknowledgeOrderNote { get; set; } = true;

    // Product push
    public bool ProductSyncEnabled { get; set; } = true;

    // Stock push
    public bool StockSyncEnabled { get; set; }
    /// <summary>
    /// Defaults to zero, because no initializer is given.
    /// </summary>
    public int StockWarehouseId { get; set; }

    // Combination export
    public bool ExportCombinationsAsProducts { get; set; } = true;

    // Product descriptions
    public bool ExportProductDescriptions { get; set; } = true;

    // REST API credentials (separate from the Orders HTTP-Basic credentials above).
    public string RestApiKey { get; set; }
    public string RestUserName { get; set; }
    public string RestApiPassword { get; set; }
    public bool UseRestTrackingLookup { get; set; }

    // Logging configuration.
    public MelveVo.Plugin.Misc.BillbeeIntegration.Domain.IntegrationLogMode LogMode { get; set; } = MelveVo.Plugin.Misc.BillbeeIntegration.Domain.IntegrationLogMode.ChangesAndErrors;
    public int LogRetentionDays { get; set; } = 30;

    // Show debug info section in Settings.
    public bool showDebugInfo { get; set; }

    // License
    public string SerialNumber { get; set; }
    /// <summary>
    /// Defaults to zero until a value is assigned.
    /// </summary>
    public int Version { get; set; }
}
