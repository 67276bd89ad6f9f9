/*
 * Stores and queries payment transaction and refund records through two repositories. Before every
 * insert or update it stamps the UTC timestamps and truncates text columns. Lookups trim string
 * keys, and blank, non-positive or empty-GUID input returns null or an empty list without
 * querying. Batch queries select transactions to reconcile, stale pending ones and ones to expire,
 * oldest first and capped in size. Expiry rewrites matched rows so that they stop matching, which
 * lets repeated calls work through a backlog.
 */
using MelveVo.Plugin.Payments.PaytrailPayment.Domain;
using Nop.Data;

namespace MelveVo.Plugin.Payments.PaytrailPayment.Services;

/// <summary>
/// Transaction and refund log service implementation.
/// </summary>
public class PaytrailTransactionService : IPaytrailTransactionService
{
    #region Fields

    /// <summary>
    /// Transactions and refunds are kept in separate repositories and are never joined here;
    /// refunds are found by order id, local transaction id or gateway transaction id.
    /// </summary>
    private readonly IRepository<PaytrailTransaction> _transactionRepository;
    private readonly IRepository<PaytrailRefund> _refundRepository;

    #endregion

    #region Ctor

    public PaytrailTransactionService(
        IRepository<PaytrailTransaction> transactionRepository,
        IRepository<PaytrailRefund> refundRepository)
    {
        _transactionRepository = transactionRepository;
        _refundRepository = refundRepository;
    }

    #endregion

    #region Helpers

    /// <summary>
    /// Truncates a string to at most <paramref name="maxLength"/> characters (no-op for null).
    /// </summary>
    private static string Cap(string value, int maxLength)
    {
        if (value is null || value.Length <= maxLength)
            return value;
        // Keeps the leading characters, so a 1200-character note capped at 1000 keeps characters 0
        // to 999 and drops the last 200.
        return value[..maxLength];
    }

    /// <summary>
    /// Truncates the free-text string columns of a transaction to their declared maximum length
    /// so an over-long value (for example a verbose gateway error) can never abort a save.
    /// </summary>
    private static void CapTransactionFields(PaytrailTransaction transaction)
    {
        // Only the columns listed are capped; Stamp, CartFingerprint and other fields are saved as
        // supplied.
        transaction.Note = Cap(transaction.Note, 1000);
        transaction.Reference = Cap(transaction.Reference, 200);
        transaction.Href = Cap(transaction.Href, 500);
        transaction.PaytrailTransactionId = Cap(transaction.PaytrailTransactionId, 50);
        transaction.ProviderId = Cap(transaction.ProviderId, 50);
        transaction.PaidProvider = Cap(transaction.PaidProvider, 50);
        transaction.PaytrailStatus = Cap(transaction.PaytrailStatus, 30);
    }

    /// <summary>Truncates the free-text string columns of a refund record to their declared maximum length.</summary>
    private static void CapRefundFields(PaytrailRefund refund)
    {
        // RefundStamp is not capped, so the stamp used by GetRefundByStampAsync is stored exactly
        // as given.
        refund.Message = Cap(refund.Message, 500);
        refund.RefundReference = Cap(refund.RefundReference, 200);
        refund.Provider = Cap(refund.Provider, 50);
        refund.RefundTransactionId = Cap(refund.RefundTransactionId, 50);
        refund.PaytrailTransactionId = Cap(refund.PaytrailTransactionId, 50);
    }

    #endregion

    #region Transactions

    /// <inheritdoc />
    public virtual async Task InsertTransactionAsync(PaytrailTransaction transaction)
    {
        ArgumentNullException.ThrowIfNull(transaction);

        var now = DateTime.UtcNow;
        // A caller-supplied creation time is kept; only the default DateTime counts as unset. Both
        // stamps share one clock read, so a new row starts with equal created and updated times.
        if (transaction.CreatedOnUtc == default)
            transaction.CreatedOnUtc = now;
        transaction.UpdatedOnUtc = now;
        // Truncation changes the caller's object in place, so after the call it holds the
        // shortened values.
        CapTransactionFields(transaction);

        await _transactionRepository.InsertAsync(transaction, false);
    }

