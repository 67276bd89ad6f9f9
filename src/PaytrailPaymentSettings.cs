using Nop.Core.Configuration;
using MelveVo.Plugin.Payments.PaytrailPayment.Domain;

namespace MelveVo.Plugin.Payments.PaytrailPayment;

/// <summary>
/// Paytrail payment settings
/// </summary>
public class PaytrailPaymentSettings : ISettings
{
    #region Common

    /// <summary>
    /// Gets or sets value indicating whether to use the module in the test mode
    /// </summary>
    public bool TestMode { get; set; }

    /// <summary>
    /// Gets or sets the merchant's unique account number on Paytrail.
    /// </summary>
    public int MerchantId { get; set; }

    /// <summary>
    /// Gets or sets the secret key used along with the merchant ID to authenticate requests and responses.
    /// The shared secret key must match the merchant's account in Merchant administration.
    /// </summary>
    public string SecretKey { get; set; }

    /// <summary>
    /// Gets or sets when the nopCommerce order is placed: on confirm, before the payment (<see cref="CreateOrderMode.BeforePayment"/>),
    /// or after Paytrail reports the payment started on the StartPayment step paid (<see cref="CreateOrderMode.AfterPayment"/>).
    /// </summary>
    public CreateOrderMode CreateOrderMode { get; set; }

    /// <summary>
    /// Gets or sets value indicating whether to skip the payment info step during checkout.
    /// </summary>
    public bool SkipPaymentInfo { get; set; }

    /// <summary>
    /// Gets or sets value indicating whether to render available payment methods.
    /// </summary>
    public bool ShowProviders { get; set; }

    /// <summary>
    /// Gets or sets a list of system names of enabled payment providers, which should be rendered.
    /// </summary>
    public string EnabledProviders { get; set; }

    /// <summary>
    /// Gets or sets an additional message, which should be rendered under the title of the provider, depending on the language.
    /// </summary>
    public string RedirectionTip { get; set; }

    /// <summary>
    /// Gets or sets a value indicating whether to transmit items in a payment request.
    /// The items parameter lets merchant deliver a list of all items in a shopping cart to Paytrail services.
    /// </summary>
    public bool SendItems { get; set; }

    /// <summary>
    /// Gets or sets a value indicating whether to order reference number conforms to Finnish reference number standard.
    /// Omit leading zeros. The only allowed character is "0". Example: "411111111".
    /// </summary>
    public bool UseFinnishReference { get; set; }

    /// <summary>
    /// Gets or sets the delay in seconds before confirming the order for safety.
    /// Just to ensure that a possible payment callback has been processed before confirming the order.
    /// </summary>
    public int CallbackDelay { get; set; }

    /// <summary>
    /// Gets or sets a value indicating whether to enable multi-currency payments.
    /// The customer is able to pay in the chosen currency.
    /// After the successful payment, the generated payment reference is sent as a part of Paytrail response.
    /// Then, a payment reconciliation between nopCommerce and Paytrail websites can be performed.
    /// </summary>
    public bool SupportMultiCurrency { get; set; }


    /// <summary>
    /// Gets or sets value indicating whether unused Paytrail payments should be automatically refunded when an order is cancelled or declined.
    /// </summary>
    public bool AutoRefundUnusedPayments { get; set; }

    /// <summary>
    /// Gets or sets a value indicating whether to send a refund email when the refund request fails.
    /// </summary>
    public bool RefundEmailFallback { get; set; }

    public decimal AdditionalFee { get; set; }
    public bool AdditionalFeePercentage { get; set; }

    public bool showDebugInfo { get; set; }

    public string SerialNumber { get; set; }
    #endregion
}
