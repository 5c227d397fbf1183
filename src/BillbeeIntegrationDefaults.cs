using System;

namespace MelveVo.Plugin.Misc.BillbeeIntegration
{
    //defaults for the Billbee integration plugin
    public static class BillbeeIntegrationDefaults
    {
        //resource names should be prefixed with Admin
        public const string ResourcePrefix = "Admin.MelveVo.Plugin.Misc.BillbeeIntegration.";
        //plugin resource assembly filter
        public const string ResourceMask = "MelveVo.Plugin.Misc.BillbeeIntegration";
        //view path of the plugin views
        public const string ViewPath = "~/Plugins/MelveVo.BillbeeIntegration/Views/";
        //url of the buy page
        public const string BuyUrl = "https://www.plugin-vendor.example/nopbillbeeintegration";
        //url of the documentation page
        public const string DocumentationUrl = "https://www.plugin-vendor.example/documentation-nopbillbeeintegration";
        //route name of the endpoint Billbee calls
        public const string ApiRouteName = "MelveVo.Plugin.Misc.BillbeeIntegration.Api";
        //route template without any leading slash
        public const string ApiRoutePath = "Plugins/BillbeeIntegration/Api";
        //maximum accepted size of an API request body in characters (roughly 64 kilobytes)
        public const int MaxRequestBodyLength = 65536;
        //number of API records returned per page when the client requests no size
        public const int DefaultPageSize = 100;
        //hard ceiling for the API page size regardless of what the client or the configuration requests
        public const int MaxPageSizeLimit = 250;
        //first sync starts at now minus this amount when the start date is left empty
        public const int DefaultStartDateDays = 30;
        //length of the registration key (SecretKey) the plugin generates for new installations
        public const int SecretKeyLength = 32;
        //allowed characters of the registration key - letters and digits only; also the character pool the plugin generates new keys from
        public const string SecretKeyCharacters = "ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789";
        //regular expression the registration key must match
        public const string SecretKeyPattern = "^[A-Za-z0-9]{16,64}$";
        //user agent of the diagnostic connection test
        public const string SelfTestUserAgent = "MelveVo-BillbeeIntegration-SelfTest";
        //timeout in seconds of the diagnostic connection test
        public const int SelfTestTimeoutSeconds = 15;
        //delivery time profiles are taken from orders placed in this number of days
        public const int ShippingProfileDays = 180;
        //hard ceiling of orders analyzed for delivery time profiles so the configuration page stays fast on large stores
        public const int ShippingProfileMaxFromOrders = 100;
        //delivery time profile values are limited to this length
        public const int MaxShippingProfileLength = 100;
        //how many product images are gathered per product / combination
        public const int MaxProductImages = 10;
        //default mapping of all 17 Billbee shop order states to nop: first number = nop order status action, second = nop payment action
        public const string DefaultInboundStateActions = "1:0;2:0;3:2;4:3;5:1;6:1;7:1;8:5;9:0;10:0;11:1;12:1;13:1;14:0;15:1;16:1;17:1";
        //default export filter of nop order status ids
        public const string DefaultExportOrderStatusIds = "10,20,30,40";
        //default nop payment type id for payment methods without a specific mapping
        public const int DefaultPaymentTypeId = 22;
        //lock key prefix for inbound order updates - combined with the Billbee order id
        public const string OrderLockPrefix = "MelveVo.BillbeeIntegration.Order.";
        //lock key prefix for inbound product updates - combined with the Billbee product id
        public const string ProductLockPrefix = "MelveVo.BillbeeIntegration.Product.";
        //base address of the Billbee REST API including the version subpath
        public const string RestApiBaseUrl = "https://app.billbee.io/api/v1/";
        //default REST API key - empty so the shipping providers are hidden until the key is entered
        public const string DefaultRestApiKey = "";
        //user agent of outbound Billbee REST requests
        public const string UserAgent = "MelveVo-nopCommerce-BillbeeIntegration/1.00";
        //connection timeout in seconds for tracking number pushes during order updates
        public const int RestTimeoutInRequestSeconds = 8;
        //connection timeout in seconds for maintenance tasks
        public const int RestTimeoutSeconds = 30;
        //number of orders queried per REST request when looking up tracking numbers
        public const int TrackingLookupBatchSize = 50;
        //only shipped orders younger than this many hours are looked up for tracking numbers
        public const int TrackingLookupHours = 24;
        //system name of the background task
        public const string TaskType = "MelveVo.Plugin.Misc.BillbeeIntegration.BillbeeIntegrationTask";
        //display name of the background task
        public const string TaskName = "Billbee Integration (maintenance)";
        //runs every 15 minutes
        public const int TaskSeconds = 900;
        //hard ceiling of the RequestDetails/ResponseDetails columns so media attachments (base64) cannot bloat the log table
        public const int MaxLoggedDetailsLength = 20000;
        //prefix of all generic attributes the plugin uses
        public const string AttributePrefix = "MelveVo.BillbeeIntegration.";
        //generic attribute of the configuration page storing the last incoming Billbee request
        public const string LastRequestUtcAttribute = AttributePrefix + "LastRequestUtc";
        //generic attribute of the configuration page storing the action of the last incoming Billbee request
        public const string LastRequestActionAttribute = AttributePrefix + "LastRequestAction";
        //generic attribute (stored per nop order) hiding the Billbee widget block on the order details page
        public const string HideOrderBlockAttribute = AttributePrefix + "HideOrderBlock";
        //generic attribute (stored per nop order) hiding the whole Billbee integration log search box on the order details page
        public const string HideLogSearchBlockAttribute = AttributePrefix + "HideLogSearchBlock";
        //cache key of the last incoming Billbee request (formatted with the store id) - informational only
        public const string LastRequestCacheKey = AttributePrefix + "LastRequest.{0}";
        //cache key of recent failed authentication attempts (formatted with the client IP)
        public const string AuthFailureCacheKey = AttributePrefix + "AuthFailure.{0}";
        //rounding that occurred when adjusting the last order line - larger values are logged as warnings
        public const decimal RoundingWarningAmount = 0.10M;
        //how long one order's lock for inbound updates is held at most
        public static readonly TimeSpan LockTime = TimeSpan.FromMinutes(2);
        //minimum pause between two outgoing REST requests
        public static readonly TimeSpan MinRestRequestInterval = TimeSpan.FromMilliseconds(550);

