// Stand-in for nopCommerce's store (not its source): the public store pages whose route names the plugin uses -- cart, checkout, order pages, topics.
using Microsoft.AspNetCore.Mvc;
using Nop.Core;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Orders;
using Nop.Data;
using Nop.Services.Catalog;
using Nop.Services.Common;
using Nop.Services.Orders;
using Nop.Services.Payments;

namespace NopHost;

public static class StoreRoutes
{
    public static void MapStoreRoutes(this IEndpointRouteBuilder endpoints)
    {
        endpoints.MapControllerRoute("HomePage", "", new { controller = "Store", action = "Home" });
        endpoints.MapControllerRoute("ShoppingCart", "cart", new { controller = "Store", action = "Cart" });
        endpoints.MapControllerRoute("AddToCart", "cart/add", new { controller = "Store", action = "AddToCart" });
        endpoints.MapControllerRoute("Checkout", "checkout", new { controller = "Store", action = "Checkout", routeName = "Checkout" });
        endpoints.MapControllerRoute("CheckoutOnePage", "onepagecheckout", new { controller = "Store", action = "Checkout", routeName = "CheckoutOnePage" });
        endpoints.MapControllerRoute("CheckoutConfirm", "checkout/confirm", new { controller = "Store", action = "Confirm", routeName = "CheckoutOnePage" });
        endpoints.MapControllerRoute("CheckoutCompleted", "checkout/completed/{orderId:int}", new { controller = "Store", action = "Completed" });
        endpoints.MapControllerRoute("OrderDetails", "orderdetails/{orderId:int}", new { controller = "Store", action = "OrderDetails" });
        endpoints.MapControllerRoute("CustomerOrders", "customer/orders", new { controller = "Store", action = "CustomerOrders" });
        endpoints.MapControllerRoute("Topic", "t/{SystemName}", new { controller = "Store", action = "Topic" });
        endpoints.MapControllerRoute("TopicPopup", "t-popup/{SystemName}", new { controller = "Store", action = "Topic" });
    }
}

/// <summary>One cart line as shown.</summary>
public record CartLine(int ProductId, string Name, int Quantity, decimal UnitPriceExclTax, decimal TaxRate, decimal LineExclTax);

/// <summary>The cart with its totals (primary store currency, with tax; Fee = the payment method's additional fee).</summary>
public record CartModel(IList<CartLine> Lines, decimal SubtotalInclTax, decimal Fee, decimal? Total);

/// <summary>The checkout page: the cart, the payment method (null when none is active) and the errors of a failed confirm.</summary>
public record CheckoutModel(CartModel Cart, IPaymentMethod PaymentMethod, IList<string> Errors);

/// <summary>An order as shown to the customer and the admin.</summary>
public record OrderModel(Order Order, IList<OrderItem> Items, IList<OrderNote> Notes, IDictionary<int, string> ProductNames);

public class StoreController : Controller
{
    private readonly IWorkContext _workContext;
    private readonly IStoreContext _storeContext;
    private readonly IRepository<Product> _productRepository;
    private readonly IProductService _productService;
    private readonly IShoppingCartService _shoppingCartService;
    private readonly IOrderTotalCalculationService _orderTotalCalculationService;
    private readonly IPaymentPluginManager _paymentPluginManager;
    private readonly IGenericAttributeService _genericAttributeService;
    private readonly IOrderProcessingService _orderProcessingService;
    private readonly IOrderService _orderService;

    public StoreController(IWorkContext workContext,
        IStoreContext storeContext,
        IRepository<Product> productRepository,
        IProductService productService,
        IShoppingCartService shoppingCartService,
        IOrderTotalCalculationService orderTotalCalculationService,
        IPaymentPluginManager paymentPluginManager,
        IGenericAttributeService genericAttributeService,
        IOrderProcessingService orderProcessingService,
        IOrderService orderService)
    {
        _workContext = workContext;
        _storeContext = storeContext;
        _productRepository = productRepository;
        _productService = productService;
        _shoppingCartService = shoppingCartService;
        _orderTotalCalculationService = orderTotalCalculationService;
        _paymentPluginManager = paymentPluginManager;
        _genericAttributeService = genericAttributeService;
        _orderProcessingService = orderProcessingService;
        _orderService = orderService;
    }

