/*
 * Plain data classes for the product, image and shipping-profile payloads, serialized with
 * Newtonsoft.Json. The JsonProperty attributes fix the wire keys regardless of the C# property
 * names, so renaming a property is safe but editing an attribute string changes the payload. The
 * keys are not uniformly cased: most are lowercase, but some are camel or Pascal case.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace MelveVo.Plugin.Misc.BillbeeIntegration.Api
{
    public class BillbeeProduct
    {
        [JsonProperty("id")]
        public string Id { get; set; }

        [JsonProperty("title")]
        public string Title { get; set; }

        [JsonProperty("shortdescription")]
        public string ShortDescription { get; set; }

        [JsonProperty("description")]
        public string Description { get; set; }

        [JsonProperty("sku")]
        public string Sku { get; set; }

        [JsonProperty("ean")]
        public string Ean { get; set; }

        [JsonProperty("price")]
        public decimal Price { get; set; }

        [JsonProperty("vat_rate")]
        public decimal VatRate { get; set; }

        /// <summary>
        /// Quantity and the size fields are nullable, so an unknown value stays null instead of
        /// reading as 0, unlike Price and VatRate.
        /// </summary>
        [JsonProperty("quantity")]
        public decimal? Quantity { get; set; }

        [JsonProperty("weight")]
        public decimal? Weight { get; set; }

        [JsonProperty("lengthcm")]
        public decimal? LengthCm { get; set; }

        [JsonProperty("widthcm")]
        public decimal? WidthCm { get; set; }

        [JsonProperty("heightcm")]
        public decimal? HeightCm { get; set; }

        [JsonProperty("manufacturer")]
        public string Manufacturer { get; set; }

        [JsonProperty("isdigital")]
        public bool IsDigital { get; set; }

        /// <summary>
        /// There is no initializer, so this is null until assigned and readers must check before
        /// enumerating.
        /// </summary>
        [JsonProperty("customfields")]
        public Dictionary<string, string> CustomFields { get; set; }

        /// <summary>
        /// Starts as an empty list, so callers can add images directly without a null check.
        /// </summary>
        [JsonProperty("images")]
        public List<BillbeeProductImage> Images { get; set; } = new List<BillbeeProductImage>();
    }

    public class BillbeeProductImage
    {
        [JsonProperty("url")]
        public string Url { get; set; }

        /// <summary>
        /// Camel case here and Pascal case on Position below differ from the lowercase keys above;
        /// keep them exactly as written.
        /// </summary>
        [JsonProperty("isDefault")]
        public bool IsDefault { get; set; }

        [JsonProperty("Position")]
        public int Position { get; set; }
    }

    public class BillbeeShippingProfile
    {
        [JsonProperty("Id")]
        public string Id { get; set; }

        [JsonProperty("Name")]
        public string Name { get; set; }
    }

    /// <summary>
    /// Has no JsonProperty attributes, so any serialization uses the property names as they stand.
    /// </summary>
    public class BillbeeProductRow
    {
        public int ProductId { get; set; }
        public int CombinationId { get; set; }
    }
}
