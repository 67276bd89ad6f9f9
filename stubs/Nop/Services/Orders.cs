// Stand-in for nopCommerce (not its source): orders, order placement, paid and refund booking, gift cards and reward points (Nop.Services.Orders).
using System.Globalization;
using Microsoft.AspNetCore.Http;
using Newtonsoft.Json;
using Nop.Core;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Directory;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Payments;
using Nop.Core.Domain.Shipping;
using Nop.Data;
using Nop.Services.Catalog;
using Nop.Services.Common;
using Nop.Services.Customers;
using Nop.Services.Directory;
using Nop.Services.Logging;
using Nop.Services.Payments;
using Nop.Services.Tax;

namespace Nop.Services.Orders;

/// <summary>Stored orders, their items and notes.</summary>
public interface IOrderService
{
    Task<Order> GetOrderByIdAsync(int orderId);

    /// <summary>The order with the guid; null when none.</summary>
    Task<Order> GetOrderByGuidAsync(Guid orderGuid);

    /// <summary>Orders that are not deleted, of the store and customer when given, newest first.</summary>
    Task<IList<Order>> SearchOrdersAsync(int storeId = 0, int customerId = 0);

    Task InsertOrderAsync(Order order);

    Task UpdateOrderAsync(Order order);

    Task<IList<OrderItem>> GetOrderItemsAsync(int orderId);

    Task InsertOrderItemAsync(OrderItem orderItem);

    /// <summary>The order's notes, oldest first; only those shown (or not shown) to the customer when asked.</summary>
    Task<IList<OrderNote>> GetOrderNotesByOrderIdAsync(int orderId, bool? displayToCustomer = null);

    Task InsertOrderNoteAsync(OrderNote orderNote);
}

/// <summary><see cref="IOrderService"/> over the order, order item and order note repositories.</summary>
public class OrderService : IOrderService
{
    private readonly IRepository<Order> _orderRepository;
    private readonly IRepository<OrderItem> _orderItemRepository;
    private readonly IRepository<OrderNote> _orderNoteRepository;

    public OrderService(IRepository<Order> orderRepository, IRepository<OrderItem> orderItemRepository, IRepository<OrderNote> orderNoteRepository)
    {
        _orderRepository = orderRepository;
        _orderItemRepository = orderItemRepository;
        _orderNoteRepository = orderNoteRepository;
    }

    public async Task<Order> GetOrderByIdAsync(int orderId)
    {
        return orderId <= 0 ? null : await _orderRepository.GetByIdAsync(orderId);
    }

    public Task<Order> GetOrderByGuidAsync(Guid orderGuid)
    {
        return Task.FromResult(orderGuid == Guid.Empty ? null : _orderRepository.Table.FirstOrDefault(o => o.OrderGuid == orderGuid));
    }

    public Task<IList<Order>> SearchOrdersAsync(int storeId = 0, int customerId = 0)
    {
        IList<Order> orders = _orderRepository.Table
            .Where(o => !o.Deleted && (storeId <= 0 || o.StoreId == storeId) && (customerId <= 0 || o.CustomerId == customerId))
            .OrderByDescending(o => o.CreatedOnUtc)
            .ThenByDescending(o => o.Id)
            .ToList();

        return Task.FromResult(orders);
    }

    public async Task InsertOrderAsync(Order order)
    {
        ArgumentNullException.ThrowIfNull(order);
        await _orderRepository.InsertAsync(order);
    }

    public async Task UpdateOrderAsync(Order order)
    {
        ArgumentNullException.ThrowIfNull(order);
        await _orderRepository.UpdateAsync(order);
    }

    public Task<IList<OrderItem>> GetOrderItemsAsync(int orderId)
    {
        IList<OrderItem> items = _orderItemRepository.Table.Where(i => i.OrderId == orderId).OrderBy(i => i.Id).ToList();
        return Task.FromResult(items);
    }