    public IActionResult Home()
    {
        return View("~/Views/Store/Home.cshtml", _productRepository.Table.Where(p => p.Published && !p.Deleted).ToList());
    }

    public async Task<IActionResult> Cart()
    {
        return View("~/Views/Store/Cart.cshtml", await PrepareCartAsync(await GetCartAsync(), null));
    }

    public async Task<IActionResult> AddToCart(int productId, int quantity = 1)
    {
        var customer = await _workContext.GetCurrentCustomerAsync();
        var store = await _storeContext.GetCurrentStoreAsync();
        var warnings = await _shoppingCartService.AddToCartAsync(customer, await _productService.GetProductByIdAsync(productId),
            ShoppingCartType.ShoppingCart, store.Id, quantity);
        if (warnings.Any())
            return BadRequest(string.Join(Environment.NewLine, warnings));

        return RedirectToRoute("ShoppingCart");
    }

    public async Task<IActionResult> Checkout()
    {
        return await CheckoutPageAsync(new List<string>());
    }

    /// <summary>
    /// Confirms the order: the payment method reads its form, the order is placed, and the payment method may send
    /// the customer on (a redirect it sets on the response); else the completed page.
    /// </summary>
    [HttpGet]
    [HttpPost]
    public async Task<IActionResult> Confirm()
    {
        if (!HttpMethods.IsPost(Request.Method))
            return await CheckoutPageAsync(new List<string>());

        var paymentMethod = await GetPaymentMethodAsync();
        if (paymentMethod == null)
            return await CheckoutPageAsync(new List<string> { "No payment method is active." });

        var form = Request.HasFormContentType ? Request.Form : new FormCollection(new());
        var errors = await paymentMethod.ValidatePaymentFormAsync(form);
        if (errors.Any())
            return await CheckoutPageAsync(errors);

        var customer = await _workContext.GetCurrentCustomerAsync();
        var store = await _storeContext.GetCurrentStoreAsync();
        var request = await paymentMethod.GetPaymentInfoAsync(form);
        request.OrderGuid = Guid.NewGuid();
        request.CustomerId = customer.Id;
        request.StoreId = store.Id;
        request.PaymentMethodSystemName = paymentMethod.PluginDescriptor.SystemName;

        var result = await _orderProcessingService.PlaceOrderAsync(request);
        if (!result.Success)
            return await CheckoutPageAsync(result.Errors);

        await paymentMethod.PostProcessPaymentAsync(new PostProcessPaymentRequest { Order = result.PlacedOrder });
        if (Response.StatusCode is StatusCodes.Status302Found or StatusCodes.Status301MovedPermanently || !string.IsNullOrEmpty(Response.Headers.Location))
            return new EmptyResult();

        return RedirectToRoute("CheckoutCompleted", new { orderId = result.PlacedOrder.Id });
    }

    public async Task<IActionResult> Completed(int orderId)
    {
        var order = await GetOwnOrderAsync(orderId);
        return order == null ? NotFound() : View("~/Views/Store/Completed.cshtml", order);
    }

    public async Task<IActionResult> OrderDetails(int orderId)
    {
        var order = await GetOwnOrderAsync(orderId);
        // A missing, deleted or other customer's order gives a 404 here, whereas nopCommerce's
        // order details page answers such a request with a challenge.
        if (order == null)
            return NotFound();

        return View("~/Views/Store/OrderDetails.cshtml", await PrepareOrderAsync(order, displayToCustomerOnly: true));
    }

    public async Task<IActionResult> CustomerOrders()
    {
        var customer = await _workContext.GetCurrentCustomerAsync();
        var store = await _storeContext.GetCurrentStoreAsync();
        return View("~/Views/Store/CustomerOrders.cshtml", await _orderService.SearchOrdersAsync(store.Id, customer.Id));
    }

    /// <summary>A topic page (e.g. the terms of service the plugin links to): plain text.</summary>
    public IActionResult Topic(string systemName)
    {
        // Every system name gets the same fixed text, unlike nopCommerce, which shows the topic's
        // stored title and body and does not serve a topic that is unknown or unpublished.
        return Content($"{systemName}\n\nThe terms of service of the stand-in store: nothing is sold here; this page only has to exist.", "text/plain");
    }

