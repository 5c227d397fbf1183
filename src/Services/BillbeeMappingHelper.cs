using System.Globalization;
using System.Net;
using System.Text.RegularExpressions;
using MelveVo.Plugin.Misc.BillbeeIntegration.Domain;

namespace MelveVo.Plugin.Misc.BillbeeIntegration.Services;

/// <summary>
/// Billbee payment types, payment mapping parsing, street splitting,
/// html-to-text, attribute options parsing and date formatting.
/// </summary>
public static class BillbeeMappingHelper
{
    #region Fields

    /// <summary>
    /// Billbee payment type id used when no mapping and no configured default applies.
    /// </summary>
    private const int FallbackPaymentTypeId = 22;

    /// <summary>
    /// Billbee payment types (subset) with id.
    /// </summary>
    public static readonly IReadOnlyList<(int Id, string Name)> PaymentTypes = new List<(int Id, string Name)>
    {
        (1, "Unbekannt"),
        (2, "Kreditkarte"),
        (3, "Überweisung (Vorkasse)"),
        (4, "In Rechnung"),
        (6, "Amazon Payments"),
        (19, "Lastschrift"),
        (22, "Inkasso"),
        (23, "Sofortüberweisung"),
        (25, "Barzahlung"),
        (26, "Paypal"),
        (31, "Google Checkout"),
        (32, "Rebate"),
        (33, "Kreditkarte: Ogone"),
        (34, "Kreditkarte: Saferpay"),
        (35, "Kreditkarte: Payzone"),
        (37, "Kreditkarte: Datatrans"),
        (44, "Nachnahme"),
        (59, "PRG Biller"),
        (63, "iClear daybyday"),
        (67, "Gutschrift"),
        (73, "Affiliate-Programm"),
        (79, "Weltbild Rechnung"),
        (98, "Billbee Checkout"),
        (105, "Stripe"),
        (113, "NetCustoms Bezahlsystem"),
        (129, "Ogone Direct Debit"),
        (135, "eBay Collect and Remit"),
        (143, "Klarna Kauf auf Rechnung"),
    };

    /// <summary>
    /// Heuristic default mapping of known nopCommerce payment method system names to Billbee payment type ids.
    /// Evaluated in order, the first match wins.
    /// </summary>
    private static readonly (string[] Contains, int PaymentTypeId)[] DefaultPaymentMappings =
    {
        (new[] { "mollie.ideal" }, 3),
        (new[] { "mollie.banktransfer" }, 63),
        (new[] { "aplazame" }, 98),
        (new[] { "stripe" }, 105),
        (new[] { "payment.cashondelivery" }, 44),
        (new[] { "payone.invoice" }, 19),
        (new[] { "payment.ponto" }, 113),
        (new[] { "ogone" }, 129),
        (new[] { "klarna" }, 143),
        (new[] { "creditcard", "kreditkarte" }, 2),
        (new[] { "prgbiller", "prg.biller", "biller" }, 59),
        (new[] { "payone.directdebit", "payone.paypal" }, 26),
        (new[] { "sofort", "sofortueberweisung" }, 23),
        (new[] { "googlecheckout", "google.checkout" }, 31),
    };

    #endregion
    #region Methods (payment)

    /// <summary>
    /// Parses a payment method mapping string: active payment plugin system name => billbee payment type id.
    /// Format: <c>system name1 = id1; system name2 = id2</c>
    /// </summary>
    public static IDictionary<string, int> ParsePaymentMapping(string? value)
    {
        var result = new Dictionary<string, int>(StringComparer.InvariantCultureIgnoreCase);
        foreach (var item in (value ?? string.Empty).Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            var separator = item.LastIndexOf('=');
            if (separator <= 0)
            {
                continue;
            }

            var systemName = item[..separator].Trim();
            if (int.TryParse(item[(separator + 1)..].Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var typeId) && typeId > 0)
            {
                result[systemName] = typeId;
            }
        }

        return result;
    }

    /// <summary>
    /// Serializes payment method mapping pairs (system name, billbee payment type id).
    /// </summary>
    public static string SerializePaymentMapping(IEnumerable<(string SystemName, int PaymentTypeId)>? pairs)
    {
        return string.Join("; ", (pairs ?? Enumerable.Empty<(string SystemName, int PaymentTypeId)>())
            .Where(pair => !string.IsNullOrWhiteSpace(pair.SystemName) && pair.PaymentTypeId > 0)
            .Select(pair => $"{pair.SystemName.Trim()} = {pair.PaymentTypeId.ToString(CultureInfo.InvariantCulture)}"));
    }