    public async Task InsertOrderItemAsync(OrderItem orderItem)
    {
        ArgumentNullException.ThrowIfNull(orderItem);
        await _orderItemRepository.InsertAsync(orderItem);
    }

    public Task<IList<OrderNote>> GetOrderNotesByOrderIdAsync(int orderId, bool? displayToCustomer = null)
    {
        IList<OrderNote> notes = _orderNoteRepository.Table
            .Where(n => n.OrderId == orderId && (!displayToCustomer.HasValue || n.DisplayToCustomer == displayToCustomer.Value))
            .OrderBy(n => n.CreatedOnUtc)
            .ThenBy(n => n.Id)
            .ToList();

        return Task.FromResult(notes);
    }

    public async Task InsertOrderNoteAsync(OrderNote orderNote)
    {
        ArgumentNullException.ThrowIfNull(orderNote);
        await _orderNoteRepository.InsertAsync(orderNote);
    }
}

/// <summary>The outcome of placing an order.</summary>
public class PlaceOrderResult
{
    public IList<string> Errors { get; set; } = new List<string>();

    public bool Success => !Errors.Any();

    /// <summary>The new order; null when it was not placed.</summary>
    public Order PlacedOrder { get; set; }

    public void AddError(string error) => Errors.Add(error);
}

/// <summary>Order placement and payment state changes.</summary>
public interface IOrderProcessingService
{
    /// <summary>Places an order from the customer's cart: the payment method's ProcessPaymentAsync decides the payment status; the cart is emptied.</summary>
    Task<PlaceOrderResult> PlaceOrderAsync(ProcessPaymentRequest processPaymentRequest);

    /// <summary>The payment request kept in the session between the payment info and confirm steps; null when none.</summary>
    Task<ProcessPaymentRequest> GetProcessPaymentRequestAsync();

    /// <summary>Keeps the payment request in the session (null removes it).</summary>
    Task SetProcessPaymentRequestAsync(ProcessPaymentRequest processPaymentRequest);

    /// <summary>True when the cart subtotal (without tax) reaches the minimum order subtotal.</summary>
    Task<bool> ValidateMinOrderSubtotalAmountAsync(IList<ShoppingCartItem> cart);

    /// <summary>True when the cart total reaches the minimum order total.</summary>
    Task<bool> ValidateMinOrderTotalAmountAsync(IList<ShoppingCartItem> cart);

    bool CanMarkOrderAsPaid(Order order);

    /// <summary>Sets the payment status Paid (paid date, order status Processing) and adds a note.</summary>
    Task MarkOrderAsPaidAsync(Order order);

    /// <summary>True when the order's payment method refunds and the order is paid.</summary>
    Task<bool> CanRefundAsync(Order order);

    /// <summary>Refunds the rest of the order total through the payment method; the errors when it refused.</summary>
    Task<IList<string>> RefundAsync(Order order);

    /// <summary>True when the order's payment method refunds partially and the amount is still refundable.</summary>
    Task<bool> CanPartiallyRefundAsync(Order order, decimal amountToRefund);

    /// <summary>Refunds the amount through the payment method; the errors when it refused.</summary>
    Task<IList<string>> PartiallyRefundAsync(Order order, decimal amountToRefund);
}

/// <summary><see cref="IOrderProcessingService"/> (register per request: it reads <see cref="OrderSettings"/> and <see cref="CurrencySettings"/>).</summary>
public class OrderProcessingService : IOrderProcessingService
{
    private const string PaymentRequestSessionKey = "OrderPaymentInfo";

    private readonly IOrderService _orderService;
    private readonly IShoppingCartService _shoppingCartService;
    private readonly IOrderTotalCalculationService _orderTotalCalculationService;
    private readonly ICustomerService _customerService;
    private readonly IProductService _productService;
    private readonly ITaxService _taxService;
    private readonly IPaymentPluginManager _paymentPluginManager;
    private readonly IPaymentService _paymentService;
    private readonly ICurrencyService _currencyService;
    private readonly IGenericAttributeService _genericAttributeService;
    private readonly ILogger _logger;
    private readonly IWorkContext _workContext;
    private readonly IHttpContextAccessor _httpContextAccessor;
    private readonly OrderSettings _orderSettings;
    private readonly CurrencySettings _currencySettings;

