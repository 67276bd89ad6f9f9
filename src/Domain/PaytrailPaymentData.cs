/*
 * Holds parsed Paytrail callback values and sorts the status string into a few flags.
 */
namespace MelveVo.Plugin.Payments.PaytrailPayment.Domain
{
    /// <summary>
    /// Parsed Paytrail callback data
    /// </summary>
    public class PaytrailPaymentData
    {
        public string Status { get; set; }
        public string TransactionId { get; set; }
        public long Amount { get; set; }
        public string Provider { get; set; }
        public string Reference { get; set; }
        public string Stamp { get; set; }
        public string Origin { get; set; }

        /// <summary>
        /// Trims Status and compares it without regard to case, treating null as empty, so " OK "
        /// counts as ok and a null status matches none of the flags.
        /// </summary>
        private bool Is(string status) => string.Equals((Status ?? "").Trim(), status, StringComparison.OrdinalIgnoreCase);

        public bool IsNew => Is("new");

        public bool IsOk => Is("ok");

        public bool IsFail => Is("fail");

        /// <summary>
        /// Both pending and delayed count as pending, so IsStarted is true for either of them.
        /// </summary>
        public bool IsPending => Is("pending") || Is("delayed");

        /// <summary>True, if the payment is okay or pending</summary>
        public bool IsStarted => IsOk || IsPending;
    }
}
