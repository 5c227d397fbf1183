using MelveVo.Plugin.Misc.BillbeeIntegration.Domain;

namespace MelveVo.Plugin.Misc.BillbeeIntegration.Api
{
    /// <summary>
    /// What one API action returns: the answer for Billbee and what goes into the log.
    /// </summary>
    public class BillbeeActionResult
    {
        public bool IsSuccess { get; private set; }

        public int StatusCode { get; private set; }

        /// <summary>
        /// The error text sent to Billbee; empty on success.
        /// </summary>
        public string Message { get; private set; }

        public string LogMessage { get; private set; }

        public BillbeeLogLevel LogLevel { get; set; }

        /// <summary>
        /// The body sent to Billbee on success.
        /// </summary>
        public string Json { get; private set; }

        public string Summary { get; set; }

        public int OrderId { get; set; }

        public string ProductRef { get; set; }

        /// <summary>
        /// Whether the action changed shop data, so the log keeps it under the default log mode.
        /// </summary>
        public bool IsChange { get; private set; }

        public static BillbeeActionResult Ok(string json, string logMessage, bool isChange = false)
        {
            return new BillbeeActionResult
            {
                IsSuccess = true,
                StatusCode = 200,
                Json = json,
                LogMessage = logMessage,
                LogLevel = BillbeeLogLevel.Information,
                IsChange = isChange
            };
        }

        public static BillbeeActionResult Error(int statusCode, string message, BillbeeLogLevel logLevel)
        {
            return new BillbeeActionResult
            {
                IsSuccess = false,
                StatusCode = statusCode,
                Message = message,
                LogLevel = logLevel
            };
        }
    }
}