    public OrderProcessingService(IOrderService orderService,
        IShoppingCartService shoppingCartService,
        IOrderTotalCalculationService orderTotalCalculationService,
        ICustomerService customerService,
        IProductService productService,
        ITaxService taxService,
        IPaymentPluginManager paymentPluginManager,
        IPaymentService paymentService,
        ICurrencyService currencyService,
        IGenericAttributeService genericAttributeService,
        ILogger logger,
        IWorkContext workContext,
        IHttpContextAccessor httpContextAccessor,
        OrderSettings orderSettings,
        CurrencySettings currencySettings)
    {
        _orderService = orderService;
        _shoppingCartService = shoppingCartService;
        _orderTotalCalculationService = orderTotalCalculationService;
        _customerService = customerService;
        _productService = productService;
        _taxService = taxService;
        _paymentPluginManager = paymentPluginManager;
        _paymentService = paymentService;
        _currencyService = currencyService;
        _genericAttributeService = genericAttributeService;
        _logger = logger;
        _workContext = workContext;
        _httpContextAccessor = httpContextAccessor;
        _orderSettings = orderSettings;
        _currencySettings = currencySettings;
    }

    public async Task<PlaceOrderResult> PlaceOrderAsync(ProcessPaymentRequest processPaymentRequest)
    {
        ArgumentNullException.ThrowIfNull(processPaymentRequest);

        var result = new PlaceOrderResult();
        Customer customer = null;
        try
        {
            if (processPaymentRequest.OrderGuid == Guid.Empty)
                processPaymentRequest.OrderGuid = Guid.NewGuid();

            customer = await _customerService.GetCustomerByIdAsync(processPaymentRequest.CustomerId);
            var order = await PlaceAsync(processPaymentRequest, customer, result);
            result.PlacedOrder = result.Success ? order : null;
        }
        catch (Exception exception)
        {
            result.AddError(exception.Message);
        }

        if (!result.Success)
            await _logger.ErrorAsync($"Error while placing order. {string.Join("; ", result.Errors)}", customer: customer);

        return result;
    }

    public async Task<ProcessPaymentRequest> GetProcessPaymentRequestAsync()
    {
        var session = GetSession();
        if (session == null)
            return null;

        await session.LoadAsync();
        var json = session.GetString(PaymentRequestSessionKey);
        if (string.IsNullOrEmpty(json))
            return null;

        var stored = JsonConvert.DeserializeObject<StoredPaymentRequest>(json);
        var request = new ProcessPaymentRequest
        {
            StoreId = stored.StoreId,
            CustomerId = stored.CustomerId,
            OrderGuid = stored.OrderGuid,
            OrderTotal = stored.OrderTotal,
            PaymentMethodSystemName = stored.PaymentMethodSystemName
        };
        request.CustomValues.FillByXml(stored.CustomValuesXml);

        return request;
    }

    public async Task SetProcessPaymentRequestAsync(ProcessPaymentRequest processPaymentRequest)
    {
        var session = GetSession();
        if (session == null)
        {
            if (processPaymentRequest == null)
                return;

            throw new InvalidOperationException("Keeping the payment request needs a session.");
        }

        await session.LoadAsync();
        if (processPaymentRequest == null)
        {
            session.Remove(PaymentRequestSessionKey);
            return;
        }

        session.SetString(PaymentRequestSessionKey, JsonConvert.SerializeObject(new StoredPaymentRequest
        {
            StoreId = processPaymentRequest.StoreId,
            CustomerId = processPaymentRequest.CustomerId,
            OrderGuid = processPaymentRequest.OrderGuid,
            OrderTotal = processPaymentRequest.OrderTotal,
            PaymentMethodSystemName = processPaymentRequest.PaymentMethodSystemName,
            CustomValuesXml = processPaymentRequest.CustomValues?.SerializeToXml()
        }));
    }

