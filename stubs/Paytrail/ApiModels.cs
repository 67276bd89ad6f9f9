// Stand-in for the Paytrail payments API (not its code): the request bodies it reads (JSON names as on the wire).
namespace Paytrail.StandIn;

public sealed class CreatePaymentRequest
{
    public string? Stamp { get; set; }
    public string? Reference { get; set; }
    public long? Amount { get; set; }
    public string? Currency { get; set; }
    public string? Language { get; set; }
    public List<PaymentItem?>? Items { get; set; }
    public PaymentCustomer? Customer { get; set; }
    public UrlPair? RedirectUrls { get; set; }
    public UrlPair? CallbackUrls { get; set; }
    public int? CallbackDelay { get; set; }
}

public sealed class PaymentItem
{
    public long? UnitPrice { get; set; }
    public int? Units { get; set; }
    public decimal? VatPercentage { get; set; }
    public string? ProductCode { get; set; }
    public string? Description { get; set; }
}

/// <summary>
/// Only the e-mail is read; the real Paytrail customer object also has name and phone fields, which
/// are dropped.
/// </summary>
public sealed class PaymentCustomer
{
    public string? Email { get; set; }
}

public sealed class UrlPair
{
    public string? Success { get; set; }
    public string? Cancel { get; set; }
}

public sealed class RefundRequest
{
    public long? Amount { get; set; }
    public string? Email { get; set; }
    public string? RefundStamp { get; set; }
    public string? RefundReference { get; set; }
    public UrlPair? CallbackUrls { get; set; }
}
