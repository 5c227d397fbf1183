// Stand-in for nopCommerce (the host program): the enum PaymentStatus. Written from the plug-in's callers.
namespace Nop.Core.Domain.Payments;

public enum PaymentStatus
{
    Pending = 10,
    Authorized = 20,
    Paid = 30,
    PartiallyRefunded = 35,
    Refunded = 40
}
