/*
 * Entity for the per-order sync record, holding when the order changed, when and how often it was
 * sent, acknowledgement, the last reported state, tracking data and the last error.
 */
namespace MelveVo.Plugin.Misc.BillbeeIntegration.Domain
{
    /// <summary>Haelt ein geaendertes Bestellobjekt nachtraeglich beim BillBee Konto melden.</summary>
    public class BillbeeOrderSync : Nop.Core.BaseEntity
    {
        /// <summary>
        /// The migration puts a unique index on this, so each order has at most one row.
        /// </summary>
        public int OrderId { get; set; }
        public int StoreId { get; set; }
        public System.DateTime ChangedOnUtc { get; set; }
        public System.DateTime? FirstSentOnUtc { get; set; }
        public System.DateTime? LastSentOnUtc { get; set; }
        /// <summary>
        /// Nullable send times let a row that was never sent carry no send time.
        /// </summary>
        public int SentCount { get; set; }
        public System.DateTime? AcknowledgedOnUtc { get; set; }
        /// <summary>
        /// Nullable, so a row can exist before any state is reported.
        /// </summary>
        public int? BillbeeStateId { get; set; }
        public string BillbeeStateName { get; set; }
        public System.DateTime? BillbeeStateOnUtc { get; set; }
        public string TrackingNumber { get; set; }
        public string ShippingCarrier { get; set; }
        public string TrackingUrl { get; set; }
        public bool TrackingPending { get; set; }
        /// <summary>
        /// Indexed by the migration, so rows waiting on tracking can be found by this time.
        /// </summary>
        public System.DateTime? TrackingPendingSinceUtc { get; set; }
        public string LastError { get; set; }
        public System.DateTime? LastErrorOnUtc { get; set; }
        public System.DateTime CreatedOnUtc { get; set; }
    }
}
