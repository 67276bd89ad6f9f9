/*
 * Holds the plugin's fixed settings as static read-only properties: the payment service base
 * address, test credentials, HTTP header and query names, route names paired with their URL paths,
 * locale resource keys, cache key templates, timing and retry counts, and field length limits.
 * Every member is an expression-bodied getter, so its value is worked out again on each read.
 * ApiBaseUrl therefore checks the PAYTRAIL_API_URL environment variable on every access and falls
 * back to the built-in address when that variable is unset. Nested static classes group the view
 * names, resource names and refund callback strings, and no member keeps state between reads.
 */
using System.Globalization;

namespace MelveVo.Plugin.Payments.PaytrailPayment;

public static class PaytrailDefaults
{
    /// <summary>
    /// Only a null result falls back to the default, because ?? replaces nothing else; a variable
    /// that is set to an empty string is returned as it is.
    /// </summary>
    public static string ApiBaseUrl => Environment.GetEnvironmentVariable("PAYTRAIL_API_URL") ?? "https://services.paytrail.com";

    //test
    public static int TestMerchantId => 375917;
    public static string TestSecretKey => "SAIPPUAKAUPPIAS";
    public static string Algorithm => "sha256";
    public static string PlatformName => "PayTrail-Official";
    /// <summary>
    /// decimal.One formatted with "0.00" under the invariant culture always gives "1.00", so the
    /// value ends in "/1.00-beta" whatever the server's locale is.
    /// </summary>
    public static string UserAgent => "PayTrail-Official-Nopcommerce-Plugin/" + decimal.One.ToString("0.00", CultureInfo.InvariantCulture) + "-beta";

    // API paths and wire names
    public static string ProvidersUrl => "/merchants/payment-providers";
    public static string GroupedProvidersUrl => "/merchants/grouped-payment-providers";
    public static string PaymentUrl => "/payments";
    public static string QueryAmount => "amount";
    /// <summary>
    /// The checkout-account, -algorithm, -method, -nonce, -timestamp and -transaction-id names
    /// below all begin with this prefix, while signature, platform-name and request-id do not.
    /// </summary>
    public static string HeaderPrefix => "checkout-";
    public static string HeaderAccount => "checkout-account";
    public static string HeaderAlgorithm => "checkout-algorithm";
    public static string HeaderMethod => "checkout-method";
    public static string HeaderNonce => "checkout-nonce";
    public static string HeaderTimestamp => "checkout-timestamp";
    public static string HeaderTransactionId => "checkout-transaction-id";
    public static string HeaderSignature => "signature";
    public static string HeaderPlatform => "platform-name";
    public static string HeaderRequestId => "request-id";
    public static string ContentType => "application/json";
    public static string LanguageFallback => "EN";
    public static string FingerprintSeparator => "|";
    public static string ProviderIdSeparator => ",";
    public static string GetPaymentDataOrigin => "Query";
    /// <summary>
    /// Has the same text as RefundResult.Ok, but the two are separate literals, so changing one
    /// leaves the other as it is.
    /// </summary>
    public static string MarkedOrderAsPaidStatus => "ok";
    public static string Unknown => "unknown";

    public static int RequestTimeoutSeconds => 30;
    public static string Currency => "EUR";
    public static long MaxAmountMinor => 99999998; // 999 999.98 €

    // Session
    public static string SessionToken => "PaytrailPayment.Token";

    // Localization resource keys / names
    public static string ProviderFieldName => "Payment.Plugin.Paytrail.ProviderId";
    public static string ProviderCustomValue => "__PAYTRAIL__";

    // Provider cache
    public static string ProvidersCacheKey => "Payment.Paytrail.PaymentProviders.{0}.{1}.{2}";
    /// <summary>
    /// This template holds one {0} placeholder, while ProvidersCacheKey above holds three; calling
    /// string.Format with fewer arguments than the highest placeholder index needs throws a
    /// FormatException.
    /// </summary>
    public static string AllProvidersCacheKey => "Payment.Paytrail.PaymentProviders.All.{0}";
    public static int ProvidersCacheMinutes => 10;

