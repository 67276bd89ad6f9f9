/*
 * Private helpers that find the store's main currency, pick the buyer's e-mail, choose a euro rate
 * and write debug log lines. GetEuroRateAsync builds on GetPrimaryStoreCurrencyAsync, and every
 * helper uses services and flags held by the rest of the partial class.
 */
using MelveVo.Plugin.Payments.PaytrailPayment.Helpers;
using Nop.Core.Domain.Common;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Directory;
using Nop.Core.Domain.Orders;
using System.Threading.Tasks;

namespace MelveVo.Plugin.Payments.PaytrailPayment.Services
{
    public partial class PaytrailPaymentManager : IPaytrailPaymentManager
    {
        private async Task<Currency> GetPrimaryStoreCurrencyAsync()
        {
            return await _currencyService!.GetCurrencyByIdAsync(_currencySettings!.PrimaryStoreCurrencyId);
        }

        private async Task<string> GetCustomerEmailAsync(Order order, int customerId)
        {
            // When an order is given, its CustomerId is used and the customerId argument is
            // ignored.
            Customer customer = await _customerService!.GetCustomerByIdAsync(order?.CustomerId ?? customerId);

            Address billingAddress;
            if (order != null)
                billingAddress = await _addressService!.GetAddressByIdAsync(order.BillingAddressId);
            else if (customer != null)
                billingAddress = await _customerService.GetCustomerBillingAddressAsync(customer);
            else
                billingAddress = null;

            // The billing address e-mail comes first and the customer e-mail second, and either
            // may be null.
            return PaytrailTextHelper.PickEmail(billingAddress?.Email, customer?.Email);
        }

        private async Task<decimal> GetEuroRateAsync(Order order, decimal transactionRate)
        {
            Currency primaryCurrency = await GetPrimaryStoreCurrencyAsync();
            // A euro main currency needs no conversion, so the rate is 1 whatever the order holds.
            if (IsSupportedCurrency(primaryCurrency?.CurrencyCode))
                return decimal.One;

            // The order must not be null here, and a euro order reuses its stored rate only if it
            // is positive.
            if (IsSupportedCurrency(order.CustomerCurrencyCode) && order.CurrencyRate > decimal.Zero)
                return order.CurrencyRate;

            // A rate that is not positive falls back to 1, so a transactionRate of 0 gives 1.
            return transactionRate > decimal.Zero ? transactionRate : decimal.One;
        }

        private async Task LogDebugAsync(string message)
        {
            // When logging is off or there is no logger, the message is dropped without any error.
            if (_debugMode && _pluginLogger != null)
            {
                await _pluginLogger.LogMessageAsync(message);
            }
        }
    }
}