    public async Task<bool> ValidateMinOrderSubtotalAmountAsync(IList<ShoppingCartItem> cart)
    {
        ArgumentNullException.ThrowIfNull(cart);

        if (_orderSettings.MinOrderSubtotalAmount <= decimal.Zero)
            return true;
        if (!cart.Any())
            return false;

        var (_, _, _, _, subTotalWithoutDiscountExclTax, _, _, _) = await _orderTotalCalculationService.GetShoppingCartSubTotalsAsync(cart);
        return subTotalWithoutDiscountExclTax >= _orderSettings.MinOrderSubtotalAmount;
    }

    public async Task<bool> ValidateMinOrderTotalAmountAsync(IList<ShoppingCartItem> cart)
    {
        ArgumentNullException.ThrowIfNull(cart);

        if (_orderSettings.MinOrderTotalAmount <= decimal.Zero || !cart.Any())
            return true;

        var (total, _, _, _, _, _) = await _orderTotalCalculationService.GetShoppingCartTotalAsync(cart);
        return !total.HasValue || total.Value >= _orderSettings.MinOrderTotalAmount;
    }

    public bool CanMarkOrderAsPaid(Order order)
    {
        ArgumentNullException.ThrowIfNull(order);

        return order.OrderStatus != OrderStatus.Cancelled
               && order.PaymentStatus is not (PaymentStatus.Paid or PaymentStatus.PartiallyRefunded or PaymentStatus.Refunded or PaymentStatus.Voided);
    }

    public async Task MarkOrderAsPaidAsync(Order order)
    {
        if (!CanMarkOrderAsPaid(order))
            throw new NopException("You can't mark this order as paid");

        order.PaymentStatus = PaymentStatus.Paid;
        await _orderService.UpdateOrderAsync(order);
        await AddNoteAsync(order, "Order has been marked as paid");

        // This stub only sets the paid date and moves a pending order to Processing; nopCommerce
        // also sends the order-paid notifications and publishes an order-paid event.
        await ProcessOrderPaidAsync(order);
    }

    public async Task<bool> CanRefundAsync(Order order)
    {
        ArgumentNullException.ThrowIfNull(order);

        if (order.OrderTotal <= decimal.Zero || order.PaymentStatus != PaymentStatus.Paid)
            return false;

        var method = await _paymentPluginManager.LoadPluginBySystemNameAsync(order.PaymentMethodSystemName);
        return method is { SupportRefund: true };
    }

    public async Task<IList<string>> RefundAsync(Order order)
    {
        if (!await CanRefundAsync(order))
            throw new NopException("Cannot do refund for order.");

        return await RefundThroughPaymentMethodAsync(order, order.OrderTotal - order.RefundedAmount, false);
    }

    public async Task<bool> CanPartiallyRefundAsync(Order order, decimal amountToRefund)
    {
        ArgumentNullException.ThrowIfNull(order);

        if (!OrderRefunds.CanRefund(order, amountToRefund))
            return false;

        var method = await _paymentPluginManager.LoadPluginBySystemNameAsync(order.PaymentMethodSystemName);
        return method is { SupportPartiallyRefund: true };
    }

    public async Task<IList<string>> PartiallyRefundAsync(Order order, decimal amountToRefund)
    {
        if (!await CanPartiallyRefundAsync(order, amountToRefund))
            throw new NopException("Cannot do partial refund for order.");

        return await RefundThroughPaymentMethodAsync(order, amountToRefund, true);
    }

