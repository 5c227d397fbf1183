/*
 * Adds two read operations to the REST client: listing the shop accounts tied to the configured
 * credentials, and finding tracking data for a nop order. Both go through the shared GetAsync,
 * which paces, sends and logs each request. A non-2xx status becomes error text through GetError,
 * and a JSON parse failure becomes a "Serialization failed" message instead of an exception. The
 * shop lookup returns errors in a tuple with an empty list, while the tracking lookup returns them
 * on a result object and skips 404s.
 */
using MelveVo.Plugin.Misc.BillbeeIntegration.Api;
using Newtonsoft.Json;
using Nop.Core.Domain.Orders;

namespace MelveVo.Plugin.Misc.BillbeeIntegration.Services;

public partial class BillbeeRestClient
{
    /// <summary>
    /// Loads the shops bound to the key through the documented endpoint.
    /// </summary>
    public virtual async Task<(IList<BillbeeShopAccount> Items, string Error)> GetShopAccountsAsync(BillbeeIntegrationSettings settings, int storeId)
    {
        // Shop lookups always use the standard timeout and never retry on HTTP 429. The log entry
        // carries order Id 0.
        var response = await GetAsync(settings, storeId, "GetApiAccounts", "ShopAccounts", BillbeeIntegrationDefaults.RestTimeoutSeconds, false);

        if (response.StatusCode is < 200 or >= 300)
        {
            return (new List<BillbeeShopAccount>(), GetError(response));
        }

        try
        {
            var result = JsonConvert.DeserializeObject<BillbeeApiPagedResult<BillbeeShopAccount>>(response.Body);
            // A 2xx body can still carry an ErrorMessage, and that takes precedence over any Data.
            // The list is empty on every error path, so callers never get null.
            if (!string.IsNullOrWhiteSpace(result?.ErrorMessage))
            {
                return (new List<BillbeeShopAccount>(), result.ErrorMessage);
            }

            return (result?.Data ?? new List<BillbeeShopAccount>(), null);
        }
        catch (JsonException ex)
        {
            return (new List<BillbeeShopAccount>(), "Serialization failed: " + ex.Message);
        }
    }

    /// <summary>
    /// Looks up the tracking data Billbee holds for an order through the documented endpoint.
    /// The custom (storefront) number is tried first and the nop order Id after.
    /// </summary>
    /// <returns>The result; HTTP 404 (Billbee does not know the order) yields an empty success.</returns>
    public virtual async Task<BillbeeTrackingLookupResult> FindTrackingAsync(BillbeeIntegrationSettings settings, Order order, bool inRequest)
    {
        ArgumentNullException.ThrowIfNull(order);

        var timeout = inRequest ? BillbeeIntegrationDefaults.RestTimeoutInRequestSeconds : BillbeeIntegrationDefaults.RestTimeoutSeconds;

        // Example: a CustomOrderNumber of " 1042 " on order 1042 trims to "1042", which matches
        // the Id string, so only one request is made. A custom number "A-7" gives two candidates:
        // "A-7", then "1042".
        var candidates = new List<string>();
        if (!string.IsNullOrWhiteSpace(order.CustomOrderNumber))
        {
            candidates.Add(order.CustomOrderNumber.Trim());
        }
        var idCandidate = order.Id.ToString(System.Globalization.CultureInfo.InvariantCulture);
        if (!candidates.Contains(idCandidate))
        {
            candidates.Add(idCandidate);
        }

        foreach (var number in candidates)
        {
            // In-request lookups use the shorter timeout and skip the 429 back-off, so the caller
            // is not held through the retry delays.
            var response = await GetAsync(settings, order.StoreId, "FindTracking",
                "ShippingInfos/ByOrderNumber/" + Uri.EscapeDataString(number), timeout, retryOnRateLimit: !inRequest, order.Id);

            // A 404 or an empty Data moves on to the next candidate. Any other failure ends the
            // search at once, without trying the Id.
            if (response.StatusCode == 404)
            {
                continue;
            }

            if (response.StatusCode is < 200 or >= 300)
            {
                return new BillbeeTrackingLookupResult { Success = false, Error = GetError(response) };
            }

            BillbeeApiResult<BillbeeRestOrder> parsed;
            try
            {
                parsed = JsonConvert.DeserializeObject<BillbeeApiResult<BillbeeRestOrder>>(response.Body);
            }
            catch (JsonException ex)
            {
                return new BillbeeTrackingLookupResult { Success = false, Error = "Serialization failed: " + ex.Message };
            }

            if (parsed?.Data == null)
            {
                continue;
            }

            // Keeps entries whose ShipmentType reads as 0 and that have a ShippingId, taking the
            // newest Created first; a missing date sorts last. If none match, the result is still
            // a success with empty tracking fields.
            var shipment = (parsed.Data.ShippingIds ?? new List<BillbeeRestShipment>())
                .Where(item => item.ShipmentType.GetValueOrDefault() == 0 && !string.IsNullOrWhiteSpace(item.ShippingId))
                .OrderByDescending(item => item.Created ?? DateTime.MinValue)
                .FirstOrDefault();

            return new BillbeeTrackingLookupResult
            {
                Success = true,
                TrackingNumber = shipment?.ShippingId?.Trim(),
                Carrier = shipment?.Shipper,
                TrackingUrl = shipment?.TrackingUrl
            };
        }

        // Reached only when every candidate returned 404 or no Data.
        return new BillbeeTrackingLookupResult { Success = true };
    }
}
