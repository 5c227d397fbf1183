/*
 * Declares the JSON shape of one order as Newtonsoft.Json reads and writes it. The order carries
 * two addresses of one shared type, a list of product lines that may hold name/value options, and
 * a list of history comments. A JsonProperty attribute pins every JSON name, so renaming a C#
 * property keeps the wire format, while editing an attribute string changes it. None of these
 * types checks or converts its values.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace MelveVo.Plugin.Misc.BillbeeIntegration.Api
{
    /// <summary>
    /// Wire model for one order. Property names come from the JsonProperty attributes, not the C#
    /// names; Logger/BillbeeLogRedactor masks several of them by these names.
    /// </summary>
    public class BillbeeOrder
    {
        [JsonProperty("order_id")]
        public string OrderId { get; set; }

        [JsonProperty("order_number")]
        public string OrderNumber { get; set; }

        [JsonProperty("currency_code")]
        public string CurrencyCode { get; set; }

        [JsonProperty("delivery_source_country_code")]
        public string DeliverySourceCountryCode { get; set; }

        [JsonProperty("nick_name")]
        public string NickName { get; set; }

        /// <summary>
        /// Money and quantities are decimal, which Json.NET writes as JSON numbers, so an amount
        /// such as 4.90 stays exact instead of passing through a binary double.
        /// </summary>
        [JsonProperty("ship_cost")]
        public decimal ShipCost { get; set; }

        /// <summary>
        /// Both address properties start null. Unlike the two lists at the end of the class,
        /// nothing creates them, so a reader must check them before use.
        /// </summary>
        [JsonProperty("invoice_address")]
        public BillbeeAddress InvoiceAddress { get; set; }

        [JsonProperty("delivery_address")]
        public BillbeeAddress DeliveryAddress { get; set; }

        /// <summary>
        /// Dates are text already formatted as Billbee expects them (BillbeeMappingHelper.FormatDate).
        /// </summary>
        [JsonProperty("order_date")]
        public string OrderDate { get; set; }

        [JsonProperty("email")]
        public string Email { get; set; }

        [JsonProperty("phone1")]
        public string Phone1 { get; set; }

        [JsonProperty("pay_date")]
        public string PayDate { get; set; }

        [JsonProperty("ship_date")]
        public string ShipDate { get; set; }

        /// <summary>
        /// PaymentMethod and OrderStatusId are plain ints with no range check here. An order that
        /// never sets them holds 0.
        /// </summary>
        [JsonProperty("payment_method")]
        public int PaymentMethod { get; set; }

        [JsonProperty("order_status_id")]
        public int OrderStatusId { get; set; }

        /// <summary>
        /// The JSON name has no underscore between "shipping" and "profile", unlike the other
        /// multi-word names. The value is text even though the name calls it an id.
        /// </summary>
        [JsonProperty("shippingprofile_id")]
        public string ShippingProfileId { get; set; }

        [JsonProperty("vat_id")]
        public string VatId { get; set; }

        [JsonProperty("payment_transaction_id")]
        public string PaymentTransactionId { get; set; }

        /// <summary>
        /// Both lists start empty, so callers can add without a null check.
        /// </summary>
        [JsonProperty("order_products")]
        public List<BillbeeOrderProduct> OrderProducts { get; set; } = new List<BillbeeOrderProduct>();

        [JsonProperty("order_history")]
        public List<BillbeeOrderComment> OrderHistory { get; set; } = new List<BillbeeOrderComment>();
    }

    public class BillbeeAddress
    {
        [JsonProperty("firstname")]
        public string FirstName { get; set; }

        [JsonProperty("lastname")]
        public string LastName { get; set; }

        [JsonProperty("street")]
        public string Street { get; set; }

        [JsonProperty("housenumber")]
        public string HouseNumber { get; set; }

        [JsonProperty("address2")]
        public string Address2 { get; set; }

        [JsonProperty("postcode")]
        public string Postcode { get; set; }

        [JsonProperty("city")]
        public string City { get; set; }

        [JsonProperty("country_code")]
        public string CountryCode { get; set; }

        [JsonProperty("company")]
        public string Company { get; set; }

        [JsonProperty("state")]
        public string State { get; set; }
    }

    public class BillbeeOrderProduct
    {
        /// <summary>
        /// The id GetProducts gives the product (BillbeeProductBuilder.GetBillbeeProductId); empty on
        /// shipping, discount and adjustment lines.
        /// </summary>
        [JsonProperty("product_id")]
        public string ProductId { get; set; }

        [JsonProperty("name")]
        public string Name { get; set; }

        [JsonProperty("sku")]
        public string Sku { get; set; }

        /// <summary>
        /// Quantity is decimal, so a fractional amount passes through unchanged.
        /// </summary>
        [JsonProperty("quantity")]
        public decimal Quantity { get; set; }

        [JsonProperty("unit_price")]
        public decimal UnitPrice { get; set; }

        [JsonProperty("discount_percent")]
        public decimal DiscountPercent { get; set; }

        [JsonProperty("tax_rate")]
        public decimal TaxRate { get; set; }

        /// <summary>
        /// Options has no initializer, unlike the order's two lists, so it stays null until a
        /// caller assigns a list. Calling Add on it before that throws NullReferenceException.
        /// </summary>
        [JsonProperty("options")]
        public List<BillbeeOrderProductOption> Options { get; set; }
    }

    public class BillbeeOrderProductOption
    {
        [JsonProperty("name")]
        public string Name { get; set; }

        [JsonProperty("value")]
        public string Value { get; set; }
    }

    public class BillbeeOrderComment
    {
        /// <summary>
        /// DateAdded is text like the order's dates, so the serializer does no date conversion or
        /// time-zone handling on it.
        /// </summary>
        [JsonProperty("date_added")]
        public string DateAdded { get; set; }

        [JsonProperty("name")]
        public string Name { get; set; }

        [JsonProperty("comment")]
        public string Comment { get; set; }

        /// <summary>
        /// FromCustomer is false unless it is set.
        /// </summary>
        [JsonProperty("from_customer")]
        public bool FromCustomer { get; set; }
    }
}