    /// <summary>
    /// Because the getter uses a collection expression, each read builds a new five-element array,
    /// so a caller that reorders or changes it alters only its own copy.
    /// </summary>
    public static string[] GroupOrder => ["mobile", "bank", "creditcard", "jokeri", "other"];

    // Views and store routes
    public static string PaymentInfoViewComponentName => "PaymentInfo";
    /// <summary>
    /// These are bare view names with no folder or file extension.
    /// </summary>
    public static class ViewPaths
    {
        public static string Error => "Error";
        public static string Pending => "Pending";
        public static string ProviderForm => "ProviderForm";
    }

    public static string CheckoutConfirmRoute => "CheckoutConfirm";
    public static string ResumeCheckoutRoute => "Checkout";
    public static string OpcRouteName => "CheckoutOnePage";
    public static string TopicPopupRoute => "TopicPopup";
    public static string TermsOfServiceTopicSystemName => "ConditionsOfUse";
    public static string RouteNameRouteValueKey => "routeName";

    // Locale resource names
    public static string DefaultReturnText => "MelveVo.Paytrail.Return.Default";
    public static string ReturnToCheckout => "MelveVo.Paytrail.Return.Checkout";
    public static string OrderFailed => "MelveVo.Paytrail.Error.OrderFailed";
    public static string Refunded => "MelveVo.Paytrail.Error.Refunded";
    public static string OrderNotFoundOrAlreadyPaid => "MelveVo.Paytrail.Error.OrderNotFoundOrAlreadyPaid";
    public static string CantGetPaymentInfo => "MelveVo.Paytrail.Error.CantGetPaymentInfo";
    public static string CantGetPaymentInfoFromSystem => "MelveVo.Paytrail.Error.CantGetPaymentInfoFromSystem";
    public static string CantGetPaymentSettings => "MelveVo.Paytrail.Error.CantGetPaymentSettings";
    public static string TermsNotAccepted => "MelveVo.Paytrail.Error.TermsNotAccepted";
    public static string InvalidReturnCallback => "MelveVo.Paytrail.Error.InvalidReturnCallback";
    public static string PaymentFailed => "MelveVo.Paytrail.Error.PaymentFailed";
    public static string PaymentFailedRetry => "MelveVo.Paytrail.Error.PaymentFailedRetry";

    public static class ResourceNames
    {
        public static string NoCredentials => "MelveVo.Paytrail.Error.NoCredentials";
        public static string CartEmpty => "MelveVo.Paytrail.Error.CartEmpty";
    }

    // Refund callback: query names, result query name, result values and note fragments
    public static class RefundQuery
    {
        public static string RefundStampParam => "checkout-stamp";
        /// <summary>
        /// Uses the same string as HeaderTransactionId, here as a query parameter name rather than
        /// a header.
        /// </summary>
        public static string RefundTransactionIdParam => "checkout-transaction-id";
    }

    public static class RefundResultQuery
    {
        public static string ResultParam => "checkout-status";
    }

    public static class RefundResult
    {
        public static string Ok => "ok";
        public static string Fail => "fail";
        public static string Cancel => "cancel";
        public static string OkMessage => "Refund completed by Paytrail.";
        /// <summary>
        /// When joined around a status value, the prefix and suffix give, for example, "Refund not
        /// completed by Paytrail (status 'fail').".
        /// </summary>
        public static string FailMessagePrefix => "Refund not completed by Paytrail (status '";
        public static string FailMessageSuffix => "').";
        public static string NotePrefix => "Paytrail refund ";
        public static string NoteStampSeparator => ":";
        public static string NoteReceivedSuffix => " - refund result received from Paytrail.";
        public static string NoteRejectedSuffix => " was rejected by Paytrail after it was booked: check the refunded amount of the order.";
    }

    // Redirect handler
    public static string RedirectHandlerRoute => "Plugins/Paytrail/RedirectHandler";
    /// <summary>
    /// Each ...Url below is its matching ...Route in lower case, with a leading and a trailing
    /// slash. Both are plain literals, so renaming a route means editing its URL as well.
    /// </summary>
    public static string RedirectHandlerUrl => "/plugins/paytrail/redirecthandler/";

    // Start payment
    public static string StartPaymentRoute => "Plugins/Paytrail/StartPayment";
    public static string StartPaymentUrl => "/plugins/paytrail/startpayment/";