        //names of the order parameters Billbee sends with AckOrder and SetOrderState
        public static class UrlParams
        {
            public const string OrderId = "OrderId";
            public const string StateId = "NewStateId";
            public const string StateName = "NewStateName";
            public const string StateIdOnly = "NewStateTypeId";
            public const string Comment = "Comment";
            public const string TrackingNumber = "TrackingCode";
            public const string Carrier = "ShippingCarrier";
            public const string TrackingUrl = "TrackingUrl";
        }

        //names of the product parameters Billbee sends with SetStock
        public static class Parameters
        {
            public const string ProductId = "ProductId";
            public const string StockValue = "AvailableStock";
        }

        //answers of SetStock
        public static class Messages
        {
            public const string Ok = "OK";
            public const string MissingParameter = "Billbee parameter ProductId is required.";
            public const string InvalidStockValue = "Billbee parameter AvailableStock is missing or not a number.";
            public const string ProductNotFound = "Billbee product was not found.";
            public const string StockLocked = "The product's stock is being changed by another request; try again.";
        }

        //log texts of SetStock; ProcessedSuffix also ends the texts of a changed stock ("3 -> 5 units")
        public static class StockResults
        {
            public const string IgnoredByManageInventoryMethod = "The product's stock is not managed; nothing changed.";
            public const string MissingProductAttributes = "The product manages stock by attributes, but the id names no attribute combination; nothing changed.";
            public const string MissingWarehouseRecord = "The product has no warehouse inventory record; nothing changed.";
            public const string ProcessedPrefix = "Stock unchanged at";
            public const string ProcessedSuffix = " units";
        }

        //locale resource keys
        public static class Locales
        {
            //stock quantity history message of a stock set by Billbee; {0} is the new quantity
            public const string StockHistory = ResourcePrefix + "StockHistory";
        }
    }
}