    private async Task<Order> PlaceAsync(ProcessPaymentRequest request, Customer customer, PlaceOrderResult result)
    {
        if (await _orderService.GetOrderByGuidAsync(request.OrderGuid) != null)
        {
            result.AddError($"An order with guid {request.OrderGuid} is already placed.");
            return null;
        }

        if (customer == null || customer.Deleted)
        {
            result.AddError("Customer is not set");
            return null;
        }

        var storeId = request.StoreId;
        var cart = await _shoppingCartService.GetShoppingCartAsync(customer, ShoppingCartType.ShoppingCart, storeId);
        if (!cart.Any())
        {
            result.AddError("Cart is empty");
            return null;
        }

        // cart and line warnings
        var checkoutAttributesXml = await _genericAttributeService.GetAttributeAsync<string>(customer, NopCustomerDefaults.CheckoutAttributes, storeId);
        foreach (var warning in await _shoppingCartService.GetShoppingCartWarningsAsync(cart, checkoutAttributesXml, true))
            result.AddError(warning);

        foreach (var item in cart)
        {
            var product = await _productService.GetProductByIdAsync(item.ProductId);
            foreach (var warning in await _shoppingCartService.GetShoppingCartItemWarningsAsync(customer, item.ShoppingCartType, product, storeId,
                         item.AttributesXml, item.CustomerEnteredPrice, item.RentalStartDateUtc, item.RentalEndDateUtc, item.Quantity, false, item.Id))
                result.AddError(warning);
        }

        if (!await ValidateMinOrderSubtotalAmountAsync(cart))
            result.AddError($"The minimum order subtotal amount is {_orderSettings.MinOrderSubtotalAmount.ToString("0.00", CultureInfo.InvariantCulture)}");

        if (!await ValidateMinOrderTotalAmountAsync(cart))
            result.AddError($"The minimum order total amount is {_orderSettings.MinOrderTotalAmount.ToString("0.00", CultureInfo.InvariantCulture)}");

        var billingAddress = await _customerService.GetCustomerBillingAddressAsync(customer);
        if (billingAddress == null)
            result.AddError("Billing address is not provided");

        // payment method
        var paymentMethodSystemName = request.PaymentMethodSystemName;
        if (string.IsNullOrWhiteSpace(paymentMethodSystemName))
            paymentMethodSystemName = await _genericAttributeService.GetAttributeAsync<string>(customer, NopCustomerDefaults.SelectedPaymentMethodAttribute, storeId);
        request.PaymentMethodSystemName = paymentMethodSystemName;

        var paymentMethod = await _paymentPluginManager.LoadPluginBySystemNameAsync(paymentMethodSystemName, customer, storeId);
        if (paymentMethod == null)
            result.AddError("Payment method couldn't be loaded");
        else if (!_paymentPluginManager.IsPluginActive(paymentMethod))
            result.AddError("Payment method is not active");

        if (!result.Success)
            return null;

        // totals (primary store currency)
        var (_, _, _, subTotalInclTax, subTotalExclTax, _, _, _) = await _orderTotalCalculationService.GetShoppingCartSubTotalsAsync(cart);
        var (shippingInclTax, shippingExclTax, _, _) = await _orderTotalCalculationService.GetShoppingCartShippingTotalsAsync(cart);
        var (taxTotal, taxRates) = await _orderTotalCalculationService.GetTaxTotalAsync(cart);
        var (cartTotal, _, _, _, _, _) = await _orderTotalCalculationService.GetShoppingCartTotalAsync(cart, usePaymentMethodAdditionalFee: false);
        if (!shippingInclTax.HasValue || !shippingExclTax.HasValue || !cartTotal.HasValue)
        {
            result.AddError("Order total couldn't be calculated");
            return null;
        }

        var fee = await _paymentService.GetAdditionalHandlingFeeAsync(cart, paymentMethodSystemName);
        var (feeInclTax, _) = await _taxService.GetPaymentMethodAdditionalFeeAsync(fee, true, customer);
        var (feeExclTax, _) = await _taxService.GetPaymentMethodAdditionalFeeAsync(fee, false, customer);
        var orderTotal = Round(cartTotal.Value + feeInclTax);

        // payment
        request.OrderTotal = orderTotal;
        var paymentResult = orderTotal == decimal.Zero
            ? new ProcessPaymentResult { NewPaymentStatus = PaymentStatus.Paid }
            : await paymentMethod.ProcessPaymentAsync(request);
        if (paymentResult == null)
        {
            result.AddError("The payment method gave no result");
            return null;
        }

        foreach (var error in paymentResult.Errors)
            result.AddError(error);
        if (!result.Success)
            return null;

        // currency and language of the customer
        var primaryCurrency = await _currencyService.GetCurrencyByIdAsync(_currencySettings.PrimaryStoreCurrencyId);
        var customerCurrency = await _workContext.GetWorkingCurrencyAsync() ?? primaryCurrency;
        var currencyRate = customerCurrency != null && primaryCurrency is { Rate: > 0 } && customerCurrency.Id != primaryCurrency.Id
            ? customerCurrency.Rate / primaryCurrency.Rate
            : decimal.One;
        var language = await _workContext.GetWorkingLanguageAsync();

        // shipping
        var requiresShipping = await _shoppingCartService.ShoppingCartRequiresShippingAsync(cart);
        var pickupPoint = requiresShipping
            ? await _genericAttributeService.GetAttributeAsync<PickupPoint>(customer, NopCustomerDefaults.SelectedPickupPointAttribute, storeId)
            : null;
        var shippingOption = requiresShipping && pickupPoint == null
            ? await _genericAttributeService.GetAttributeAsync<ShippingOption>(customer, NopCustomerDefaults.SelectedShippingOptionAttribute, storeId)
            : null;

        var order = new Order
        {
            OrderGuid = request.OrderGuid,
            StoreId = storeId,
            CustomerId = customer.Id,
            BillingAddressId = billingAddress.Id,
            ShippingAddressId = requiresShipping && pickupPoint == null ? customer.ShippingAddressId : null,
            PickupInStore = pickupPoint != null,
            ShippingMethod = pickupPoint?.Name ?? shippingOption?.Name,
            OrderStatus = OrderStatus.Pending,
            PaymentStatus = paymentResult.NewPaymentStatus,
            PaymentMethodSystemName = paymentMethodSystemName,
            CustomerCurrencyCode = customerCurrency?.CurrencyCode,
            CurrencyRate = currencyRate,
            CustomerLanguageId = language?.Id ?? 0,
            OrderSubtotalInclTax = subTotalInclTax,
            OrderSubtotalExclTax = subTotalExclTax,
            OrderShippingInclTax = shippingInclTax.Value,
            OrderShippingExclTax = shippingExclTax.Value,
            PaymentMethodAdditionalFeeInclTax = feeInclTax,
            PaymentMethodAdditionalFeeExclTax = feeExclTax,
            TaxRates = string.Concat(taxRates.Select(r => $"{r.Key.ToString(CultureInfo.InvariantCulture)}:{r.Value.ToString(CultureInfo.InvariantCulture)};")),
            OrderTax = taxTotal,
            OrderTotal = orderTotal,
            CustomValuesXml = request.CustomValues?.SerializeToXml(),
            CreatedOnUtc = DateTime.UtcNow
        };

        await _orderService.InsertOrderAsync(order);
        order.CustomOrderNumber = order.Id.ToString(CultureInfo.InvariantCulture);
        await _orderService.UpdateOrderAsync(order);

        // The stub only writes order items from the cart lines; it does not adjust product stock
        // as nopCommerce does when an order is placed.
        foreach (var item in cart)
        {
            var product = await _productService.GetProductByIdAsync(item.ProductId);
            var (unitPrice, _, _) = await _shoppingCartService.GetUnitPriceAsync(item, true);
            var (subTotal, _, _) = await _shoppingCartService.GetSubTotalAsync(item, true);

            await _orderService.InsertOrderItemAsync(new OrderItem
            {
                OrderItemGuid = Guid.NewGuid(),
                OrderId = order.Id,
                ProductId = item.ProductId,
                Quantity = item.Quantity,
                UnitPriceInclTax = (await _taxService.GetProductPriceAsync(product, unitPrice, true, customer)).price,
                UnitPriceExclTax = (await _taxService.GetProductPriceAsync(product, unitPrice, false, customer)).price,
                PriceInclTax = (await _taxService.GetProductPriceAsync(product, subTotal, true, customer)).price,
                PriceExclTax = (await _taxService.GetProductPriceAsync(product, subTotal, false, customer)).price
            });
        }

        // This stub publishes no order-placed event and sends no order-placed messages;
        // nopCommerce does both once the order is saved.
        await AddNoteAsync(order, "Order placed");

        foreach (var item in cart)
            await _shoppingCartService.DeleteShoppingCartItemAsync(item);

        if (order.PaymentStatus == PaymentStatus.Paid)
            await ProcessOrderPaidAsync(order);

        return order;
    }