    /// <summary>
    /// Heuristic default mapping of a payment method system name to a Billbee payment type id.
    /// </summary>
    public static int? GetDefaultPaymentTypeId(string systemName)
    {
        if (string.IsNullOrWhiteSpace(systemName))
        {
            return null;
        }

        var name = systemName.ToLowerInvariant();
        foreach (var (contains, paymentTypeId) in DefaultPaymentMappings)
        {
            if (contains.Any(part => name.Contains(part, StringComparison.Ordinal)))
            {
                return paymentTypeId;
            }
        }

        return null;
    }

    /// <summary>
    /// Returns the Billbee payment type id for a payment method system name: mapping first,
    /// then defaults, then the configured fallback id.
    /// </summary>
    public static int GetPaymentTypeId(string? systemName, BillbeeIntegrationSettings? settings)
    {
        if (!string.IsNullOrWhiteSpace(systemName))
        {
            var mapping = ParsePaymentMapping(settings?.PaymentMethodMapping);
            if (mapping.TryGetValue(systemName.Trim(), out var typeId))
            {
                return typeId;
            }

            var defaultTypeId = GetDefaultPaymentTypeId(systemName);
            if (defaultTypeId != null)
            {
                return defaultTypeId.Value;
            }
        }

        return settings?.DefaultPaymentTypeId > 0 ? settings.DefaultPaymentTypeId : FallbackPaymentTypeId;
    }

    /// <summary>
    /// Returns the billbee payment type name for an id.
    /// </summary>
    public static string GetPaymentTypeName(int typeId)
    {
        return PaymentTypes.FirstOrDefault(item => item.Id == typeId).Name ?? typeId.ToString(CultureInfo.InvariantCulture);
    }

    #endregion
    #region Methods (inbound state actions)

    /// <summary>
    /// Parses inbound state actions: order state id => action. Format: <c>state:action;state:action</c>
    /// </summary>
    public static IDictionary<int, BillbeeStateAction> ParseStateActions(string? value)
    {
        var result = ParseStateActionsCore(string.Empty);
        foreach (var (stateId, action) in ParseStateActionsCore(value))
        {
            result[stateId] = action;
        }

        return result;
    }

    /// <summary>
    /// Serializes state action pairs (order state id, action id).
    /// </summary>
    public static string SerializeStateActions(IEnumerable<(int StateId, int ActionId)>? pairs)
    {
        return string.Join(";", (pairs ?? Enumerable.Empty<(int StateId, int ActionId)>())
            .Where(pair => Enum.IsDefined(typeof(BillbeeOrderState), pair.StateId) && Enum.IsDefined(typeof(BillbeeStateAction), pair.ActionId))
            .OrderBy(pair => pair.StateId)
            .Select(pair => pair.StateId.ToString(CultureInfo.InvariantCulture) + ":" + pair.ActionId.ToString(CultureInfo.InvariantCulture)));
    }

    /// <summary>
    /// Returns the configured inbound action for an order state, <see cref="BillbeeStateAction.None"/> when unmapped.
    /// </summary>
    public static BillbeeStateAction GetStateAction(int stateId, BillbeeIntegrationSettings? settings)
    {
        var mapping = ParseStateActions(settings?.InboundStateActions);
        return mapping.TryGetValue(stateId, out var action) ? action : BillbeeStateAction.None;
    }

    #endregion
    #region Methods (utilities)

