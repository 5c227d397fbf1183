using System;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace MelveVo.Plugin.Misc.BillbeeIntegration.Api
{
    /// <summary>
    /// Answer of Billbee's REST API for one object. Billbee writes these models with PascalCase names.
    /// </summary>
    public class BillbeeApiResult<T>
    {
        [JsonProperty("Data")]
        public T Data { get; set; }

        [JsonProperty("ErrorMessage")]
        public string ErrorMessage { get; set; }
    }

    /// <summary>
    /// Answer of Billbee's REST API for a list.
    /// </summary>
    public class BillbeeApiPagedResult<T>
    {
        [JsonProperty("Data")]
        public List<T> Data { get; set; }

        [JsonProperty("ErrorMessage")]
        public string ErrorMessage { get; set; }
    }

    public class BillbeeShopAccount
    {
        /// <summary>
        /// Read as text, so a numeric id can stand in for a missing name.
        /// </summary>
        [JsonProperty("Id")]
        public string Id { get; set; }

        [JsonProperty("Name")]
        public string Name { get; set; }
    }

    /// <summary>
    /// The part of an order from ShippingInfos/ByOrderNumber that the tracking lookup reads.
    /// </summary>
    public class BillbeeRestOrder
    {
        [JsonProperty("ShippingIds")]
        public List<BillbeeRestShipment> ShippingIds { get; set; }
    }

    public class BillbeeRestShipment
    {
        /// <summary>
        /// The tracking number.
        /// </summary>
        [JsonProperty("ShippingId")]
        public string ShippingId { get; set; }

        [JsonProperty("Shipper")]
        public string Shipper { get; set; }

        [JsonProperty("Created")]
        public DateTime? Created { get; set; }

        [JsonProperty("TrackingUrl")]
        public string TrackingUrl { get; set; }

        /// <summary>
        /// 0 (or not given) is an outgoing shipment.
        /// </summary>
        [JsonProperty("ShipmentType")]
        public int? ShipmentType { get; set; }
    }

    /// <summary>
    /// Outcome of a tracking lookup; not a wire model. Success without a tracking number means Billbee
    /// knows no shipment yet.
    /// </summary>
    public class BillbeeTrackingLookupResult
    {
        public bool Success { get; set; }

        public string TrackingNumber { get; set; }

        public string Carrier { get; set; }

        public string TrackingUrl { get; set; }

        public string Error { get; set; }
    }
}
