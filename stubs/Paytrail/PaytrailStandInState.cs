// Stand-in for the Paytrail payments API (not its code): merchants, payments and refunds kept in memory.
using Microsoft.Extensions.Configuration;

namespace Paytrail.StandIn;

public sealed class Payment
{
    public required string TransactionId { get; init; }
    public required string Account { get; init; }
    public required string Algorithm { get; init; }
    public required string Stamp { get; init; }
    public required string Reference { get; init; }
    public required long Amount { get; init; }
    public required string Currency { get; init; }
    public required string Language { get; init; }
    public required string SuccessUrl { get; init; }
    public required string CancelUrl { get; init; }
    public string? CallbackSuccessUrl { get; init; }
    public string? CallbackCancelUrl { get; init; }
    public int CallbackDelay { get; init; }
    public DateTime CreatedAt { get; init; } = DateTime.UtcNow;
    public string Status { get; set; } = "new";
    public string? Provider { get; set; }
    public DateTime? PaidAt { get; set; }
    public List<Refund> Refunds { get; } = [];
}

public sealed class Refund
{
    public required string TransactionId { get; init; }
    public required string RefundStamp { get; init; }
    public string? RefundReference { get; init; }
    public required long Amount { get; init; }
    public required string SuccessUrl { get; init; }
    public required string CancelUrl { get; init; }
    public string Status { get; set; } = "pending";
}

/// <summary>One outgoing callback call, kept so a run can be inspected.</summary>
public sealed record CallbackDelivery(string Url, int StatusCode, DateTime At);

/// <summary>
/// Everything the stand-in knows. Settings come from configuration (environment):
/// <c>PAYTRAIL_MERCHANTS</c> "id:secret;id:secret" (the test account 375917 is always there),
/// <c>PAYTRAIL_MAX_CALLBACK_DELAY</c> seconds a payment callback waits at most (default 10),
/// <c>PAYTRAIL_REFUND_STATUS</c> ok (default) or pending: the answer to a refund request,
/// <c>PAYTRAIL_REFUND_RESULT</c> ok (default) or fail: what the callback of a pending refund reports,
/// <c>PAYTRAIL_REFUND_CALLBACK_DELAY</c> seconds before a refund callback (default 1).
/// </summary>
public sealed class PaytrailStandInState
{
    public const string TestAccount = "375917";
    public const string TestSecret = "SAIPPUAKAUPPIAS";

    private readonly object _lock = new();
    private readonly List<Payment> _payments = [];
    private readonly List<CallbackDelivery> _deliveries = [];

    public PaytrailStandInState(IConfiguration config)
    {
        Merchants = new Dictionary<string, string>(StringComparer.Ordinal) { [TestAccount] = TestSecret };
        foreach (var pair in (config["PAYTRAIL_MERCHANTS"] ?? "").Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            var parts = pair.Split(':', 2, StringSplitOptions.TrimEntries);
            if (parts.Length == 2 && parts[0].Length > 0 && parts[1].Length > 0)
                Merchants[parts[0]] = parts[1];
        }

        MaxCallbackDelaySeconds = int.TryParse(config["PAYTRAIL_MAX_CALLBACK_DELAY"], out var max) && max >= 0 ? max : 10;
        RefundCallbackDelaySeconds = int.TryParse(config["PAYTRAIL_REFUND_CALLBACK_DELAY"], out var refundDelay) && refundDelay >= 0 ? refundDelay : 1;
        RefundStatus = config["PAYTRAIL_REFUND_STATUS"]?.Trim().ToLowerInvariant() == "pending" ? "pending" : "ok";
        PendingRefundResult = config["PAYTRAIL_REFUND_RESULT"]?.Trim().ToLowerInvariant() == "fail" ? "fail" : "ok";
    }

    /// <summary>Merchant account id → secret key.</summary>
    public Dictionary<string, string> Merchants { get; }

    public int MaxCallbackDelaySeconds { get; set; }
    public int RefundCallbackDelaySeconds { get; set; }
    public string RefundStatus { get; set; }
    public string PendingRefundResult { get; set; }

    public IReadOnlyList<CallbackDelivery> Deliveries
    {
        get { lock (_lock) return _deliveries.ToList(); }
    }

    public void AddDelivery(CallbackDelivery delivery)
    {
        lock (_lock) _deliveries.Add(delivery);
    }

    /// <summary>Runs <paramref name="action"/> under the state lock (all reads and changes of payments go through it).</summary>
    public T Locked<T>(Func<List<Payment>, T> action)
    {
        lock (_lock) return action(_payments);
    }
}
