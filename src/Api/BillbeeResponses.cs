/*
 * Declares the envelopes of the paged order and product answers. Each envelope pairs one
 * BillbeePaging block with its item list, and that list starts empty, so a reader can iterate it
 * without a null check.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace MelveVo.Plugin.Misc.BillbeeIntegration.Api
{
    /// <summary>
    /// Paging block of the GetOrders and GetProducts answers; note the camel case of "totalCount" and
    /// "totalPages".
    /// </summary>
    public class BillbeePaging
    {
        [JsonProperty("page")]
        public int Page { get; set; }

        [JsonProperty("totalCount")]
        public int TotalCount { get; set; }

        [JsonProperty("totalPages")]
        public int TotalPages { get; set; }
    }

    public class BillbeeOrdersResponse
    {
        /// <summary>
        /// Unlike the item lists, Paging has no initializer and stays null until it is set.
        /// </summary>
        [JsonProperty("paging")]
        public BillbeePaging Paging { get; set; }

        [JsonProperty("orders")]
        public List<BillbeeOrder> Orders { get; set; } = new List<BillbeeOrder>();
    }

    public class BillbeeProductsResponse
    {
        [JsonProperty("paging")]
        public BillbeePaging Paging { get; set; }

        [JsonProperty("products")]
        public List<BillbeeProduct> Products { get; set; } = new List<BillbeeProduct>();
    }
}
