/*
 * Provides the shared plumbing for the REST client: credential checks, per-account pacing, the GET
 * call with its timeout, rate-limit retries and logging, and error text extraction. Each request
 * first takes a send slot from a process-wide gate keyed by the credentials. The outcome goes into
 * a RestResponse, whose StatusCode is 0 for timeouts and transport failures. GetAsync writes
 * exactly one log entry per call, after any retries.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using MelveVo.Plugin.Misc.BillbeeIntegration.Api;
using MelveVo.Plugin.Misc.BillbeeIntegration.Domain;
using Newtonsoft.Json;
using Nop.Core.Domain.Orders;

namespace MelveVo.Plugin.Misc.BillbeeIntegration.Services;

/// <summary>
/// Calls the documented Billbee API.
/// </summary>
public partial class BillbeeRestClient
{
    /// <summary>
    /// The dictionary is static, so pacing is shared by every client instance in the process, with
    /// one gate per distinct key and user name pair.
    /// </summary>
    private static readonly ConcurrentDictionary<string, SendGate> _sendGates = new();

    private readonly HttpClient _httpClient;
    private readonly IBillbeeLogService _logService;

    /// <summary>
    /// Creates the client.
    /// </summary>
    public BillbeeRestClient(HttpClient httpClient, IBillbeeLogService logService)
    {
        // The client-wide timeout is disabled because GetAsync gives each request its own deadline
        // through a cancellation source.
        httpClient.Timeout = Timeout.InfiniteTimeSpan;
        httpClient.DefaultRequestHeaders.UserAgent.TryParseAdd(BillbeeIntegrationDefaults.UserAgent);
        _httpClient = httpClient;
        _logService = logService;
    }

    private class SendGate
    {
        public readonly object Sync = new();
        /// <summary>
        /// Holds the earliest UTC time the next request for this account may start. It is read and
        /// written only under Sync.
        /// </summary>
        public DateTime NextAllowed = DateTime.MinValue;
    }

    /// <summary>
    /// The outcome of a REST request.
    /// </summary>
    protected class RestResponse
    {
        public int StatusCode { get; set; }

        public string Body { get; set; }

        public string Error { get; set; }
    }

    /// <summary>
    /// Returns the normalized API key.
    /// </summary>
    protected static string GetApiKey(BillbeeIntegrationSettings settings)
    {
        return string.IsNullOrWhiteSpace(settings?.RestApiKey) ? string.Empty : settings.RestApiKey.Trim();
    }

    /// <summary>
    /// Reserves the next send slot for the configured account.
    /// </summary>
    protected static async Task WaitForSlotAsync(BillbeeIntegrationSettings settings)
    {
        var rawKey = GetApiKey(settings) + "|" + settings.RestUserName?.Trim();
        // Gates are keyed by a SHA-256 hex digest of the key and user name, so the raw key text is
        // not used as a dictionary key.
        var key = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(rawKey)));
        var gate = _sendGates.GetOrAdd(key, _ => new SendGate());

        TimeSpan wait;
        lock (gate.Sync)
        {
            var now = DateTime.UtcNow;
            var slot = gate.NextAllowed > now ? gate.NextAllowed : now;
            gate.NextAllowed = slot.Add(BillbeeIntegrationDefaults.MinRestRequestInterval);
            wait = slot - now;
        }

        // The delay runs outside the lock, so other callers can book their own slots in the
        // meantime.
        if (wait > TimeSpan.Zero)
        {
            await Task.Delay(wait);
        }
    }

    /// <summary>
    /// Performs a GET request and writes the request and response to the log.
    /// </summary>
    protected virtual async Task<RestResponse> GetAsync(BillbeeIntegrationSettings settings, int storeId, string logAction, string path, int timeoutSeconds, bool retryOnRateLimit, int orderId = 0)
    {
        var stopwatch = Stopwatch.StartNew();
        var response = new RestResponse();

        // With retries on, a 429 is retried after 1, 2 and 4 seconds, for at most four sends. Each
        // retry also books a new slot.
        var delays = retryOnRateLimit ? new[] { 1, 2, 4 } : Array.Empty<int>();
        var attempt = 0;
        while (true)
        {
            await WaitForSlotAsync(settings);

            using var request = new HttpRequestMessage(HttpMethod.Get, BillbeeIntegrationDefaults.RestApiBaseUrl + path);
            request.Headers.TryAddWithoutValidation(BillbeeApiClient.ApiKeyHeader, GetApiKey(settings));
            request.Headers.TryAddWithoutValidation(BillbeeApiClient.AuthorizationHeader,
                BillbeeKeyAuthenticator.BuildBasicAuth(settings.RestUserName?.Trim(), settings.RestApiPassword));
            request.Headers.TryAddWithoutValidation("Accept", "application/json");

            // The deadline covers both sending and reading the body. When it expires, the
            // OperationCanceledException handler reports status 0.
            using var cancellation = new CancellationTokenSource(TimeSpan.FromSeconds(timeoutSeconds));
            try
            {
                using var httpResponse = await _httpClient.SendAsync(request, cancellation.Token);
                response.StatusCode = (int)httpResponse.StatusCode;
                response.Body = await httpResponse.Content.ReadAsStringAsync(cancellation.Token);
                response.Error = httpResponse.IsSuccessStatusCode ? null
                    : $"HTTP {response.StatusCode}: {httpResponse.ReasonPhrase}";
            }
            catch (OperationCanceledException)
            {
                response.StatusCode = 0;
                response.Error = $"The request timed out after {timeoutSeconds} seconds";
            }
            catch (HttpRequestException ex)
            {
                response.StatusCode = 0;
                response.Error = ex.Message;
            }

            if (response.StatusCode != 429 || attempt >= delays.Length)
            {
                break;
            }

            await Task.Delay(TimeSpan.FromSeconds(delays[attempt]));
            attempt++;
        }
        stopwatch.Stop();

        // The pattern reads as 2xx or 404, so a 404 is logged as information rather than as a
        // warning.
        var logLevel = response.StatusCode is >= 200 and < 300 or 404
            ? BillbeeLogLevel.Information
            : BillbeeLogLevel.Warning;

        await _logService.LogAsync(settings, storeId, BillbeeLogDirection.Outbound, logAction, logLevel,
            response.Error ?? $"HTTP {response.StatusCode}",
            $"GET {BillbeeIntegrationDefaults.RestApiBaseUrl}{path}{Environment.NewLine}HTTP {response.StatusCode}",
            orderId: orderId, httpStatus: response.StatusCode, durationMs: (int)stopwatch.ElapsedMilliseconds, isChange: true);

        return response;
    }

    /// <summary>
    /// Reads the error from a failed response, adding the message from its body when there is one.
    /// </summary>
    protected static string GetError(RestResponse response)
    {
        if (!string.IsNullOrWhiteSpace(response.Body))
        {
            try
            {
                var parsed = JsonConvert.DeserializeObject<BillbeeApiResult<object>>(response.Body);
                if (!string.IsNullOrWhiteSpace(parsed?.ErrorMessage))
                {
                    // Example: "HTTP 400: Bad Request" plus "Invalid key" gives "HTTP 400: Bad
                    // Request: Invalid key". With a null Error, the leading ": " is trimmed away,
                    // leaving just "Invalid key".
                    return (response.Error + ": " + parsed.ErrorMessage).Trim(' ', ':');
                }
            }
            catch (JsonException)
            {
            }
        }

        // A body that is not JSON or has no ErrorMessage falls back to the plain status text.
        return response.Error;
    }

    /// <summary>
    /// Indicates whether the REST credentials are filled in.
    /// </summary>
    public static bool IsConfigured(BillbeeIntegrationSettings settings)
    {
        // All three values must be non-blank. The user name and password are checked untrimmed,
        // unlike the key.
        return !string.IsNullOrWhiteSpace(GetApiKey(settings))
            && !string.IsNullOrWhiteSpace(settings?.RestUserName)
            && !string.IsNullOrWhiteSpace(settings?.RestApiPassword);
    }
}