    /// <summary>Paid date and order status of a paid order.</summary>
    private async Task ProcessOrderPaidAsync(Order order)
    {
        // Only the paid date and order status change in this stub; nopCommerce also publishes an
        // order-paid event and sends the paid notifications here.
        order.PaidDateUtc ??= DateTime.UtcNow;
        await _orderService.UpdateOrderAsync(order);

        if (order.OrderStatus == OrderStatus.Pending)
        {
            order.OrderStatus = OrderStatus.Processing;
            await _orderService.UpdateOrderAsync(order);
            await AddNoteAsync(order, $"Order status has been changed to {OrderStatus.Processing}");
        }
    }

    private async Task<IList<string>> RefundThroughPaymentMethodAsync(Order order, decimal amountToRefund, bool isPartialRefund)
    {
        RefundPaymentResult refundResult;
        try
        {
            var method = await _paymentPluginManager.LoadPluginBySystemNameAsync(order.PaymentMethodSystemName)
                ?? throw new NopException("Payment method couldn't be loaded");

            refundResult = await method.RefundAsync(new RefundPaymentRequest
            {
                Order = order,
                AmountToRefund = amountToRefund,
                IsPartialRefund = isPartialRefund
            }) ?? throw new NopException("The payment method gave no result");
        }
        catch (Exception exception)
        {
            refundResult = new RefundPaymentResult();
            refundResult.AddError(exception.Message);
        }

        if (refundResult.Success)
        {
            // the payment method may have changed the stored order meanwhile: book on the stored one
            var stored = await _orderService.GetOrderByIdAsync(order.Id) ?? order;
            var amountText = amountToRefund.ToString("0.00", CultureInfo.InvariantCulture);
            // This stub only books the amount and adds a note; nopCommerce also publishes an
            // order-refunded event and can send refund notifications.
            await OrderRefunds.BookAsync(_orderService, stored,
                amountToRefund, isPartialRefund ? $"Order has been partially refunded. Amount = {amountText}" : $"Order has been refunded. Amount = {amountText}");

            order.RefundedAmount = stored.RefundedAmount;
            order.PaymentStatus = stored.PaymentStatus;
            return new List<string>();
        }

        var errors = refundResult.Errors.ToList();
        await AddNoteAsync(order, $"Unable to refund order. {string.Join("; ", errors)}");
        await _logger.ErrorAsync($"Error refunding order #{order.Id}. Error: {string.Join("; ", errors)}");

        return errors;
    }

