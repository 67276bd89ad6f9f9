// Stand-in for nopCommerce (not its source): payment method contract, requests and results, payment plugins and offline refunds (Nop.Services.Payments).
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Payments;
using Nop.Services.Configuration;
using Nop.Services.Orders;
using Nop.Services.Plugins;

namespace Nop.Services.Payments;

/// <summary>What the checkout hands to the payment method when an order is placed.</summary>
public class ProcessPaymentRequest
{
    public int StoreId { get; set; }

    public int CustomerId { get; set; }

    /// <summary>The guid the new order gets.</summary>
    public Guid OrderGuid { get; set; }

    /// <summary>The order total (primary store currency); set while the order is placed.</summary>
    public decimal OrderTotal { get; set; }

    public string PaymentMethodSystemName { get; set; }

    /// <summary>Values kept with the order (its CustomValuesXml).</summary>
    public CustomValues CustomValues { get; set; } = new();
}

/// <summary>The payment method's answer to <see cref="ProcessPaymentRequest"/>.</summary>
public class ProcessPaymentResult
{
    public IList<string> Errors { get; set; } = new List<string>();

    public bool Success => !Errors.Any();

    /// <summary>Payment status the new order gets.</summary>
    public PaymentStatus NewPaymentStatus { get; set; } = PaymentStatus.Pending;

    public void AddError(string error) => Errors.Add(error);
}

/// <summary>The placed order, handed to the payment method after placement (it may redirect the customer).</summary>
public class PostProcessPaymentRequest
{
    public Order Order { get; set; }
}

/// <summary>A refund the admin asked for.</summary>
public class RefundPaymentRequest
{
    public Order Order { get; set; }

    /// <summary>Amount in the primary store currency.</summary>
    public decimal AmountToRefund { get; set; }

    public bool IsPartialRefund { get; set; }
}

/// <summary>The payment method's answer to <see cref="RefundPaymentRequest"/>.</summary>
public class RefundPaymentResult
{
    public IList<string> Errors { get; set; } = new List<string>();

    public bool Success => !Errors.Any();

    public PaymentStatus NewPaymentStatus { get; set; } = PaymentStatus.Pending;

    public void AddError(string error) => Errors.Add(error);
}

/// <summary>A payment method plugin.</summary>
public interface IPaymentMethod : IPlugin
{
    Task<ProcessPaymentResult> ProcessPaymentAsync(ProcessPaymentRequest processPaymentRequest);

    Task PostProcessPaymentAsync(PostProcessPaymentRequest postProcessPaymentRequest);

    /// <summary>True when the method is not offered for the cart.</summary>
    Task<bool> HidePaymentMethodAsync(IList<ShoppingCartItem> cart);

    /// <summary>Fee added to the order total when the method is chosen (primary store currency).</summary>
    Task<decimal> GetAdditionalHandlingFeeAsync(IList<ShoppingCartItem> cart);

    Task<RefundPaymentResult> RefundAsync(RefundPaymentRequest refundPaymentRequest);

    /// <summary>True when the customer may start the payment of the order again.</summary>
    Task<bool> CanRePostProcessPaymentAsync(Order order);

    /// <summary>Errors in the payment info form.</summary>
    Task<IList<string>> ValidatePaymentFormAsync(IFormCollection form);

    /// <summary>The payment request built from the payment info form.</summary>
    Task<ProcessPaymentRequest> GetPaymentInfoAsync(IFormCollection form);

    /// <summary>The view component showing the payment info on the checkout page.</summary>
    Type GetPublicViewComponent();

    Task<string> GetPaymentMethodDescriptionAsync();

    bool SupportRefund { get; }

    bool SupportPartiallyRefund { get; }

    /// <summary>True when the checkout skips the payment info step.</summary>
    bool SkipPaymentInfo { get; }
}

/// <summary>Payment setting keys.</summary>
public static class NopPaymentDefaults
{
    /// <summary>Setting (store 0) holding the active payment methods' system names, comma separated.</summary>
    public static string ActivePaymentMethodSystemNamesSettingKey => "PaymentSettings.ActivePaymentMethodSystemNames";
}

/// <summary>Loads payment method plugins.</summary>
public interface IPaymentPluginManager
{
    /// <summary>The payment method with the system name (created from the services, once per request); null when unknown.</summary>
    Task<IPaymentMethod> LoadPluginBySystemNameAsync(string systemName, Customer customer = null, int storeId = 0);

    /// <summary>The installed and active payment methods.</summary>
    Task<IList<IPaymentMethod>> LoadActivePluginsAsync(Customer customer = null, int storeId = 0);

    /// <summary>True when the method is installed and listed as active.</summary>
    bool IsPluginActive(IPaymentMethod paymentMethod);
}

/// <summary><see cref="IPaymentPluginManager"/> over the plugin list; the method classes are created from the request's services (register per request).</summary>
public class PaymentPluginManager : IPaymentPluginManager
{
    private readonly IServiceProvider _serviceProvider;
    private readonly IPluginService _pluginService;
    private readonly ISettingService _settingService;
    private readonly Dictionary<string, IPaymentMethod> _loaded = new(StringComparer.OrdinalIgnoreCase);

