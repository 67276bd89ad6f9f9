using Nop.Core.Domain.Directory;

namespace MelveVo.Plugin.Payments.PaytrailPayment.Domain;

/// <summary>
/// Priced cart for one order
/// </summary>
public class PaytrailCartQuote
{
    /// <summary>Order GUID</summary>
    public Guid OrderGuid { get; set; }

    /// <summary>True, if the order GUID is reused</summary>
    public bool Reused { get; set; }

    /// <summary>Cart total in primary currency</summary>
    public decimal OrderTotal { get; set; }

    /// <summary>Amount to charge, in minor units (for example cents)</summary>
    public long AmountMinor { get; set; }

    /// <summary>Currency of the amount</summary>
    public Currency Currency { get; set; }

    /// <summary>ISO currency code</summary>
    public string CurrencyCode { get; set; }

    /// <summary>Rate the amount was converted with</summary>
    public decimal Rate { get; set; }

    /// <summary>Content hash of the snapshot</summary>
    public string Fingerprint { get; set; }

    /// <summary>Language id</summary>
    public int LanguageId { get; set; }

    /// <summary>Currency id used for the snapshot prices and amount</summary>
    public int CurrencyId { get; set; }

    /// <summary>Language code</summary>
    public string Language { get; set; }

    /// <summary>Priced snapshot of the cart</summary>
    public PaytrailCartSnapshot Snapshot { get; set; }
}