    private async Task AddNoteAsync(Order order, string note)
    {
        await _orderService.InsertOrderNoteAsync(new OrderNote
        {
            OrderId = order.Id,
            Note = note,
            DisplayToCustomer = false,
            CreatedOnUtc = DateTime.UtcNow
        });
    }

    private ISession GetSession()
    {
        // no session middleware: nothing can be kept between requests
        return _httpContextAccessor.HttpContext?.Features.Get<Microsoft.AspNetCore.Http.Features.ISessionFeature>()?.Session;
    }

    private decimal Round(decimal value)
    {
        return _orderSettings.RoundPricesDuringCalculation ? Math.Round(value, 2, MidpointRounding.AwayFromZero) : value;
    }

    /// <summary>The payment request as kept in the session.</summary>
    private class StoredPaymentRequest
    {
        public int StoreId { get; set; }

        public int CustomerId { get; set; }

        public Guid OrderGuid { get; set; }

        public decimal OrderTotal { get; set; }

        public string PaymentMethodSystemName { get; set; }

        public string CustomValuesXml { get; set; }
    }
}

/// <summary>Books refunded amounts on orders.</summary>
internal static class OrderRefunds
{
    /// <summary>True when the paid (or partly refunded) order has the amount left to refund.</summary>
    public static bool CanRefund(Order order, decimal amountToRefund)
    {
        return order.OrderTotal > decimal.Zero
               && amountToRefund > decimal.Zero
               && order.PaymentStatus is (PaymentStatus.Paid or PaymentStatus.PartiallyRefunded)
               && order.RefundedAmount + amountToRefund <= order.OrderTotal;
    }

