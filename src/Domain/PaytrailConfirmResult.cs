using Nop.Core.Domain.Orders;

namespace MelveVo.Plugin.Payments.PaytrailPayment.Domain;

/// <summary>
/// Result of the confirm step
/// </summary>
public class PaytrailConfirmResult
{
    public PaytrailConfirmState State { get; set; }

    /// <summary>Order</summary>
    public Order Order { get; set; }

    /// <summary>Warnings for Failed, or the single message for Final</summary>
    public IList<string> Warnings { get; set; }

    /// <summary>True, if the amount was refunded already</summary>
    public bool Refunded { get; set; }

    /// <summary>True, if the confirm work is busy</summary>
    public bool IsBusy { get; set; }

    /// <summary>True, if the state is in progress</summary>
    public bool InProgress => State == PaytrailConfirmState.InProgress;

    public static PaytrailConfirmResult Paid(Order order) =>
        new() { State = PaytrailConfirmState.Paid, Order = order };

    public static PaytrailConfirmResult Pending(Order order) =>
        new() { State = PaytrailConfirmState.Pending, Order = order };

    public static PaytrailConfirmResult Busy(Order order) =>
        new() { State = order != null ? PaytrailConfirmState.Pending : PaytrailConfirmState.InProgress, Order = order, IsBusy = true };

    public static PaytrailConfirmResult NotPaid(Order order) =>
        new() { State = PaytrailConfirmState.NotPaid, Order = order };

    public static PaytrailConfirmResult Failed(IList<string> warnings, bool refunded = false) =>
        new() { State = PaytrailConfirmState.Failed, Warnings = warnings ?? new List<string>(), Refunded = refunded };

    public static PaytrailConfirmResult Final(string message, Order order = null)
    {
        var result = new PaytrailConfirmResult { State = PaytrailConfirmState.Final, Order = order };
        if (!string.IsNullOrWhiteSpace(message))
            result.Warnings.Add(message);
        return result;
    }

    public PaytrailConfirmResult()
    {
        Warnings = new List<string>();
    }
}