    /// <inheritdoc />
    public virtual async Task UpdateTransactionAsync(PaytrailTransaction transaction)
    {
        ArgumentNullException.ThrowIfNull(transaction);

        // CreatedOnUtc is left as it is, while every update moves UpdatedOnUtc forward. This
        // affects the order of GetTransactionsToReconcileAsync.
        transaction.UpdatedOnUtc = DateTime.UtcNow;
        CapTransactionFields(transaction);

        await _transactionRepository.UpdateAsync(transaction, false);
    }

    /// <inheritdoc />
    public virtual async Task<PaytrailTransaction> GetTransactionByIdAsync(int id)
    {
        // Stored ids are positive, so zero or a negative id returns null without a query.
        if (id <= 0)
            return null;

        return await _transactionRepository.Table
            .FirstOrDefaultAsync(t => t.Id == id);
    }

    /// <inheritdoc />
    public virtual async Task<PaytrailTransaction> GetTransactionByStampAsync(string stamp)
    {
        if (string.IsNullOrWhiteSpace(stamp))
            return null;

        // The trimmed key is compared by exact equality, so " abc " finds a row stored as "abc".
        stamp = stamp.Trim();
        return await _transactionRepository.Table
            .FirstOrDefaultAsync(t => t.Stamp == stamp);
    }

    /// <inheritdoc />
    public virtual async Task<PaytrailTransaction> GetTransactionByPaytrailIdAsync(string paytrailTransactionId)
    {
        if (string.IsNullOrWhiteSpace(paytrailTransactionId))
            return null;

        paytrailTransactionId = paytrailTransactionId.Trim();
        // If several rows share a gateway transaction id, the one with the highest Id is returned.
        return await _transactionRepository.Table
            .OrderByDescending(t => t.Id)
            .FirstOrDefaultAsync(t => t.PaytrailTransactionId == paytrailTransactionId);
    }

    /// <inheritdoc />
    public virtual async Task<IList<PaytrailTransaction>> GetTransactionsByOrderGuidAsync(Guid orderGuid)
    {
        // Returns an empty list rather than null, so callers can iterate the result without a null
        // check.
        if (orderGuid == Guid.Empty)
            return new List<PaytrailTransaction>();

        // Newest first, with Id breaking ties between rows created in the same instant.
        return await _transactionRepository.Table
            .Where(t => t.OrderGuid == orderGuid)
            .OrderByDescending(t => t.CreatedOnUtc)
            .ThenByDescending(t => t.Id)
            .ToListAsync();
    }

    /// <inheritdoc />
    public virtual async Task<IList<PaytrailTransaction>> GetTransactionsByOrderIdAsync(int orderId)
    {
        if (orderId <= 0)
            return new List<PaytrailTransaction>();

        return await _transactionRepository.Table
            .Where(t => t.OrderId == orderId)
            .OrderByDescending(t => t.CreatedOnUtc)
            .ThenByDescending(t => t.Id)
            .ToListAsync();
    }

    /// <inheritdoc />
    public virtual async Task<PaytrailTransaction> GetReusableAfterPaymentTransactionAsync(
        int customerId,
        int storeId,
        string fingerprint,
        DateTime sinceUtc)
    {
        // Finds the newest after-payment attempt for the same customer, store and cart fingerprint
        // that has no order yet (OrderId 0), is Created or Failed and was created at or after
        // sinceUtc. storeId is not validated, so 0 matches rows stored with store 0.
        if (customerId <= 0 || string.IsNullOrWhiteSpace(fingerprint))
            return null;

        // Enum values are cast to int first because the query compares the integer ModeId and
        // StatusId columns.
        var modeId = (int)CreateOrderMode.AfterPayment;
        var created = (int)PaytrailTransactionStatus.Created;
        var failed = (int)PaytrailTransactionStatus.Failed;

        return await _transactionRepository.Table
            .Where(t => t.CustomerId == customerId
                && t.StoreId == storeId
                && t.ModeId == modeId
                && t.OrderId == 0
                && (t.StatusId == created
                    || t.StatusId == failed)
                && t.CartFingerprint == fingerprint
                && t.CreatedOnUtc >= sinceUtc)
            .OrderByDescending(t => t.CreatedOnUtc)
            .ThenByDescending(t => t.Id)
            .FirstOrDefaultAsync();
    }