    /// <summary>Adds the amount to the refunded amount; the payment status becomes Refunded when the whole total is refunded, else PartiallyRefunded.</summary>
    public static async Task BookAsync(IOrderService orderService, Order order, decimal amountToRefund, string note)
    {
        order.RefundedAmount += amountToRefund;
        order.PaymentStatus = order.RefundedAmount >= order.OrderTotal ? PaymentStatus.Refunded : PaymentStatus.PartiallyRefunded;
        await orderService.UpdateOrderAsync(order);

        await orderService.InsertOrderNoteAsync(new OrderNote
        {
            OrderId = order.Id,
            Note = note,
            DisplayToCustomer = false,
            CreatedOnUtc = DateTime.UtcNow
        });
    }
}

/// <summary>Gift cards.</summary>
public interface IGiftCardService
{
    /// <summary>Gift card amounts used on the order.</summary>
    Task<IList<GiftCardUsageHistory>> GetGiftCardUsageHistoryAsync(Order order);
}

/// <summary><see cref="IGiftCardService"/> over the usage history repository.</summary>
public class GiftCardService : IGiftCardService
{
    private readonly IRepository<GiftCardUsageHistory> _usageRepository;

    public GiftCardService(IRepository<GiftCardUsageHistory> usageRepository)
    {
        _usageRepository = usageRepository;
    }

    public Task<IList<GiftCardUsageHistory>> GetGiftCardUsageHistoryAsync(Order order)
    {
        ArgumentNullException.ThrowIfNull(order);

        IList<GiftCardUsageHistory> usages = _usageRepository.Table.Where(u => u.UsedWithOrderId == order.Id).OrderBy(u => u.Id).ToList();
        return Task.FromResult(usages);
    }
}

/// <summary>Reward points.</summary>
public interface IRewardPointService
{
    Task<RewardPointsHistory> GetRewardPointsHistoryEntryByIdAsync(int rewardPointsHistoryEntryId);
}

/// <summary><see cref="IRewardPointService"/> over the reward points repository.</summary>
public class RewardPointService : IRewardPointService
{
    private readonly IRepository<RewardPointsHistory> _rewardPointsRepository;

    public RewardPointService(IRepository<RewardPointsHistory> rewardPointsRepository)
    {
        _rewardPointsRepository = rewardPointsRepository;
    }

    public async Task<RewardPointsHistory> GetRewardPointsHistoryEntryByIdAsync(int rewardPointsHistoryEntryId)
    {
        return rewardPointsHistoryEntryId <= 0 ? null : await _rewardPointsRepository.GetByIdAsync(rewardPointsHistoryEntryId);
    }
}