    private static IDictionary<int, BillbeeStateAction> ParseStateActionsCore(string? value)
    {
        var result = new Dictionary<int, BillbeeStateAction>();
        foreach (var item in (value ?? string.Empty).Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            var parts = item.Split(':', StringSplitOptions.TrimEntries);
            if (parts.Length != 2 ||
                !int.TryParse(parts[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out var stateId) ||
                !int.TryParse(parts[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out var actionId) ||
                !Enum.IsDefined(typeof(BillbeeStateAction), actionId))
            {
                continue;
            }

            result[stateId] = (BillbeeStateAction)actionId;
        }

        return result;
    }

    private static readonly Regex StreetSplitLeadingNumber = new(@"^(?<number>[\d\-/.ºª]+\w[^\s]+)\s+(?<street>.+)$", RegexOptions.Compiled);
    private static readonly Regex StreetSplitTrailingNumber = new(@"^(?<street>.+?)\s+(?<number>\d+\s*[a-zA-Z]?\s*[-/]?\s*[a-zA-Z]?)$", RegexOptions.Compiled);

    /// <summary>
    /// Splits "Street 12a" into street and house number (Billbee requires the house number as separate field).
    /// </summary>
    public static (string Street, string HouseNumber) SplitStreet(string? address1)
    {
        var value = address1?.Trim() ?? string.Empty;
        if (value.Length == 0)
        {
            return (string.Empty, string.Empty);
        }

        var match = StreetSplitLeadingNumber.Match(value);
        if (match.Success)
        {
            return (match.Groups["street"].Value.Trim(), match.Groups["number"].Value.Trim());
        }

        match = StreetSplitTrailingNumber.Match(value);
        if (match.Success)
        {
            return (match.Groups["street"].Value.Trim(), match.Groups["number"].Value.Trim());
        }

        return (value, string.Empty);
    }

    private static readonly Regex HtmlLineBreak = new(@"<\s*br\s*/?\s*>", RegexOptions.IgnoreCase | RegexOptions.Compiled);
    private static readonly Regex HtmlTag = new(@"<[^>]+>", RegexOptions.Compiled);

    /// <summary>
    /// Converts HTML (e.g. nopCommerce attribute descriptions) to plain text.
    /// </summary>
    public static string ToPlainText(string? html)
    {
        if (string.IsNullOrWhiteSpace(html))
        {
            return string.Empty;
        }

        var value = HtmlLineBreak.Replace(html, "\n");
        value = HtmlTag.Replace(value, string.Empty);
        return WebUtility.HtmlDecode(value).Trim();
    }

    /// <summary>
    /// Parses attribute option lines (<c>Name: value</c> separated by line breaks) into Billbee key value pairs.
    /// </summary>
    public static List<(string Key, string Value)> ParseOptions(string? attributeDescription)
    {
        var result = new List<(string Key, string Value)>();
        if (string.IsNullOrWhiteSpace(attributeDescription))
        {
            return result;
        }

        foreach (var line in HtmlLineBreak.Split(attributeDescription))
        {
            var plain = ToPlainText(line);
            if (string.IsNullOrWhiteSpace(plain))
            {
                continue;
            }

            var separator = plain.IndexOf(": ", StringComparison.Ordinal);
            if (separator > 0)
            {
                result.Add((plain[..separator].Trim(), plain[(separator + 2)..].Trim()));
            }
            else
            {
                result.Add((plain, string.Empty));
            }
        }

        return result;
    }

    private static readonly Regex TimeZoneOffset = new(@"([+-]\d{2}):(\d{2})$", RegexOptions.Compiled);
    private static readonly string[] InboundDateFormats =
    {
        "yyyy-MM-dd HH:mm:ss.fffffff zzz",
        "yyyy-MM-dd HH:mm:ss.fffffff",
        "yyyy-MM-dd HH:mm:ss",
        "yyyy-MM-ddTHH:mm:ss",
    };

    /// <summary>
    /// Formats a date as Billbee expects it: <c>yyyy-MM-dd HH:mm:ss.ffffff +00:00</c>.
    /// </summary>
    public static string? FormatDate(DateTime? utcDate)
    {
        if (!utcDate.HasValue)
        {
            return null;
        }

        return DateTime.SpecifyKind(utcDate.Value, DateTimeKind.Utc).ToString("yyyy-MM-dd HH:mm:ss.ffffff", CultureInfo.InvariantCulture) + " +00:00";
    }

    /// <summary>
    /// Parses a Billbee date string (or Unix timestamp) to utc.
    /// </summary>
    public static bool TryParseUtcDate(string? value, out DateTime utcDate)
    {
        utcDate = default;
        if (string.IsNullOrWhiteSpace(value))
        {
            return false;
        }

        var text = value.Trim();
        if (DateTime.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out utcDate))
        {
            return true;
        }

        var normalized = TimeZoneOffset.Replace(text, "$1$2");
        if (!normalized.Equals(text, StringComparison.Ordinal) && DateTime.TryParse(normalized, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out utcDate))
        {
            return true;
        }

        if (DateTime.TryParseExact(text, InboundDateFormats, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out utcDate))
        {
            return true;
        }

        if (text.Length >= 9 && text.Length <= 11 && long.TryParse(text, NumberStyles.None, CultureInfo.InvariantCulture, out var unixSeconds))
        {
            utcDate = DateTimeOffset.FromUnixTimeSeconds(unixSeconds).UtcDateTime;
            return true;
        }

        utcDate = default;
        return false;
    }

    /// <summary>
    /// Rounds to 2 decimals.
    /// </summary>
    public static decimal Round(decimal value)
    {
        return Math.Round(value, 2, MidpointRounding.AwayFromZero);
    }

    /// <summary>
    /// Parses a (possibly localized) decimal value.
    /// </summary>
    public static bool TryParseDecimal(string? value, out decimal result)
    {
        result = default;
        if (string.IsNullOrWhiteSpace(value))
        {
            return false;
        }

        var text = value.Trim();

        // "1.234,56" (de) or "1,234.56" (en) or "1234,56"
        var commaIndex = text.LastIndexOf(',');
        var dotIndex = text.LastIndexOf('.');
        if (commaIndex >= 0 && dotIndex >= 0)
        {
            text = commaIndex > dotIndex
                ? text.Replace(".", string.Empty).Replace(',', '.')
                : text.Replace(",", string.Empty);
        }
        else if (commaIndex >= 0)
        {
            text = text.Replace(',', '.');
        }

        return decimal.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out result);
    }

    #endregion
}