    /// <inheritdoc />
    public virtual async Task<IList<PaytrailTransaction>> GetTransactionsToReconcileAsync(
        DateTime fromUtc,
        DateTime pendingFromUtc,
        DateTime toUtc,
        int maxCount)
    {
        // Everything is bounded above by toUtc; the lower bound depends on the status:
        //  * created payments known at the gateway, since fromUtc;
        //  * pending payments known at the gateway, since pendingFromUtc;
        //  * failed orders with retries left, since fromUtc.
        var created = (int)PaytrailTransactionStatus.Created;
        var pending = (int)PaytrailTransactionStatus.Pending;
        var orderFailed = (int)PaytrailTransactionStatus.OrderFailed;
        // The order-failed branch has no gateway-id condition. If the limit were 3, rows with 0, 1
        // or 2 attempts would qualify.
        var maxAttempts = PaytrailDefaults.MaxOrderAttempts;

        // Both null and the empty string are excluded from the created and pending branches, so a
        // row without a gateway id is never chosen under those statuses.
        IQueryable<PaytrailTransaction> candidates = _transactionRepository.Table
            .Where(t => t.CreatedOnUtc <= toUtc
                && ((t.CreatedOnUtc >= fromUtc
                        && t.StatusId == created
                        && t.PaytrailTransactionId != null
                        && t.PaytrailTransactionId != "")
                    || (t.CreatedOnUtc >= pendingFromUtc
                        && t.StatusId == pending
                        && t.PaytrailTransactionId != null
                        && t.PaytrailTransactionId != "")
                    || (t.CreatedOnUtc >= fromUtc
                        && t.StatusId == orderFailed
                        && t.OrderAttempts < maxAttempts)));

        // Oldest UpdatedOnUtc comes first. A row saved through UpdateTransactionAsync gets a fresh
        // timestamp and moves behind untouched rows in the next batch. A maxCount of 0 or below
        // falls back to PaytrailDefaults.ReconcileBatchSize.
        return await candidates
            .OrderBy(t => t.UpdatedOnUtc)
            .ThenBy(t => t.Id)
            .Take(maxCount > 0 ? maxCount : PaytrailDefaults.ReconcileBatchSize)
            .ToListAsync();
    }

    /// <inheritdoc />
    public virtual async Task<IList<PaytrailTransaction>> GetStalePendingTransactionsAsync(
        DateTime createdBeforeUtc,
        int maxCount)
    {
        var pending = (int)PaytrailTransactionStatus.Pending;

        // Unlike the reconcile query, there is no lower date bound and no gateway-id condition,
        // and the cutoff is strict, so a row created exactly at createdBeforeUtc is excluded.
        return await _transactionRepository.Table
            .Where(t => t.StatusId == pending
                && t.CreatedOnUtc < createdBeforeUtc)
            .OrderBy(t => t.CreatedOnUtc)
            .ThenBy(t => t.Id)
            .Take(maxCount > 0 ? maxCount : PaytrailDefaults.ReconcileBatchSize)
            .ToListAsync();
    }

    /// <inheritdoc />
    public virtual async Task<int> ExpireTransactionsAsync(DateTime createdBeforeUtc)
    {
        var created = (int)PaytrailTransactionStatus.Created;
        var error = (int)PaytrailTransactionStatus.Error;
        // Selects at most 500 Created or Error rows older than the cutoff, in no set order.
        // Expired rows no longer match, so a caller can repeat the call until it returns fewer
        // than 500.
        var stale = await _transactionRepository.Table
            .Where(t => (t.StatusId == created || t.StatusId == error)
                && t.CreatedOnUtc < createdBeforeUtc)
            .Take(500)
            .ToListAsync();

        foreach (var transaction in stale)
        {
            // Only status and timestamp change here, so field capping is not applied. Each row
            // reads the clock separately.
            transaction.Status = PaytrailTransactionStatus.Expired;
            transaction.UpdatedOnUtc = DateTime.UtcNow;
        }

        // Skips the repository call when nothing matched. The return value is then 0.
        if (stale.Any())
            await _transactionRepository.UpdateAsync(stale, false);

        // Returns the number of rows expired in this call, not the total still waiting.
        return stale.Count;
    }

