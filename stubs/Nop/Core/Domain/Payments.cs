// Stand-in for nopCommerce (not its source): payment status (Nop.Core.Domain.Payments).
namespace Nop.Core.Domain.Payments;

/// <summary>Payment state of an order.</summary>
public enum PaymentStatus
{
    Pending = 10,
    Authorized = 20,
    Paid = 30,
    PartiallyRefunded = 35,
    Refunded = 40,
    Voided = 50
}
