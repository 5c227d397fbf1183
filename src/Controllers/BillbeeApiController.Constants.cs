namespace MelveVo.Plugin.Misc.BillbeeIntegration.Controllers;

public partial class BillbeeApiController
{
    //parameter names Billbee sends in the query or the form; the configuration page's self-test uses them too
    public const string ApiKeyParamName = "Key";
    public const string ActionParamName = "Action";

    //successful answers are JSON; the short error answers go out under the same type
    private const string ApiContentType = "application/json";
    private const string ApiSelfTestUserAgent = BillbeeIntegrationDefaults.SelfTestUserAgent;
    private const string StoreApiAuthFailureCacheKey = BillbeeIntegrationDefaults.AuthFailureCacheKey;
    private const string DateTimeUtcRoundTripFormat = "o";
    private const string Unknown = "unknown";

    //the log's action of a refused request that named no action
    public const string ApiActionUnknown = "Unknown";

    private const string ApiMessageUnauthorized = "Unauthorized: the key or the credentials are not valid.";
    private const string ApiMessageTooLarge = "The request is too large.";
    private const string ApiMessageLicenceExpired = "The licence or trial of the Billbee integration has ended.";
    private const string ApiMessageIntegrationDisabled = "The Billbee integration is disabled.";
    private const string ApiMessageActionParameterRequired = "The Action parameter is required.";
    private const string ApiMessageActionNotSupported = "The action is not supported.";
    private const string ApiMessageInternalError = "The action failed; see the shop's log.";
    private const string ApiMessageProcessingFailed = "The action could not be processed.";

    private const string ApiLogTagSelfTest = " (self-test)";
    private const string ApiLogPrefixSelfTest = "Self-test: ";
    private const string ApiLogPrefixFailed = "Failed: ";
    private const string ApiLogReasonNoSecretKey = "Request refused: no registration key is configured.";
    private const string ApiLogReasonSignatureInvalid = "Request refused: invalid key or credentials.";
    private const string ApiLogPathSeparator = " ";
    private const string ApiLogKeyMask = "***";

    private const string LogSectionQueryString = "Query: ";
    private const string LogSectionFormData = "Form: ";
    private const string LogFieldSeparator = "=";
}
