/*
 * Collects the literal strings exchanged with Paytrail, so status checks and return-URL parsing
 * compare against named constants instead of inline text, and ranks provider groups for display.
 * All members are static and hold no state, and GetGroupOrder reads its priority list from
 * PaytrailDefaults.GroupOrder.
 */
using System;

namespace MelveVo.Plugin.Payments.PaytrailPayment.Services
{
    /// <summary>
    /// Literal wire-format strings from the Paytrail API specification, kept in one place so
    /// no service or controller relies on magic strings.
    /// </summary>
    public static class PaytrailCodes
    {
        #region Transaction status (Transaction.status)

        public const string StatusNew = "new";
        public const string StatusOk = "ok";
        public const string StatusFail = "fail";
        public const string StatusPending = "pending";
        public const string StatusDelayed = "delayed";

        #endregion

        #region Refund status

        /// <summary>
        /// Refund values repeat the transaction strings ok, pending and fail, but stay separate so
        /// each comparison names the field it reads.
        /// </summary>
        public const string RefundOk = "ok";
        public const string RefundPending = "pending";
        public const string RefundFail = "fail";

        #endregion

        #region Redirect result outcome

        public const string ResultSuccess = "success";
        public const string ResultCancel = "cancel";

        #endregion

        #region Redirect callback query parameter names (wire format used verbatim)

        /// <summary>
        /// These names must match the return URL character for character, and signature is the only
        /// one without the checkout- prefix.
        /// </summary>
        public const string QueryAccount = "checkout-account";
        public const string QueryAlgorithm = "checkout-algorithm";
        public const string QueryAmount = "checkout-amount";
        public const string QueryStamp = "checkout-stamp";
        public const string QueryReference = "checkout-reference";
        public const string QueryTransactionId = "checkout-transaction-id";
        public const string QueryStatus = "checkout-status";
        public const string QueryProvider = "checkout-provider";
        public const string QuerySignature = "signature";

        #endregion

        #region Well-known payment provider ids

        public const string ProviderPayPal = "paypal";

        #endregion

        #region Group display order

        /// <summary>
        /// Position of a provider group in the PaytrailDefaults.GroupOrder priority list; a group
        /// absent from the list sorts after every known group.
        /// </summary>
        public static int GetGroupOrder(string group)
        {
            // Null is treated as empty text, and trimming plus lowercasing let " Mobile " match a
            // "mobile" entry, so only lowercase entries in GroupOrder can ever be found.
            var normalized = (group ?? "").Trim().ToLowerInvariant();
            var index = Array.IndexOf(PaytrailDefaults.GroupOrder, normalized);
            // An unknown group gets the list length, so it sorts after every known group, tied
            // with the other unknown groups.
            return index >= 0 ? index : PaytrailDefaults.GroupOrder.Length;
        }

        #endregion
    }
}
