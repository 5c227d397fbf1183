/*
 * Entity for one plugin log entry, holding its store, direction, level, action, order, product
 * reference, HTTP status, duration, client address, message, details and creation time.
 */
namespace MelveVo.Plugin.Misc.BillbeeIntegration.Domain
{
    public class BillbeeLog : Nop.Core.BaseEntity
    {
        public int StoreId { get; set; }
        public int DirectionId { get; set; }
        public string Action { get; set; }
        public int LogLevelId { get; set; }
        public int OrderId { get; set; }
        public string ProductRef { get; set; }
        public int HttpStatus { get; set; }
        public int DurationMs { get; set; }
        public string IpAddress { get; set; }
        public string Message { get; set; }
        public string Details { get; set; }
        public System.DateTime CreatedOnUtc { get; set; }

        /// <summary>
        /// Direction and LogLevel are not stored; they cast to and from the integer ids, so an id
        /// with no matching enum member still round-trips unchanged.
        /// </summary>
        public BillbeeLogDirection Direction { get => (BillbeeLogDirection)DirectionId; set => DirectionId = (int)value; }
        public BillbeeLogLevel LogLevel { get => (BillbeeLogLevel)LogLevelId; set => LogLevelId = (int)value; }
    }
}