    private async Task<IActionResult> CheckoutPageAsync(IList<string> errors)
    {
        var cart = await GetCartAsync();
        if (!cart.Any())
            return RedirectToRoute("ShoppingCart");

        var paymentMethod = await GetPaymentMethodAsync();
        if (paymentMethod != null)
        {
            // the selected payment method's fee counts in the cart total
            var customer = await _workContext.GetCurrentCustomerAsync();
            var store = await _storeContext.GetCurrentStoreAsync();
            await _genericAttributeService.SaveAttributeAsync(customer, NopCustomerDefaults.SelectedPaymentMethodAttribute,
                paymentMethod.PluginDescriptor.SystemName, store.Id);
        }

        return View("~/Views/Store/Checkout.cshtml", new CheckoutModel(await PrepareCartAsync(cart, paymentMethod), paymentMethod, errors));
    }

    /// <summary>The first active payment method (the store has one: the plugin's).</summary>
    private async Task<IPaymentMethod> GetPaymentMethodAsync()
    {
        var customer = await _workContext.GetCurrentCustomerAsync();
        var store = await _storeContext.GetCurrentStoreAsync();
        // Only the first active payment method is taken, and the customer never chooses one;
        // nopCommerce has the customer pick a method on the checkout's payment step and keeps that
        // choice in the selected-payment-method attribute.
        return (await _paymentPluginManager.LoadActivePluginsAsync(customer, store.Id)).FirstOrDefault();
    }

    private async Task<IList<ShoppingCartItem>> GetCartAsync()
    {
        var customer = await _workContext.GetCurrentCustomerAsync();
        var store = await _storeContext.GetCurrentStoreAsync();
        return await _shoppingCartService.GetShoppingCartAsync(customer, ShoppingCartType.ShoppingCart, store.Id);
    }

    private async Task<CartModel> PrepareCartAsync(IList<ShoppingCartItem> cart, IPaymentMethod paymentMethod)
    {
        var lines = new List<CartLine>();
        foreach (var item in cart)
        {
            var product = await _productService.GetProductByIdAsync(item.ProductId);
            var (unitPrice, _, _) = await _shoppingCartService.GetUnitPriceAsync(item, true);
            var (subTotal, _, _) = await _shoppingCartService.GetSubTotalAsync(item, true);
            lines.Add(new CartLine(item.ProductId, product?.Name, item.Quantity, unitPrice, product?.TaxRate ?? 0, subTotal));
        }

        if (!cart.Any())
            return new CartModel(lines, 0, 0, 0);

        var (_, _, _, subTotalInclTax, _, _, _, _) = await _orderTotalCalculationService.GetShoppingCartSubTotalsAsync(cart);
        var (total, _, _, _, _, _) = await _orderTotalCalculationService.GetShoppingCartTotalAsync(cart, usePaymentMethodAdditionalFee: paymentMethod != null);

        // nothing is shipped in this store: what the total adds to the subtotal is the payment method's fee (with tax)
        return new CartModel(lines, subTotalInclTax, (total ?? subTotalInclTax) - subTotalInclTax, total);
    }

    /// <summary>The order when it is the current customer's.</summary>
    private async Task<Order> GetOwnOrderAsync(int orderId)
    {
        var order = await _orderService.GetOrderByIdAsync(orderId);
        var customer = await _workContext.GetCurrentCustomerAsync();
        return order == null || order.Deleted || order.CustomerId != customer.Id ? null : order;
    }

    private async Task<OrderModel> PrepareOrderAsync(Order order, bool displayToCustomerOnly)
    {
        var items = await _orderService.GetOrderItemsAsync(order.Id);
        var names = new Dictionary<int, string>();
        foreach (var productId in items.Select(i => i.ProductId).Distinct())
            names[productId] = (await _productService.GetProductByIdAsync(productId))?.Name;

        var notes = await _orderService.GetOrderNotesByOrderIdAsync(order.Id, displayToCustomerOnly ? true : null);
        return new OrderModel(order, items, notes, names);
    }
}