    public PaymentPluginManager(IServiceProvider serviceProvider, IPluginService pluginService, ISettingService settingService)
    {
        _serviceProvider = serviceProvider;
        _pluginService = pluginService;
        _settingService = settingService;
    }

    public async Task<IPaymentMethod> LoadPluginBySystemNameAsync(string systemName, Customer customer = null, int storeId = 0)
    {
        if (string.IsNullOrWhiteSpace(systemName))
            return null;

        systemName = systemName.Trim();
        if (_loaded.TryGetValue(systemName, out var loaded))
            return loaded;

        var descriptor = await _pluginService.GetPluginDescriptorBySystemNameAsync<IPaymentMethod>(systemName);
        if (descriptor == null)
            return null;

        var method = (IPaymentMethod)ActivatorUtilities.GetServiceOrCreateInstance(_serviceProvider, descriptor.PluginType);
        method.PluginDescriptor = descriptor;
        _loaded[systemName] = method;

        return method;
    }

    public async Task<IList<IPaymentMethod>> LoadActivePluginsAsync(Customer customer = null, int storeId = 0)
    {
        var methods = new List<IPaymentMethod>();
        foreach (var descriptor in await _pluginService.GetPluginDescriptorsAsync<IPaymentMethod>())
        {
            var method = await LoadPluginBySystemNameAsync(descriptor.SystemName, customer, storeId);
            if (method != null && IsPluginActive(method))
                methods.Add(method);
        }

        return methods;
    }

    public bool IsPluginActive(IPaymentMethod paymentMethod)
    {
        var descriptor = paymentMethod?.PluginDescriptor;
        if (descriptor is not { Installed: true })
            return false;

        // the in-memory setting service completes at once
        var active = _settingService
            .GetSettingByKeyAsync(NopPaymentDefaults.ActivePaymentMethodSystemNamesSettingKey, string.Empty)
            .GetAwaiter().GetResult() ?? string.Empty;

        return active.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Contains(descriptor.SystemName, StringComparer.OrdinalIgnoreCase);
    }
}

/// <summary>Payment fees and refunds booked without the payment method.</summary>
public interface IPaymentService
{
    /// <summary>The fee of the payment method for the cart (0 when the method is unknown).</summary>
    Task<decimal> GetAdditionalHandlingFeeAsync(IList<ShoppingCartItem> cart, string paymentMethodSystemName);

    /// <summary>True when the paid order may be marked refunded.</summary>
    bool CanRefundOffline(Order order);

    /// <summary>Marks the rest of the order total refunded (payment status Refunded).</summary>
    Task RefundOfflineAsync(Order order);

    /// <summary>True when the amount may be marked refunded on the order.</summary>
    bool CanPartiallyRefundOffline(Order order, decimal amountToRefund);

    /// <summary>Marks the amount refunded (payment status PartiallyRefunded, or Refunded when the whole total is).</summary>
    Task PartiallyRefundOfflineAsync(Order order, decimal amountToRefund);
}

/// <summary><see cref="IPaymentService"/> (register per request).</summary>
public class PaymentService : IPaymentService
{
    private readonly IPaymentPluginManager _paymentPluginManager;
    private readonly IOrderService _orderService;
    private readonly OrderSettings _orderSettings;

    public PaymentService(IPaymentPluginManager paymentPluginManager, IOrderService orderService, OrderSettings orderSettings)
    {
        _paymentPluginManager = paymentPluginManager;
        _orderService = orderService;
        _orderSettings = orderSettings;
    }

    public async Task<decimal> GetAdditionalHandlingFeeAsync(IList<ShoppingCartItem> cart, string paymentMethodSystemName)
    {
        var method = await _paymentPluginManager.LoadPluginBySystemNameAsync(paymentMethodSystemName);
        if (method == null)
            return decimal.Zero;

        var fee = await method.GetAdditionalHandlingFeeAsync(cart);
        if (fee < decimal.Zero)
            fee = decimal.Zero;

        return _orderSettings.RoundPricesDuringCalculation ? Math.Round(fee, 2, MidpointRounding.AwayFromZero) : fee;
    }

    public bool CanRefundOffline(Order order)
    {
        ArgumentNullException.ThrowIfNull(order);
        return order.OrderTotal > decimal.Zero && order.PaymentStatus == PaymentStatus.Paid;
    }

    public async Task RefundOfflineAsync(Order order)
    {
        if (!CanRefundOffline(order))
            throw new Nop.Core.NopException("You can't refund this order");

        var amount = order.OrderTotal - order.RefundedAmount;
        await OrderRefunds.BookAsync(_orderService, order, amount, $"Order has been marked as refunded. Amount = {amount:0.00}");
    }

    public bool CanPartiallyRefundOffline(Order order, decimal amountToRefund)
    {
        ArgumentNullException.ThrowIfNull(order);
        return OrderRefunds.CanRefund(order, amountToRefund);
    }

    public async Task PartiallyRefundOfflineAsync(Order order, decimal amountToRefund)
    {
        if (!CanPartiallyRefundOffline(order, amountToRefund))
            throw new Nop.Core.NopException("You can't partially refund (offline) this order");

        await OrderRefunds.BookAsync(_orderService, order, amountToRefund, $"Order has been marked as partially refunded. Amount = {amountToRefund:0.00}");
    }
}
