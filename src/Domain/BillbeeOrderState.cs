/*
 * Order states are numbered 1 through 17 and actions 0 through 5. Both sets are explicit, so
 * adding members must not renumber the existing ones.
 */
using Nop.Core;

namespace MelveVo.Plugin.Misc.BillbeeIntegration.Domain
{
    public enum BillbeeOrderState
    {
        Ordered = 1,
        Confirmed = 2,
        Paid = 3,
        Shipped = 4,
        Complaint = 5,
        Deleted = 6,
        Completed = 7,
        Cancelled = 8,
        Archived = 9,
        Rated = 10,
        FirstReminder = 11,
        SecondReminder = 12,
        Packed = 13,
        Offered = 14,
        PaymentReminder = 15,
        InFulfillment = 16,
        Return = 17
    }

    public enum BillbeeStateAction
    {
        /// <summary>
        /// None is 0, so a default-initialized BillbeeStateAction reads as None.
        /// </summary>
        None = 0,
        OrderNote = 1,
        MarkAsPaid = 2,
        MarkAsShipped = 3,
        MarkAsDelivered = 4,
        Cancel = 5
    }
}
