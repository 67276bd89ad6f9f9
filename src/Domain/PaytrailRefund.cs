using Nop.Core;

namespace MelveVo.Plugin.Payments.PaytrailPayment.Domain;

/// <summary>
/// Represents a Paytrail refund
/// </summary>
public class PaytrailRefund : BaseEntity
{
    public int TransactionId { get; set; }

    public int OrderId { get; set; }

    public int StoreId { get; set; }

    /// <summary>Refund stamp</summary>
    public string RefundStamp { get; set; }

    /// <summary>Refund reference</summary>
    public string RefundReference { get; set; }

    public string PaytrailTransactionId { get; set; }

    public string RefundTransactionId { get; set; }

    /// <summary>Refund amount in minor units</summary>
    public long Amount { get; set; }

    /// <summary>ISO currency code</summary>
    public string CurrencyCode { get; set; }

    /// <summary>Refund amount in the store primary currency</summary>
    public decimal AmountPrimary { get; set; }

    /// <summary>True, if the email fallback was used</summary>
    public bool EmailFallback { get; set; }

    public bool Automatic { get; set; }

    public int StatusId { get; set; }

    public PaytrailRefundStatus Status
    {
        get => (PaytrailRefundStatus)StatusId;
        set => StatusId = (int)value;
    }

    /// <summary>Payment method in Paytrail terms</summary>
    public string Provider { get; set; }

    public string Message { get; set; }

    public bool Booked { get; set; }

    public DateTime CreatedOnUtc { get; set; }

    public DateTime UpdatedOnUtc { get; set; }
}