    // Return
    public static string ReturnSuccessRoute => "Plugins/Paytrail/ReturnSuccess";
    public static string ReturnSuccessUrl => "/plugins/paytrail/returnsuccess/";
    public static string ReturnCancelRoute => "Plugins/Paytrail/ReturnCancel";
    public static string ReturnCancelUrl => "/plugins/paytrail/returncancel/";

    // Callback
    public static string CallbackSuccessRoute => "Plugins/Paytrail/CallbackSuccess";
    public static string CallbackSuccessUrl => "/plugins/paytrail/callbacksuccess/";
    public static string CallbackCancelRoute => "Plugins/Paytrail/CallbackCancel";
    public static string CallbackCancelUrl => "/plugins/paytrail/callbackcancel/";

    // Refund
    public static string RefundCallbackSuccessRoute => "Plugins/Paytrail/RefundCallbackSuccess";
    public static string RefundCallbackSuccessUrl => "/plugins/paytrail/refundcallbacksuccess/";
    public static string RefundCallbackCancelRoute => "Plugins/Paytrail/RefundCallbackCancel";
    public static string RefundCallbackCancelUrl => "/plugins/paytrail/refundcallbackcancel/";

    /// <summary>
    /// Taken together, 10 attempts spaced 3 seconds apart cover about 30 seconds.
    /// </summary>
    public static int PendingRefreshSeconds => 3;
    public static int PendingMaxAttempts => 10;

    /// <summary>
    /// Duration for which a stored PaymentId (Paytrail transactionId) remains reusable if the user retries checkout before payment completion.
    /// </summary>
    public static int OrderGuidReuseMinutes => 120;

    // Create order locking
    public static string CreateOrderLockKey => "PaytrailPayment.CreateOrder";
    public static int CreateOrderLockSeconds => 60;
    /// <summary>
    /// At 500 ms each, 20 retries add up to 10 seconds, which is well inside the 60-second lock
    /// duration above.
    /// </summary>
    public static int CreateOrderWaitRetries => 20;
    public static int CreateOrderWaitDelayMs => 500;
    public static int MaxOrderAttempts => 3;

    /// <summary>
    /// Six retries at 500 ms each span about 3 seconds.
    /// </summary>
    public static int OrderLookupRetries => 6;
    public static int OrderLookupDelayMs => 500;

    public static string TaskType => "MelveVo.Plugin.Payments.PaytrailPayment.PaytrailReconciliationTask";
    public static string TaskName => "Paytrail reconciliation";
    /// <summary>
    /// 600 seconds is 10 minutes, the same span as ReconcileMinAgeMinutes. The age window runs from
    /// 10 minutes up to 48 hours, and ReconcilePendingMaxAgeDays allows 14 days.
    /// </summary>
    public static int TaskSeconds => 600;
    public static int ReconcileMinAgeMinutes => 10;
    public static int ReconcileMaxAgeHours => 48;
    public static int ReconcileBatchSize => 50;
    public static int ReconcilePendingMaxAgeDays => 14;

    // Delayed callback processing
    public static int MaxCallbackDelay => 900;
    /// <summary>
    /// The default of 30 sits below the cap of 900, which is given in the same units.
    /// </summary>
    public static int DefaultCallbackDelay => 30;

    public static int RefundDoubleClickSeconds => 60;

    // Field length constraints
    public static int StampMaxLength => 200;
    /// <summary>
    /// These are plain numbers only; nothing in this class truncates or checks a value against
    /// them.
    /// </summary>
    public static int ReferenceMaxLength => 200;
    public static int EmailMaxLength => 200;
    public static int NameMaxLength => 50;
    public static int PhoneMaxLength => 30;
    public static int CompanyNameMaxLength => 100;
    public static int StreetAddressMaxLength => 50;
    public static int PostalCodeMaxLength => 15;
    public static int CityMaxLength => 30;
    public static int CountyMaxLength => 200;
    public static int ProductCodeMaxLength => 100;
    public static int ItemDescriptionMaxLength => 1000;
    public static int CategoryMaxLength => 100;
    public static int RedirectUrlMaxLength => 300;
    public static int CallbackUrlMaxLength => 300;
    public static int ProviderIdMaxLength => 50;
}
