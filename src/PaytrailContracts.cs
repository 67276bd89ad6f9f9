/*
 * Declares the plugin's shared states and three service contracts: license, order-creation,
 * callback, confirmation, item-sending, refund and transaction-lifecycle values. The API client
 * contract covers the remote calls: list providers, create a payment, read a payment and request a
 * refund. Each call takes credentials as an argument. The manager contract builds those
 * credentials from per-store settings and drives checkout, callbacks, reconciliation and refunds
 * through the client. The transaction service contract stores transaction and refund records and
 * finds them by stamp, remote id, order id or order guid, so callbacks and reconciliation can find
 * what payment creation saved.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Directory;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Stores;
using Nop.Services.Payments;

namespace MelveVo.Plugin.Payments.PaytrailPayment
{
	/// <summary>
	/// Paytrail plugin license status.
	/// </summary>
	public enum LicenseStatus
	{
		/// <summary>
		/// The values are explicit and not contiguous: no member has the value 2, so casting 2 to
		/// this type yields a value with no name.
		/// </summary>
		Unregistered = 0,
		Registered = 1,
		Expired = 3,
		BadProof = 4,
		BadSerialNumber = 5,
		Development = 6,
		ContactToSupport = 7,
		TrialExpired = 8
	}
}

namespace MelveVo.Plugin.Payments.PaytrailPayment.Domain
{
	/// <summary>When the nopCommerce order is placed: before the payment, or after Paytrail reports it paid.</summary>
	public enum CreateOrderMode
	{
		BeforePayment,
		AfterPayment = 2
	}

	/// <summary>
	/// Returned by both ProcessCallbackAsync and ProcessRefundCallbackAsync.
	/// </summary>
	public enum PaytrailCallbackResult
	{
		Ok,
		BadRequest,
		Retry
	}

	/// <summary>
	/// Outcome of confirming/updating transaction data from a payment result (callback or direct call).
	/// </summary>
	public enum PaytrailConfirmState
	{
		/// <summary>Payment confirmed paid and order processed.</summary>
		Paid,
		/// <summary>Not yet paid (e.g. online provider pending) - ignored, customer not released.</summary>
		Pending,
		/// <summary>Payment failed/cancelled - order cancelled.</summary>
		Failed,
		/// <summary>Paid but order already processed (duplicate callback).</summary>
		Final,
		/// <summary>Another request is confirming the payment and no order exists yet.</summary>
		InProgress,
		/// <summary>Not paid: the payment is new or failed.</summary>
		NotPaid
	}

	/// <summary>Whether order line items are sent to Paytrail.</summary>
	public enum PaytrailItemsMode
	{
		/// <summary>No items are sent.</summary>
		None,
		Detailed,
		Summary
	}

	/// <summary>State of a Paytrail refund.</summary>
	public enum PaytrailRefundStatus
	{
		Requested,
		Completed = 10,
		Rejected = 20,
		Unknown = 30
	}

	/// <summary>Lifecycle of a Paytrail transaction.</summary>
	public enum PaytrailTransactionStatus
	{
		/// <summary>Created in nopCommerce, Paytrail call not yet (or not successfully) made.</summary>
		Created,
		/// <summary>Paytrail created; awaiting payment/callback.</summary>
		Pending = 10,
		/// <summary>Paid at Paytrail.</summary>
		Paid = 20,
		Failed = 30,
		OrderFailed = 40,
		Expired = 50,
		Error = 60,
		Duplicate = 70,
		Refunded = 80
	}
}

namespace MelveVo.Plugin.Payments.PaytrailPayment.Services
{
	/// <summary>
	/// Credentials are passed on every call rather than read from settings;
	/// IPaytrailPaymentManager.GetCredentials builds them. Amounts are in minor units, so 12.50 in
	/// a two-decimal currency is sent as 1250.
	/// </summary>
	public interface IPaytrailApiClient
	{
		/// <summary>List available payment providers (optionally filtered by amount in minor units).</summary>
		Task<IList<Domain.Api.PaytrailProvider>> GetProvidersAsync(Domain.PaytrailCredentials credentials, long? amount);

		/// <summary>Provider groups.</summary>
		Task<Domain.Api.PaytrailGroupedProvidersResponse> GetGroupedProvidersAsync(Domain.PaytrailCredentials credentials, long? amount, string language);

		/// <summary>Create a payment and obtain the hosted checkout redirect URL.</summary>
		Task<Domain.Api.PaytrailCreatePaymentResponse> CreatePaymentAsync(Domain.PaytrailCredentials credentials, Domain.Api.PaytrailCreatePaymentRequest request);

		/// <summary>Fetch payment state by transaction id.</summary>
		Task<Domain.Api.PaytrailPaymentInfo> GetPaymentAsync(Domain.PaytrailCredentials credentials, string transactionId);

		/// <summary>Request a refund.</summary>
		Task<Domain.Api.PaytrailRefundResponse> RefundAsync(Domain.PaytrailCredentials credentials, string transactionId, Domain.Api.PaytrailRefundRequest request);
	}

	/// <summary>
	/// Most members take the settings returned by LoadSettingsAsync for a store.
	/// GetOrderAmountAsync returns both the minor-unit amount used in requests and the decimal
	/// amount. The two create methods return the new transaction record together with the response
	/// that carries the redirect URL. ProcessPaymentResultAsync, ProcessCallbackAsync,
	/// ReconcileAsync and the refund members then act on the records those calls created.
	/// </summary>
	public interface IPaytrailPaymentManager
	{
		/// <summary>Loads settings for the given store.</summary>
		Task<PaytrailPaymentSettings> LoadSettingsAsync(int storeId);

		/// <summary>True when a merchant id + secret key are configured.</summary>
		bool HasCredentials(PaytrailPaymentSettings settings);

		/// <summary>Builds credentials from settings.</summary>
		Domain.PaytrailCredentials GetCredentials(PaytrailPaymentSettings settings);

		/// <summary>Builds the callback URL set.</summary>
		Domain.Api.PaytrailCallbackUrls GetCallbackUrls();

		/// <summary>
		/// Refund counterpart of GetCallbackUrls. It returns the same URL-set type, pointing at the
		/// refund results that ProcessRefundCallbackAsync handles.
		/// </summary>
		Domain.Api.PaytrailCallbackUrls GetRefundCallbackUrls();

		/// <summary>True when the URL is HTTPS and not local/private.</summary>
		bool IsHttpsPublic(string url);

		/// <summary>Currency used for Paytrail charges.</summary>
		Task<Currency> GetChargeCurrencyAsync(PaytrailPaymentSettings settings, Currency workingCurrency);

		/// <summary>Computes order total and converts to minor units in the charge currency.</summary>
		Task<(long amountMinor, decimal currencyRate)> GetOrderAmountAsync(Order order, PaytrailPaymentSettings settings);

		/// <summary>Provider groups available for an amount.</summary>
		Task<Domain.Api.PaytrailGroupedProvidersResponse> GetCheckoutProvidersAsync(PaytrailPaymentSettings settings, long amountMinor, string language);

		/// <summary>Flat provider list (all) for admin display/selection.</summary>
		Task<IList<Domain.Api.PaytrailProvider>> GetAllProvidersAsync(PaytrailPaymentSettings settings);

		/// <summary>True when the provider id is enabled in settings.</summary>
		bool IsProviderEnabled(PaytrailPaymentSettings settings, string providerId);

		/// <summary>Human provider name for an id, localized to the language id.</summary>
		Task<string> GetProviderNameAsync(int storeId, string providerId, int languageId);

		/// <summary>Pending payment-method selection from an order's custom values, or null.</summary>
		string GetSelectionFromOrder(Order order);

		/// <summary>Resolves the provider the customer chose.</summary>
		Domain.Api.PaytrailProvider GetChosenProvider(Domain.Api.PaytrailCreatePaymentResponse response, Domain.PaytrailTransaction transaction);

		/// <summary>Cart warnings from Paytrail requirements. Empty when ready.</summary>
		Task<IList<string>> GetCartWarningsAsync(IList<ShoppingCartItem> cart, Customer customer, Store store, PaytrailPaymentSettings settings);

		/// <summary>
		/// Prices the cart for after-payment checkout; the quote is passed to CreatePaymentForCartAsync
		/// with the same cart.
		/// </summary>
		Task<Domain.PaytrailCartQuote> BuildCartQuoteAsync(IList<ShoppingCartItem> cart, Customer customer, Store store, PaytrailPaymentSettings settings);

		/// <summary>
		/// Creates the Paytrail payment for an existing order
		/// and returns both the Transaction and the response (with redirect URL).
		/// </summary>
		Task<(Domain.PaytrailTransaction Transaction, Domain.Api.PaytrailCreatePaymentResponse Response)> CreatePaymentForOrderAsync(
			Order order, Customer customer, Domain.Api.PaytrailCallbackUrls redirectUrls);

		/// <summary>
		/// Checkout mode: creates the Paytrail payment for a cart.
		/// </summary>
		Task<(Domain.PaytrailTransaction Transaction, Domain.Api.PaytrailCreatePaymentResponse Response)> CreatePaymentForCartAsync(
			Domain.PaytrailCartQuote quote, IList<ShoppingCartItem> cart, Customer customer, Store store,
			Domain.Api.PaytrailCallbackUrls redirectUrls, string providerId);

		/// <summary>Confirm a payment result for any transaction.</summary>
		Task<Domain.PaytrailConfirmResult> ProcessPaymentResultAsync(Domain.PaytrailTransaction transaction, Domain.PaytrailPaymentData data, string source);

		/// <summary>Gets payment data for the given transaction.</summary>
		Task<Domain.PaytrailPaymentData> GetPaymentDataAsync(Domain.PaytrailTransaction transaction);

		/// <summary>In test mode, confirms the payment data.</summary>
		Task<Domain.PaytrailPaymentData> ConfirmTestModeDataAsync(PaytrailPaymentSettings settings, Domain.PaytrailTransaction transaction, Domain.PaytrailPaymentData data);

		/// <summary>Parses payment data from the return/callback query string.</summary>
		Domain.PaytrailPaymentData GetPaymentDataFromQuery(IQueryCollection query);

		/// <summary>True when the query has a valid Paytrail signature.</summary>
		Task<bool> VerifyQueryAsync(IQueryCollection query, PaytrailPaymentSettings settings);

		/// <summary>Confirm a payment result from the callback or return URL query string.</summary>
		Task<Domain.PaytrailCallbackResult> ProcessCallbackAsync(IQueryCollection query);

		/// <summary>
		/// Reconciles pending Paytrail transactions that never got a result.
		/// </summary>
		Task ReconcileAsync();

		/// <summary>Gets the nopCommerce order by order guid.</summary>
		Task<Order> GetNopCommerceOrderAsync(Guid orderGuid);

		/// <summary>Refunds a transaction through the Paytrail refunds API and records the refund.</summary>
		Task<RefundPaymentResult> RefundAsync(RefundPaymentRequest refundPaymentRequest);

		/// <summary>Confirm a refund result from the callback query string.</summary>
		Task<Domain.PaytrailCallbackResult> ProcessRefundCallbackAsync(IQueryCollection query, string result);

		/// <summary>Saves an order note with the given text.</summary>
		Task SaveOrderNoteAsync(Order order, string note, bool error = false, bool displayToCustomer = false);
	}

	/// <summary>
	/// Stores transaction and refund records. The order lookups return lists because one order can
	/// have several transactions, for example after a retried payment.
	/// </summary>
	public interface IPaytrailTransactionService
	{
		/// <summary>
		/// Insert and update are separate calls: a record is inserted once, and later status
		/// changes go through UpdateTransactionAsync.
		/// </summary>
		Task InsertTransactionAsync(Domain.PaytrailTransaction transaction);
		Task UpdateTransactionAsync(Domain.PaytrailTransaction transaction);

		Task<Domain.PaytrailTransaction> GetTransactionByIdAsync(int id);
		/// <summary>
		/// Lookups by two different keys: the stamp held on the record, and the remote transaction
		/// id used by GetPaymentAsync and RefundAsync on the API client.
		/// </summary>
		Task<Domain.PaytrailTransaction> GetTransactionByStampAsync(string stamp);
		Task<Domain.PaytrailTransaction> GetTransactionByPaytrailIdAsync(string paytrailTransactionId);
		Task<IList<Domain.PaytrailTransaction>> GetTransactionsByOrderGuidAsync(Guid orderGuid);
		Task<IList<Domain.PaytrailTransaction>> GetTransactionsByOrderIdAsync(int orderId);

		/// <summary>Reusable Paytrail transaction for the customer/cart/store created since the given time.</summary>
		Task<Domain.PaytrailTransaction> GetReusableAfterPaymentTransactionAsync(int customerId, int storeId, string fingerprint, DateTime sinceUtc);

		/// <summary>Unresolved transactions in the Paytrail re-read window.</summary>
		Task<IList<Domain.PaytrailTransaction>> GetTransactionsToReconcileAsync(DateTime fromUtc, DateTime pendingFromUtc, DateTime toUtc, int maxCount);

		/// <summary>Pending/Created transactions created before the given time.</summary>
		Task<IList<Domain.PaytrailTransaction>> GetStalePendingTransactionsAsync(DateTime createdBeforeUtc, int maxCount);

		/// <summary>
		/// Marks Created and Error transactions created before the given time as Expired; returns how
		/// many.
		/// </summary>
		Task<int> ExpireTransactionsAsync(DateTime createdBeforeUtc);

		/// <summary>
		/// Refunds are separate records. They are found by refund stamp, by remote refund
		/// transaction id, by order id, by local transaction id or by remote payment transaction
		/// id, so a refund callback can locate both the refund and its payment.
		/// </summary>
		Task InsertRefundAsync(Domain.PaytrailRefund refund);
		Task UpdateRefundAsync(Domain.PaytrailRefund refund);
		Task<Domain.PaytrailRefund> GetRefundByStampAsync(string refundStamp);
		Task<Domain.PaytrailRefund> GetRefundByRefundTransactionIdAsync(string refundTransactionId);
		Task<IList<Domain.PaytrailRefund>> GetRefundsByOrderIdAsync(int orderId);
		Task<IList<Domain.PaytrailRefund>> GetRefundsByTransactionIdAsync(int transactionId);
		Task<IList<Domain.PaytrailRefund>> GetRefundsByPaytrailTransactionIdAsync(string paytrailTransactionId);
	}
}