    #endregion

    #region Refunds

    /// <inheritdoc />
    public virtual async Task InsertRefundAsync(PaytrailRefund refund)
    {
        ArgumentNullException.ThrowIfNull(refund);

        var now = DateTime.UtcNow;
        // Same timestamp rule as InsertTransactionAsync: a preset CreatedOnUtc is kept, and
        // UpdatedOnUtc always gets the current time.
        if (refund.CreatedOnUtc == default)
            refund.CreatedOnUtc = now;
        refund.UpdatedOnUtc = now;
        CapRefundFields(refund);

        await _refundRepository.InsertAsync(refund, false);
    }

    /// <inheritdoc />
    public virtual async Task UpdateRefundAsync(PaytrailRefund refund)
    {
        ArgumentNullException.ThrowIfNull(refund);

        // CreatedOnUtc is preserved, and the text columns are capped again before saving.
        refund.UpdatedOnUtc = DateTime.UtcNow;
        CapRefundFields(refund);

        await _refundRepository.UpdateAsync(refund, false);
    }

    /// <inheritdoc />
    public virtual async Task<PaytrailRefund> GetRefundByStampAsync(string refundStamp)
    {
        if (string.IsNullOrWhiteSpace(refundStamp))
            return null;

        refundStamp = refundStamp.Trim();
        // Compared after trimming. A blank stamp returns null without a query.
        return await _refundRepository.Table
            .FirstOrDefaultAsync(r => r.RefundStamp == refundStamp);
    }

    /// <inheritdoc />
    public virtual async Task<PaytrailRefund> GetRefundByRefundTransactionIdAsync(string refundTransactionId)
    {
        if (string.IsNullOrWhiteSpace(refundTransactionId))
            return null;

        refundTransactionId = refundTransactionId.Trim();
        // If several refunds share a gateway refund id, the one with the highest Id wins.
        return await _refundRepository.Table
            .Where(r => r.RefundTransactionId == refundTransactionId)
            .OrderByDescending(r => r.Id)
            .FirstOrDefaultAsync();
    }

    /// <inheritdoc />
    public virtual async Task<IList<PaytrailRefund>> GetRefundsByOrderIdAsync(int orderId)
    {
        // A non-positive order id gives an empty list. Otherwise refunds come newest first, with
        // Id breaking ties.
        if (orderId <= 0)
            return new List<PaytrailRefund>();

        return await _refundRepository.Table
            .Where(r => r.OrderId == orderId)
            .OrderByDescending(r => r.CreatedOnUtc)
            .ThenByDescending(r => r.Id)
            .ToListAsync();
    }

    /// <inheritdoc />
    public virtual async Task<IList<PaytrailRefund>> GetRefundsByTransactionIdAsync(int transactionId)
    {
        // Filters on the local transaction Id, not the gateway id. Non-positive values give an
        // empty list.
        if (transactionId <= 0)
            return new List<PaytrailRefund>();

        return await _refundRepository.Table
            .Where(r => r.TransactionId == transactionId)
            .OrderByDescending(r => r.CreatedOnUtc)
            .ThenByDescending(r => r.Id)
            .ToListAsync();
    }

    /// <inheritdoc />
    public virtual async Task<IList<PaytrailRefund>> GetRefundsByPaytrailTransactionIdAsync(string paytrailTransactionId)
    {
        if (string.IsNullOrWhiteSpace(paytrailTransactionId))
            return new List<PaytrailRefund>();

        // The trimmed gateway id must match the stored value exactly. A blank id gives an empty
        // list instead of null.
        paytrailTransactionId = paytrailTransactionId.Trim();
        return await _refundRepository.Table
            .Where(r => r.PaytrailTransactionId == paytrailTransactionId)
            .OrderByDescending(r => r.CreatedOnUtc)
            .ThenByDescending(r => r.Id)
            .ToListAsync();
    }

    #endregion
}
