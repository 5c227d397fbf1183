namespace MelveVo.Plugin.Misc.BillbeeIntegration.Api
{
    /// <summary>
    /// Header names of Billbee's REST API.
    /// </summary>
    public static class BillbeeApiClient
    {
        public const string ApiKeyHeader = "X-Billbee-Api-Key";

        public const string AuthorizationHeader = "Authorization";
    }
}
