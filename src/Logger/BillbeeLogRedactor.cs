using System.Text.RegularExpressions;

namespace MelveVo.Plugin.Misc.BillbeeIntegration.Logger;

/// <summary>
/// Masks PII in Billbee HTTP log payloads before they are written to the log.
/// </summary>
public static class BillbeeLogRedactor
{
    /// <summary>
    /// Cap log payloads to limit accidental PII retention.
    /// </summary>
    public const int MaxLoggedLength = 64 * 1024;

    private static readonly Regex JsonEmail = new(
        @"(?<key>""email""\s*:\s*)""[^""]*""",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    private static readonly Regex JsonPhone1 = new(
        @"(?<key>""phone1""\s*:\s*)""[^""]*""",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>
    /// Property names considered PII in a Billbee order payload.
    /// </summary>
    private const string RedactedPropertyPattern =
        "email|phone1|firstname|lastname|street|housenumber|address2|postcode|city|company|nick_name|vat_id|comment";

    private static readonly Regex JsonRedactedProperty = new(
        @"""(?<key>" + RedactedPropertyPattern + @")""\s*:\s*(?:""(?:[^""\\]|\\.)*""|[^,\}\]]+)",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    public static string Redact(string? text)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return text;
        }

        var redacted = JsonEmail.Replace(text, match => $"{match.Groups["key"].Value}\"***\"");
        redacted = JsonPhone1.Replace(redacted, match => $"{match.Groups["key"].Value}\"***\"");
        redacted = JsonRedactedProperty.Replace(redacted, match => $"\"{match.Groups["key"].Value}\": \"***\"");

        return Truncate(redacted, MaxLoggedLength);
    }

    public static string Truncate(string? value, int maxLength)
    {
        if (string.IsNullOrEmpty(value) || value.Length <= maxLength)
        {
            return value!;
        }

        return value.Substring(0, maxLength) + $"\n… [truncated {value.Length - maxLength} chars]";
    }
}
