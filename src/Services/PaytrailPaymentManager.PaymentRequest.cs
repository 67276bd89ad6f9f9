/*
 * Assembles the Paytrail create-payment request from a stored transaction, the customer and the
 * billing and delivery addresses. The buyer's e-mail is required and its absence throws, while
 * over-long redirect or callback URLs are only logged. Callback URLs and a clamped callback delay
 * are added only when the success callback URL is public HTTPS. Both addresses go through
 * CreatePaytrailAddressAsync, so either may be null in the request.
 */
using System.Net.Http.Headers;
using MelveVo.Plugin.Payments.PaytrailPayment.Domain;
using MelveVo.Plugin.Payments.PaytrailPayment.Domain.Api;
using MelveVo.Plugin.Payments.PaytrailPayment.Helpers;
using Nop.Core;
using Nop.Core.Domain.Common;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Localization;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Shipping;
using Nop.Services.Common;
using Nop.Services.Customers;
using Nop.Services.Directory;
using Nop.Services.Localization;
using Nop.Services.Logging;
using Nop.Services.Messages;
using Nop.Services.Orders;
using Nop.Services.Payments;
using Nop.Services.Security;

namespace MelveVo.Plugin.Payments.PaytrailPayment.Services;

public partial class PaytrailPaymentManager : IPaytrailPaymentManager
{
    private async Task<PaytrailCreatePaymentRequest> BuildCreatePaymentRequest(Address? billingAddress, Customer customer, PaytrailCallbackUrls redirectUrls, PaytrailTransaction transaction, string? language, Address? shippingAddress, PaytrailPaymentSettings settings)
    {
        // The billing address e-mail comes first and the customer's e-mail second.
        var email = PaytrailTextHelper.PickEmail(billingAddress?.Email, customer?.Email);
        if (email == null)
            throw new NopException(await _localizationService.GetResourceAsync("Plugins.Payments.PaytrailPayment.Message.MissingEmail"));

        // A missing URL counts as length 0. Over-long URLs only trigger a warning, and the request
        // is still built with them.
        var successLength = (redirectUrls?.Success ?? string.Empty).Length;
        var cancelLength = (redirectUrls?.Cancel ?? string.Empty).Length;
        if (successLength > PaytrailDefaults.RedirectUrlMaxLength || cancelLength > PaytrailDefaults.RedirectUrlMaxLength)
            await _logger.WarningAsync($"Paytrail redirect URL length exceeds {PaytrailDefaults.RedirectUrlMaxLength}: success={redirectUrls?.Success}, cancel={redirectUrls?.Cancel}");

        var request = new PaytrailCreatePaymentRequest
        {
            Stamp = transaction.Stamp,
            Reference = transaction.Reference,
            Amount = transaction.Amount,
            Currency = PaytrailDefaults.Currency,
            Language = string.IsNullOrWhiteSpace(language) ? PaytrailDefaults.LanguageFallback : language,
            Customer = new PaytrailCustomer
            {
                Email = email,
                FirstName = PaytrailTextHelper.Truncate(billingAddress?.FirstName, PaytrailDefaults.NameMaxLength),
                LastName = PaytrailTextHelper.Truncate(billingAddress?.LastName, PaytrailDefaults.NameMaxLength),
                Phone = PaytrailTextHelper.Phone(billingAddress?.PhoneNumber),
                CompanyName = PaytrailTextHelper.Truncate(billingAddress?.Company, PaytrailDefaults.CompanyNameMaxLength),
                VatId = PaytrailTextHelper.Truncate(customer?.VatNumber, 50)
            },
            InvoicingAddress = await CreatePaytrailAddressAsync(billingAddress),
            DeliveryAddress = await CreatePaytrailAddressAsync(shippingAddress),
            RedirectUrls = redirectUrls
        };

        var callbackUrls = GetCallbackUrls();
        // Without a public HTTPS success callback, neither callback URLs nor a delay are sent, and
        // Paytrail only returns through the redirect URLs.
        if (IsHttpsPublic(callbackUrls.Success))
        {
            request.CallbackUrls = callbackUrls;

            // The delay is clamped, so -5 becomes 0 and no delay is sent, while anything above the
            // maximum is capped at it.
            var callbackDelay = Math.Clamp(settings.CallbackDelay, 0, PaytrailDefaults.MaxCallbackDelay);
            if (callbackDelay > 0)
                request.CallbackDelay = callbackDelay;

            // Only the success callback URL's length is checked, and an over-long one is logged
            // but still sent.
            if (callbackUrls.Success.Length > PaytrailDefaults.CallbackUrlMaxLength)
                await _logger.WarningAsync($"Paytrail callback URL length exceeds {PaytrailDefaults.CallbackUrlMaxLength}: {callbackUrls.Success}");
        }

        return request;
    }
}
