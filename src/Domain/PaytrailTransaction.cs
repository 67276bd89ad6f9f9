using Nop.Core;

namespace MelveVo.Plugin.Payments.PaytrailPayment.Domain;

/// <summary>
/// Represents a Paytrail transaction
/// </summary>
public class PaytrailTransaction : BaseEntity
{
    public int StoreId { get; set; }

    public int CustomerId { get; set; }

    /// <summary>Order GUID</summary>
    public Guid OrderGuid { get; set; }

    public int OrderId { get; set; }

    public int ModeId { get; set; }

    public string Stamp { get; set; }

    public string Reference { get; set; }

    public string PaytrailTransactionId { get; set; }

    public string Href { get; set; }

    public long Amount { get; set; }

    public string CurrencyCode { get; set; }

    /// <summary>Rate that <see cref="Amount"/> was converted with</summary>
    public decimal CurrencyRate { get; set; }

    public decimal OrderTotal { get; set; }

    public string ProviderId { get; set; }

    public string Note { get; set; }

    public int StatusId { get; set; }

    public PaytrailTransactionStatus Status
    {
        get => (PaytrailTransactionStatus)StatusId;
        set => StatusId = (int)value;
    }

    public string PaytrailStatus { get; set; }

    public CreateOrderMode Mode
    {
        get => (CreateOrderMode)ModeId;
        set => ModeId = (int)value;
    }

    /// <summary>Payment method confirmed by Paytrail</summary>
    public string PaidProvider { get; set; }

    /// <summary>Items mode identifier</summary>
    public int ItemsModeId { get; set; }

    /// <summary>Items mode</summary>
    public PaytrailItemsMode ItemsMode
    {
        get => (PaytrailItemsMode)ItemsModeId;
        set => ItemsModeId = (int)value;
    }

    /// <summary>Language of the customer the amount was computed for</summary>
    public int LanguageId { get; set; }

    /// <summary>Currency the amount was computed in</summary>
    public int CurrencyId { get; set; }

    /// <summary>Content hash of the cart the amount was computed for</summary>
    public string CartFingerprint { get; set; }

    /// <summary>How many times this transaction created an order</summary>
    public int OrderAttempts { get; set; }

    public DateTime CreatedOnUtc { get; set; }

    public DateTime UpdatedOnUtc { get; set; }

    /// <summary>Date and time of payment</summary>
    public DateTime? PaidOnUtc { get; set; }
}
