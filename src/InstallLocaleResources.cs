/*
 * Holds the plugin's English locale texts and adds them to the localization service. Resources
 * maps each resource key to its text, and UpdateAsync sends the whole set in one call. The payment
 * processor calls UpdateAsync on install. On uninstall it deletes the same key set. The keys use
 * several prefixes, and the cart-check keys are the English sentences themselves.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Nop.Core.Infrastructure;
using Nop.Services.Localization;

namespace MelveVo.Plugin.Payments.PaytrailPayment;

/// <summary>
/// The plugin's English locale resources: one text for every resource key the plugin uses.
/// </summary>
public static class InstallLocaleResources
{
    /// <summary>
    /// The property has an expression body, so each read builds a new dictionary, and callers can't
    /// change a shared copy. Entries use indexer assignment, so a repeated key would replace the
    /// earlier text instead of throwing. The default comparer is case-sensitive, so
    /// "Plugins.MelveVo.Payments.PaytrailPayment.Group.other" and "...Group.Other" are two separate
    /// entries. Texts with {0} or {1} are format strings. The caller must supply those arguments,
    /// as in "Order {0} cannot be paid: its payment status is {1}.". The cart-check entries map
    /// each sentence to itself, so the key and its English text are identical.
    /// </summary>
    public static Dictionary<string, string> Resources => new()
    {
        // configuration page fields
        ["Admin.MelveVo.Plugin.Payments.PaytrailPayment.TestMode"] = "Test mode",
        ["Admin.MelveVo.Plugin.Payments.PaytrailPayment.MerchantId"] = "Merchant ID",
        ["Admin.MelveVo.Plugin.Payments.PaytrailPayment.SecretKey"] = "Secret key",
        ["Admin.MelveVo.Plugin.Payments.PaytrailPayment.CallbackUrl"] = "Callback URL",
        ["Admin.MelveVo.Plugin.Payments.PaytrailPayment.RefundCallbackUrl"] = "Refund callback URL",
        ["Admin.MelveVo.Plugin.Payments.PaytrailPayment.CreateOrderMode"] = "Create order",
        ["Admin.MelveVo.Plugin.Payments.PaytrailPayment.SkipPaymentInfo"] = "Skip payment info",
        ["Admin.MelveVo.Plugin.Payments.PaytrailPayment.ShowProviders"] = "Show payment methods at checkout",
        ["Admin.MelveVo.Plugin.Payments.PaytrailPayment.EnabledProviders"] = "Enabled payment methods",
        ["Admin.MelveVo.Plugin.Payments.PaytrailPayment.RedirectionTip"] = "Redirection tip",
        ["Admin.MelveVo.Plugin.Payments.PaytrailPayment.SendItems"] = "Send order items",
        ["Admin.MelveVo.Plugin.Payments.PaytrailPayment.UseFinnishReference"] = "Use Finnish reference number",
        ["Admin.MelveVo.Plugin.Payments.PaytrailPayment.CallbackDelay"] = "Callback delay (seconds)",
        ["Admin.MelveVo.Plugin.Payments.PaytrailPayment.SupportMultiCurrency"] = "Support multiple currencies",
        ["Admin.MelveVo.Plugin.Payments.PaytrailPayment.AutoRefundUnusedPayments"] = "Refund unused payments automatically",
        ["Admin.MelveVo.Plugin.Payments.PaytrailPayment.RefundEmailFallback"] = "Send the customer's e-mail with refunds",
        ["Admin.MelveVo.Plugin.Payments.PaytrailPayment.AdditionalFee"] = "Additional fee",
        ["Admin.MelveVo.Plugin.Payments.PaytrailPayment.AdditionalFeePercentage"] = "Additional fee as a percentage",
        ["Admin.MelveVo.Plugin.Payments.PaytrailPayment.showDebugInfo"] = "Write debug log",
        ["Admin.MelveVo.Plugin.Payments.PaytrailPayment.SerialNumber"] = "Serial number",
        ["Admin.MelveVo.Plugin.Payments.PaytrailPayment.StoreUrl"] = "Store URL",

        // configuration page messages
        ["MelveVo.Paytrail.ConfigSaveSuccessfully"] = "The configuration was saved.",
        ["MelveVo.Paytrail.CallbackDelayCapped"] = "The callback delay was capped to {0} seconds.",
        ["MelveVo.Paytrail.WarnMissingCredentials"] = "Enter the merchant ID and secret key, or turn on test mode.",
        ["MelveVo.Paytrail.PrimaryCurrencyNotSupported"] = "The primary store currency {0} is not supported by Paytrail (EUR only).",
        ["MelveVo.Paytrail.Info.ModeTest"] = "Test mode (Paytrail test account)",
        ["MelveVo.Paytrail.Info.ModeLive"] = "Live mode",
        ["MelveVo.Paytrail.Info.TestModeActive"] = "Paytrail test mode is on: no real payments are made.",
        ["MelveVo.Paytrail.Info.CallbackNotHttps"] = "The callback URL is not https: Paytrail calls only https addresses.",
        ["MelveVo.Paytrail.Info.CallbackLocal"] = "The callback URL points to this machine: Paytrail cannot reach it.",
        ["MelveVo.Paytrail.Provider.LoadFailedNoCredentials"] = "Payment methods cannot be loaded without credentials.",
        ["MelveVo.Paytrail.Provider.LoadFailedGeneric"] = "Payment methods could not be loaded: {0}",
        ["MelveVo.Paytrail.Provider.LoadEmpty"] = "Paytrail returned no payment methods.",
        ["MelveVo.Paytrail.Provider.TestSuccess"] = "Connection works: {0} payment methods available. The credentials were saved.",
        ["MelveVo.Paytrail.Provider.TestSuccessTestMode"] = "Connection works with the Paytrail test account: {0} payment methods available. The saved credentials were not changed.",
        ["MelveVo.Paytrail.Provider.Group.mobile"] = "Mobile payment methods",
        ["MelveVo.Paytrail.Provider.Group.bank"] = "Bank payment methods",
        ["MelveVo.Paytrail.Provider.Group.creditcard"] = "Payment cards",
        ["MelveVo.Paytrail.Provider.Group.jokeri"] = "Jokeri",
        ["MelveVo.Paytrail.Provider.Group.other"] = "Other payment methods",
        ["MelveVo.Paytrail.Provider.Group.UNKNOWN"] = "Other",
        ["Plugins.MelveVo.Payments.PaytrailPayment.Group.mobile"] = "Mobile payment methods",
        ["Plugins.MelveVo.Payments.PaytrailPayment.Group.bank"] = "Bank payment methods",
        ["Plugins.MelveVo.Payments.PaytrailPayment.Group.creditcard"] = "Payment cards",
        ["Plugins.MelveVo.Payments.PaytrailPayment.Group.jokeri"] = "Jokeri",
        ["Plugins.MelveVo.Payments.PaytrailPayment.Group.other"] = "Other payment methods",
        ["Plugins.MelveVo.Payments.PaytrailPayment.Group.Other"] = "Other payment methods",

        // checkout and return pages
        ["MelveVo.Paytrail.PaymentMethodDescription"] = "Pay with Paytrail: online bank, mobile payment or card.",
        ["MelveVo.Paytrail.Error.PayWithButton"] = "Please pay with the Paytrail button: the order is placed once the payment is made.",
        ["MelveVo.Paytrail.Return.Default"] = "Back to the order",
        ["MelveVo.Paytrail.Return.Checkout"] = "Back to checkout",
        ["MelveVo.Paytrail.Error.OrderFailed"] = "The payment was made but the order could not be placed:<br />{0}",
        ["MelveVo.Paytrail.Error.Refunded"] = "The order could not be placed and the payment was refunded:<br />{0}",
        ["MelveVo.Paytrail.Error.OrderNotFoundOrAlreadyPaid"] = "Order {0} cannot be paid: its payment status is {1}.",
        ["MelveVo.Paytrail.Error.CantGetPaymentInfo"] = "The payment could not be started at Paytrail: {0}",
        ["MelveVo.Paytrail.Error.CantGetPaymentInfoFromSystem"] = "The payment could not be started: {0}",
        ["MelveVo.Paytrail.Error.CantGetPaymentSettings"] = "Paytrail payments are not configured.",
        ["MelveVo.Paytrail.Error.TermsNotAccepted"] = "Please accept the terms of service.",
        ["MelveVo.Paytrail.Error.InvalidReturnCallback"] = "The payment result could not be verified.",
        ["MelveVo.Paytrail.Error.PaymentFailed"] = "The payment was cancelled or failed.",
        ["MelveVo.Paytrail.Error.PaymentFailedRetry"] = "The payment was cancelled or failed. Please try again.",
        ["MelveVo.Paytrail.Error.NoCredentials"] = "Paytrail credentials are not configured.",
        ["MelveVo.Paytrail.Error.CartEmpty"] = "The shopping cart is empty.",
        ["Plugins.MelveVo.Payments.PaytrailPayment.CredentialsMissing"] = "Paytrail payments are not configured for this store.",
        ["Plugins.MelveVo.Payments.PaytrailPayment.UnsupportedCurrency"] = "Paytrail does not support the currency {0}.",
        ["Plugins.MelveVo.Payments.PaytrailPayment.RedirectionTip"] = "You will be redirected to Paytrail to complete the payment.",
        ["Plugins.MelveVo.Payments.Paytrail.Fields.PaymentProvider"] = "Payment provider",
        ["Plugins.MelveVo.PaytrailPayment.Order.Errors.NoFoundTransaction"] = "The Paytrail transaction was not found.",
        ["Plugins.Payments.PaytrailPayment.UnsupportedCurrency"] = "Paytrail does not support the currency {0}.",
        ["Plugins.Payments.PaytrailPayment.AmountNotPositive"] = "The amount to pay must be greater than zero.",
        ["Plugins.Payments.PaytrailPayment.AmountTooLarge"] = "The amount to pay is too large for Paytrail.",
        ["Plugins.Payments.PaytrailPayment.Message.MissingEmail"] = "A valid e-mail address is required for Paytrail payments.",
        ["Plugins.Payments.PaytrailPayment.OrderPaidByOtherCustomer"] = "Order {0} was paid.",
        ["Plugins.DormeFenPayments.Paytrail.Errors.EmptyCart"] = "The shopping cart is empty.",
        ["Plugins.DormeFenPayments.Paytrail.Errors.CalculateTotal"] = "The order total could not be calculated.",
        ["Plugins.DormeFenPayments.Paytrail.Errors.PlaceOrder"] = "The order could not be placed.",
        ["Plugins.DormeFenPayments.Paytrail.Errors.PlaceOrderException"] = "The order could not be placed: {0}",
        ["ZENDATRA.Paytrail.Checkout.CustomerNotFound"] = "Customer {0} was not found.",

        // cart checks
        ["Shopping cart is empty."] = "Shopping cart is empty.",
        ["Invalid order total."] = "Invalid order total.",
        ["The minimum order subtotal amount is {0}"] = "The minimum order subtotal amount is {0}",
        ["The minimum order total amount is {0}"] = "The minimum order total amount is {0}",
        ["Billing address is not provided."] = "Billing address is not provided.",
        ["Please enter valid billing email."] = "Please enter valid billing email.",
        ["Shipping address or option is not selected."] = "Shipping address or option is not selected.",
        ["Currency '{0}' is not a supported Paytrail charge currency."] = "Currency '{0}' is not a supported Paytrail charge currency."
    };

    /// <summary>
    /// Adds the English resources, or updates them where they exist.
    /// </summary>
    public static async Task UpdateAsync()
    {
        // The class is static and can't take constructor injection, so the localization service is
        // resolved from the engine container. The whole dictionary goes in one call with no
        // language id argument. An existing key has its text updated rather than being added a
        // second time, so running UpdateAsync again is harmless.
        await EngineContext.Current.Resolve<ILocalizationService>().AddOrUpdateLocaleResourceAsync(Resources);
    }
}
