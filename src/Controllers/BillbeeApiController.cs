/*
 * Serves one inbound HTTP endpoint for Billbee requests. Index authenticates the caller in two
 * steps: first an API key taken from the query string or the form, then a Basic Authorization
 * header. It then checks the license status, the enabled setting and the body size, resolves the
 * action, and hands it to the shop API service together with a lookup delegate that prefers form
 * values over query values. Each handled request goes into the Billbee log with a dump of its
 * query and form, in which the API key is masked. Failed authentications per IP and successful
 * contacts per store are each recorded at most once per cache window, guarded by boolean flags in
 * the static cache.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using MelveVo.Plugin.Misc.BillbeeIntegration.Api;
using MelveVo.Plugin.Misc.BillbeeIntegration.Domain;
using MelveVo.Plugin.Misc.BillbeeIntegration.Logger;
using MelveVo.Plugin.Misc.BillbeeIntegration.Services;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.AspNetCore.Mvc;
using Nop.Core;
using Nop.Core.Caching;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Stores;
using Nop.Services.Common;
using Nop.Services.Configuration;
using Nop.Services.Helpers;
using Nop.Services.Logging;
using Nop.Web.Framework.Controllers;

namespace MelveVo.Plugin.Misc.BillbeeIntegration.Controllers;

[IgnoreAntiforgeryToken]
public partial class BillbeeApiController : BasePluginController
{
    /// <summary>
    /// A single body cap serves both the Content-Length checks and the form parser limits set in
    /// TryReadFormAsync.
    /// </summary>
    private const long MaxRequestBodyBytes = BillbeeIntegrationDefaults.MaxRequestBodyLength;
    /// <summary>
    /// Cache lifetime in minutes of the per-IP flag that suppresses repeated warning entries for
    /// failed authentication.
    /// </summary>
    private const int AuthFailureLogCacheMinutes = 1;
    /// <summary>
    /// Cache lifetime in minutes of the per-store flag that limits how often the last-request
    /// attributes are rewritten.
    /// </summary>
    private const int EndpointReachedCacheMinutes = 1;

    /// <summary>
    /// Every error reply goes through this helper with the API content type; the success reply is
    /// built separately with Content and UTF-8.
    /// </summary>
    private static ContentResult ContentResult(int statusCode, string content)
    {
        return new ContentResult
        {
            StatusCode = statusCode,
            ContentType = ApiContentType,
            Content = content
        };
    }

    private readonly ZENDATRALogger _zendatraLogger;
    private readonly IBillbeeLogService _logService;
    private readonly IBillbeeShopApiService _shopApiService;
    private readonly IGenericAttributeService _genericAttributeService;
    private readonly ILogger _logger;
    private readonly ISettingService _settingService;
    private readonly IStaticCacheManager _staticCacheManager;
    private readonly IStoreContext _storeContext;
    private readonly IWebHelper _webHelper;
    private readonly TestDataPlugin _testDataPlugin;

    public BillbeeApiController(
        ZENDATRALogger zendatraLogger,
        IBillbeeLogService logService,
        IBillbeeShopApiService shopApiService,
        IGenericAttributeService genericAttributeService,
        ILogger logger,
        ISettingService settingService,
        IStaticCacheManager staticCacheManager,
        IStoreContext storeContext,
        IWebHelper webHelper,
        TestDataPlugin testDataPlugin)
    {
        _zendatraLogger = zendatraLogger;
        _logService = logService;
        _shopApiService = shopApiService;
        _genericAttributeService = genericAttributeService;
        _logger = logger;
        _settingService = settingService;
        _staticCacheManager = staticCacheManager;
        _storeContext = storeContext;
        _webHelper = webHelper;
        _testDataPlugin = testDataPlugin;
    }

    /// <summary>
    /// Authentication runs before the license, enabled and size checks, so an unauthenticated
    /// caller gets 401 whether or not the license has expired or the integration is disabled.
    /// </summary>
    public async Task<IActionResult> Index()
    {
        // Started before any work so that the durations logged for 401 replies, failures and
        // successes all cover the whole request.
        var stopwatch = Stopwatch.StartNew();
        var store = await _storeContext.GetCurrentStoreAsync();
        var settings = await _settingService.LoadSettingAsync<BillbeeIntegrationSettings>(store.Id);
        var ipAddress = _webHelper.GetCurrentIpAddress();

        string userAgent = Request.Headers.UserAgent.ToString();
        // The self-test match is exact and case-sensitive; a match prefixes the log message and
        // skips recording the endpoint as reached.
        var isSelfTest = string.Equals(userAgent, ApiSelfTestUserAgent, StringComparison.Ordinal);
        var apiKey = Request.Query[ApiKeyParamName].ToString();
        var action = Request.Query[ActionParamName].ToString();
        // Stays null unless a form body is parsed, either here for the key or later after
        // authentication; the later step reads the form only if it is still null.
        IFormCollection form = null;
        // A key in the query takes precedence, so the body is parsed before authentication only
        // when the query has none; an action given in the query is kept over one in the form.
        if (string.IsNullOrEmpty(apiKey) && Request.HasFormContentType)
        {
            var (parsedForm, exceeded) = await TryReadFormAsync();
            if (exceeded)
                return ContentResult(StatusCodes.Status413PayloadTooLarge, ApiMessageTooLarge);

            form = parsedForm;
            apiKey = form?[ApiKeyParamName].ToString();
            if (string.IsNullOrEmpty(action))
            {
                action = form?[ActionParamName].ToString();
            }
        }

        // Both checks must pass, and the Basic header is examined only after the key has
        // validated.
        var basicValid = BillbeeKeyAuthenticator.Validate(settings.SecretKey, apiKey);
        if (basicValid)
        {
            string authorization = Request.Headers.Authorization.ToString();
            basicValid = BillbeeKeyAuthenticator.ValidateBasicAuth(authorization, settings.BasicAuthUserName, settings.BasicAuthPassword);
        }

        if (!basicValid)
        {
            if (settings.showDebugInfo)
                await _zendatraLogger.LogMessageAsync($"Api Request wrong Authorization for Store Id {store.Id} : {Request.Method} Action: {action}  from IP: {ipAddress}.");
            // The log call is rate limited per IP, so a burst of bad requests from one address
            // yields one warning entry per window.
            await LogRateLimitedSuspiciousRequestAsync(store, settings, action, ipAddress, (int)stopwatch.ElapsedMilliseconds);
            return ContentResult(StatusCodes.Status401Unauthorized, ApiMessageUnauthorized);
        }

        var plugin = await _testDataPlugin.GetLicenseStatusAsync();

        if (plugin == LicenseStatus.Expired || plugin == LicenseStatus.TrialExpired)
        {
            await _logger.WarningAsync(await _testDataPlugin.GetMessageAboutLicenceAsync());
            return ContentResult(StatusCodes.Status503ServiceUnavailable, ApiMessageLicenceExpired);
        }

        if (!settings.Enabled)
            return ContentResult(StatusCodes.Status503ServiceUnavailable, ApiMessageIntegrationDisabled);

        // ContentLength is null for requests without that header, and a lifted comparison with
        // null is false, so such bodies pass here and are bounded by the form limits instead.
        if (Request.ContentLength > MaxRequestBodyBytes)
            return ContentResult(StatusCodes.Status413PayloadTooLarge, ApiMessageTooLarge);

        // Covers the case where the key came from the query string, so the form has not been read
        // yet.
        if (form == null && Request.HasFormContentType)
        {
            var (parsedForm, exceeded) = await TryReadFormAsync();
            if (exceeded)
                return ContentResult(StatusCodes.Status413PayloadTooLarge, ApiMessageTooLarge);

            form = parsedForm;
        }

        if (string.IsNullOrWhiteSpace(action))
            return ContentResult(StatusCodes.Status400BadRequest, ApiMessageActionParameterRequired);

        // A null result means the action name is not supported, which is reported as a 400.
        var normalizedAction = _shopApiService.NormalizeAction(action);
        if (normalizedAction == null)
            return ContentResult(StatusCodes.Status400BadRequest, ApiMessageActionNotSupported);

        // Built once and reused for the debug message, the error log entry and the success log
        // entry.
        var loggedRequest = BuildFormDump(form);
        if (settings.showDebugInfo)
            await _zendatraLogger.LogMessageAsync($"Api Request received for Store Id {store.Id} from IP: {ipAddress}{(isSelfTest ? ApiLogTagSelfTest : string.Empty)}.{Environment.NewLine}{loggedRequest}");

        BillbeeActionResult result;
        try
        {
            // The delegate returns a non-empty form value first, then the query value, and null
            // when the name is in neither; for example, a form with an empty id and a query with
            // id=5 yields "5".
            result = await _shopApiService.HandleAsync(store, settings, normalizedAction, name =>
            {
                if (form != null && form.TryGetValue(name, out var formValue) && !string.IsNullOrEmpty(formValue.ToString()))
                    return formValue.ToString();

                if (!Request.Query.TryGetValue(name, out var queryValue))
                    return null;

                return queryValue.ToString();
            }, isSelfTest);
        }
        catch (Exception ex)
        {
            // Full exception details go to the system log, while the Billbee log gets only the
            // message and the caller gets a generic 500.
            stopwatch.Stop();
            await _logger.ErrorAsync($"Billbee API action {normalizedAction} failed for store {store.Id}: {ex.Message}", ex);
            await _logService.LogAsync(settings, store.Id, BillbeeLogDirection.Inbound, normalizedAction, BillbeeLogLevel.Error, $"{ApiLogPrefixFailed}{ex.Message}", loggedRequest + " (see system log for exception details)", httpStatus: StatusCodes.Status500InternalServerError, durationMs: (int)stopwatch.ElapsedMilliseconds, ipAddress: ipAddress);
            return ContentResult(StatusCodes.Status500InternalServerError, ApiMessageInternalError);
        }

        stopwatch.Stop();
        // Successes keep the level chosen by the handler; failures become Error at 500 or above
        // and Warning otherwise, so a 404 result is logged as Warning.
        var logLevel = result.IsSuccess ? result.LogLevel : result.StatusCode >= 500 ? BillbeeLogLevel.Error : BillbeeLogLevel.Warning;
        var message = result.LogMessage ?? result.Message;
        if (isSelfTest)
            message = ApiLogPrefixSelfTest + message;

        await _logService.LogAsync(settings, store.Id, BillbeeLogDirection.Inbound, normalizedAction, logLevel, message, $"{loggedRequest}Final response: {result.StatusCode}{Environment.NewLine}{result.Summary}", result.OrderId, result.ProductRef, result.StatusCode, (int)stopwatch.ElapsedMilliseconds, ipAddress, result.IsChange);

        if (!isSelfTest) // health probes must not mask a genuine polling outage
            await RecordEndpointReachedAsync(store, normalizedAction);

        if (!result.IsSuccess)
        {
            if (settings.showDebugInfo)
                await _zendatraLogger.LogMessageAsync($"Api Request for {normalizedAction} returned error {result.StatusCode}: {result.Message}");

            // Falls back to a generic message when the result carries none.
            return ContentResult(result.StatusCode, result.Message ?? ApiMessageProcessingFailed);
        }

        if (settings.showDebugInfo)
        {
            await _zendatraLogger.LogMessageAsync($"Api Request for {normalizedAction} processed with status {result.StatusCode} in {stopwatch.ElapsedMilliseconds} ms{Environment.NewLine}{result.Json}");
        }

        // A null Json produces an empty body.
        return Content(result.Json ?? string.Empty, ApiContentType, Encoding.UTF8);
    }

    /// <summary>
    /// The dump holds the method and path, the query pairs, and then the form pairs if any exist.
    /// Values of the key parameter are replaced by the mask in both sections, matching the name in
    /// any casing, so the secret never reaches the logs through this dump.
    /// </summary>
    private string BuildFormDump(IFormCollection form)
    {
        var builder = new StringBuilder();
        builder.AppendLine($"{Request.Method} {Request.Path}");
        builder.AppendLine(LogSectionQueryString + string.Join("&", Request.Query.Select(item => item.Key + LogFieldSeparator + (item.Key.Equals(ApiKeyParamName, StringComparison.OrdinalIgnoreCase) ? ApiLogKeyMask : item.Value.ToString()))));
        if (form != null && form.Any())
            builder.AppendLine(LogSectionFormData + string.Join("&", form.Select(item => item.Key + LogFieldSeparator + (item.Key.Equals(ApiKeyParamName, StringComparison.OrdinalIgnoreCase) ? ApiLogKeyMask : item.Value.ToString()))));

        return builder.ToString();
    }

    /// <summary>
    /// The flag is keyed by IP address, with the Unknown placeholder when none is available, so
    /// only the first failure per address within the window is logged. The reason recorded depends
    /// on whether a secret key is configured at all.
    /// </summary>
    private async Task LogRateLimitedSuspiciousRequestAsync(Store store, BillbeeIntegrationSettings settings, string action, string ipAddress, int durationMs)
    {
        try
        {
            var ipCacheKey = new CacheKey(string.Format(StoreApiAuthFailureCacheKey, ipAddress ?? Unknown)) { CacheTime = AuthFailureLogCacheMinutes };
            if (await _staticCacheManager.GetAsync<bool>(ipCacheKey))
                return;

            // The flag is set before the log write, so a failing write still suppresses further
            // attempts from the same address for the window.
            await _staticCacheManager.SetAsync(ipCacheKey, true);
            await _logService.LogAsync(settings, store.Id, BillbeeLogDirection.Inbound, string.IsNullOrWhiteSpace(action) ? ApiActionUnknown : action, BillbeeLogLevel.Warning, string.IsNullOrEmpty(settings.SecretKey) ? ApiLogReasonNoSecretKey : ApiLogReasonSignatureInvalid, $"{Request.Method}{ApiLogPathSeparator}{Request.Path}", durationMs: durationMs, ipAddress: ipAddress, httpStatus: StatusCodes.Status401Unauthorized);
        }
        catch
        {
            // Suspicious-request logging is best-effort and must not break the 401 response.
        }
    }

    /// <summary>
    /// Exceeded is true when the declared length is above the cap or when the parser throws
    /// InvalidDataException because a limit was hit. A request without form content returns no form
    /// and false.
    /// </summary>
    private async Task<(IFormCollection Form, bool Exceeded)> TryReadFormAsync()
    {
        if (!Request.HasFormContentType)
            return (null, false);

        if (Request.ContentLength.HasValue && Request.ContentLength.Value > MaxRequestBodyBytes)
            return (null, true);

        try
        {
            // For bodies without a declared length and with no form parsed yet, a FormFeature with
            // explicit limits is installed so the parser bounds what it reads from the stream.
            if (!Request.ContentLength.HasValue && HttpContext.Features.Get<IFormFeature>()?.Form == null)
            {
                HttpContext.Features.Set<IFormFeature>(new FormFeature(Request, new FormOptions
                {
                    ValueCountLimit = 200,
                    KeyLengthLimit = 1024,
                    ValueLengthLimit = (int)MaxRequestBodyBytes,
                    MultipartBodyLengthLimit = MaxRequestBodyBytes
                }));
            }

            var form = await Request.ReadFormAsync();
            return (form, false);
        }
        catch (InvalidDataException)
        {
            return (null, true);
        }
    }

    /// <summary>
    /// Stores the current UTC time in round-trip invariant format and the action as generic
    /// attributes on the store, at most once per window per store. A null action is saved as an
    /// empty string.
    /// </summary>
    private async Task RecordEndpointReachedAsync(Store store, string action)
    {
        try
        {
            var storeCacheKey = new CacheKey(string.Format("Nop.plugins.misc.billbeeintegration.endpointreached.{0}", store.Id)) { CacheTime = EndpointReachedCacheMinutes };
            if (await _staticCacheManager.GetAsync<bool>(storeCacheKey))
                return;

            await _staticCacheManager.SetAsync(storeCacheKey, true);
            await _genericAttributeService.SaveAttributeAsync(store, BillbeeIntegrationDefaults.LastRequestUtcAttribute, DateTime.UtcNow.ToString(DateTimeUtcRoundTripFormat, CultureInfo.InvariantCulture));
            await _genericAttributeService.SaveAttributeAsync(store, BillbeeIntegrationDefaults.LastRequestActionAttribute, action ?? string.Empty);
        }
        catch
        {
            // Recording the last contact is best-effort and must not affect the API response.
        }
    }
}
