/*
 * Acts as the nopCommerce payment method for Paytrail and switches on the store's CreateOrderMode.
 * In BeforePayment mode, checkout places the order as Pending. PostProcessPaymentAsync then sends
 * the browser to the plugin's redirect route for that order id. In AfterPayment mode,
 * ProcessPaymentAsync rejects every order except one whose OrderGuid matches the token stored in
 * the session. Refunds are passed to the payment manager. Install saves default settings, adds the
 * locale resources and adds the reconciliation task. Uninstall removes all three.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using MelveVo.Plugin.Payments.PaytrailPayment.Components;
using MelveVo.Plugin.Payments.PaytrailPayment.Domain;
using MelveVo.Plugin.Payments.PaytrailPayment.Helpers;
using MelveVo.Plugin.Payments.PaytrailPayment.Services;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Payments;
using Nop.Core.Http.Extensions;
using Nop.Services.Configuration;
using Nop.Services.Helpers;
using Nop.Services.Localization;
using Nop.Services.Orders;
using Nop.Services.Payments;
using Nop.Services.Plugins;
using Nop.Services.ScheduleTasks;

namespace MelveVo.Plugin.Payments.PaytrailPayment;

/// <summary>
/// The Paytrail payment method.
/// </summary>
public class PaytrailPaymentProcessor : BasePlugin, IPaymentMethod
{
    #region Fields

    private readonly IPaytrailPaymentManager _paytrailPaymentManager;
    private readonly ISettingService _settingService;
    private readonly ILocalizationService _localizationService;
    private readonly IScheduleTaskService _scheduleTaskService;
    private readonly IOrderTotalCalculationService _orderTotalCalculationService;
    private readonly IHttpContextAccessor _httpContextAccessor;
    private readonly LinkGenerator _linkGenerator;
    private readonly IWebHelper _webHelper;
    private readonly PaytrailPaymentSettings _paytrailPaymentSettings;

    #endregion

    #region Ctor

    public PaytrailPaymentProcessor(IPaytrailPaymentManager paytrailPaymentManager,
        ISettingService settingService,
        ILocalizationService localizationService,
        IScheduleTaskService scheduleTaskService,
        IOrderTotalCalculationService orderTotalCalculationService,
        IHttpContextAccessor httpContextAccessor,
        LinkGenerator linkGenerator,
        IWebHelper webHelper,
        PaytrailPaymentSettings paytrailPaymentSettings)
    {
        _paytrailPaymentManager = paytrailPaymentManager;
        _settingService = settingService;
        _localizationService = localizationService;
        _scheduleTaskService = scheduleTaskService;
        _orderTotalCalculationService = orderTotalCalculationService;
        _httpContextAccessor = httpContextAccessor;
        _linkGenerator = linkGenerator;
        _webHelper = webHelper;
        _paytrailPaymentSettings = paytrailPaymentSettings;
    }

    #endregion

    #region Payment

    /// <summary>
    /// Accepts the order as pending payment. In after-payment mode only the order that the plugin places itself
    /// after the payment is accepted (its OrderGuid is held in the session while it is placed).
    /// </summary>
    public async Task<ProcessPaymentResult> ProcessPaymentAsync(ProcessPaymentRequest processPaymentRequest)
    {
        // The status starts as Pending in both modes, and nothing in this method changes it, so
        // the order is never marked paid here.
        var result = new ProcessPaymentResult { NewPaymentStatus = PaymentStatus.Pending };

        // Settings are loaded for the request's store rather than taken from the injected
        // settings, so the mode can differ per store.
        var settings = await _paytrailPaymentManager.LoadSettingsAsync(processPaymentRequest.StoreId);
        if (settings.CreateOrderMode != CreateOrderMode.AfterPayment)
            return result;

        var session = _httpContextAccessor.HttpContext?.Session;
        // With no session, the token is Guid.Empty, which always fails the check below. The
        // Guid.Empty test also stops a request whose OrderGuid is empty from matching a missing
        // token. For example, if the session holds G and the request's OrderGuid is G, no error is
        // added. Any other guid adds the PayWithButton error, and the order is not placed.
        var token = session == null ? Guid.Empty : await session.GetAsync<Guid>(PaytrailDefaults.SessionToken);
        if (token == Guid.Empty || token != processPaymentRequest.OrderGuid)
            result.AddError(await _localizationService.GetResourceAsync("MelveVo.Paytrail.Error.PayWithButton"));

        return result;
    }

    /// <summary>
    /// In before-payment mode the customer goes on to the Paytrail payment of the placed order.
    /// </summary>
    public async Task PostProcessPaymentAsync(PostProcessPaymentRequest postProcessPaymentRequest)
    {
        var settings = await _paytrailPaymentManager.LoadSettingsAsync(postProcessPaymentRequest.Order.StoreId);
        // In AfterPayment mode this returns without redirecting, and the normal completion flow
        // continues.
        if (settings.CreateOrderMode != CreateOrderMode.BeforePayment)
            return;

        var httpContext = _httpContextAccessor.HttpContext;
        // The path is built from the redirect handler route with the placed order's id as a route
        // value. The handler reads that id to start the Paytrail payment.
        var url = _linkGenerator.GetPathByRouteValues(httpContext, PaytrailDefaults.RedirectHandlerRoute,
            new { orderId = postProcessPaymentRequest.Order.Id });
        // This sets a redirect response. The browser follows it instead of the usual checkout
        // completion page.
        httpContext.Response.Redirect(url);
    }

    public Task<bool> HidePaymentMethodAsync(IList<ShoppingCartItem> cart) => Task.FromResult(false);

    public async Task<decimal> GetAdditionalHandlingFeeAsync(IList<ShoppingCartItem> cart)
    {
        // The fee uses the injected settings, not the per-store settings loaded above. Both the
        // fixed amount and the percentage flag go to nopCommerce's fee calculation for this cart.
        return await _orderTotalCalculationService.CalculatePaymentAdditionalFeeAsync(cart,
            _paytrailPaymentSettings.AdditionalFee, _paytrailPaymentSettings.AdditionalFeePercentage);
    }

    public Task<RefundPaymentResult> RefundAsync(RefundPaymentRequest refundPaymentRequest)
        => _paytrailPaymentManager.RefundAsync(refundPaymentRequest);

    /// <summary>
    /// A pending order can be sent to Paytrail again from the order details page.
    /// </summary>
    public Task<bool> CanRePostProcessPaymentAsync(Order order)
    {
        ArgumentNullException.ThrowIfNull(order);
        // For example, a Pending order that is not deleted and not cancelled returns true. A Paid
        // order, or a Pending but cancelled one, returns false.
        return Task.FromResult(order.PaymentStatus == PaymentStatus.Pending && !order.Deleted
            && order.OrderStatus != OrderStatus.Cancelled);
    }

    /// <summary>
    /// The payment form has no fields to check, so this always returns an empty list and checkout
    /// is never blocked here.
    /// </summary>
    public Task<IList<string>> ValidatePaymentFormAsync(IFormCollection form) => Task.FromResult<IList<string>>(new List<string>());

    /// <summary>
    /// Keeps the payment provider chosen at checkout in the request's custom values, where the order holds it.
    /// </summary>
    public Task<ProcessPaymentRequest> GetPaymentInfoAsync(IFormCollection form)
    {
        var request = new ProcessPaymentRequest();
        // The posted provider id is trimmed. It is stored only when IsProviderId accepts it. An
        // empty or rejected value leaves CustomValues without the key, and the request is still
        // returned.
        var providerId = form[PaytrailDefaults.ProviderFieldName].ToString().Trim();
        if (PaytrailTextHelper.IsProviderId(providerId))
            request.CustomValues[PaytrailDefaults.ProviderCustomValue] = providerId;

        return Task.FromResult(request);
    }

    public Type GetPublicViewComponent() => typeof(PaytrailPaymentViewComponent);

    public async Task<string> GetPaymentMethodDescriptionAsync()
        => await _localizationService.GetResourceAsync("MelveVo.Paytrail.PaymentMethodDescription");

    public override string GetConfigurationPageUrl() => $"{_webHelper.GetStoreLocation()}Admin/PaytrailPaymentSettings/Configure";

    public bool SupportRefund => true;

    public bool SupportPartiallyRefund => true;

    /// <summary>
    /// This reads the injected settings, so it does not change per store.
    /// </summary>
    public bool SkipPaymentInfo => _paytrailPaymentSettings.SkipPaymentInfo;

    #endregion

    #region Install

    /// <summary>
    /// Saves the default settings (test mode, order before payment), adds the locale resources and the
    /// reconciliation task.
    /// </summary>
    public override async Task InstallAsync()
    {
        // These defaults overwrite any saved values. Reinstalling therefore resets test mode, the
        // order mode and the empty provider, tip and serial-number strings.
        await _settingService.SaveSettingAsync(new PaytrailPaymentSettings
        {
            TestMode = true,
            CreateOrderMode = CreateOrderMode.BeforePayment,
            ShowProviders = true,
            SendItems = true,
            CallbackDelay = PaytrailDefaults.DefaultCallbackDelay,
            EnabledProviders = "",
            RedirectionTip = "",
            SerialNumber = ""
        });

        await InstallLocaleResources.UpdateAsync();

        // The task is inserted only when no task of this type exists, so a repeated install does
        // not add a second reconciliation task.
        if (await _scheduleTaskService.GetTaskByTypeAsync(PaytrailDefaults.TaskType) == null)
        {
            await _scheduleTaskService.InsertTaskAsync(new ScheduleTask
            {
                Enabled = true,
                LastEnabledUtc = DateTime.UtcNow,
                Seconds = PaytrailDefaults.TaskSeconds,
                Name = PaytrailDefaults.TaskName,
                Type = PaytrailDefaults.TaskType
            });
        }

        await base.InstallAsync();
    }

    public override async Task UninstallAsync()
    {
        await _settingService.DeleteSettingAsync<PaytrailPaymentSettings>();
        // The key list comes from a freshly built Resources dictionary. This deletes exactly the
        // keys that UpdateAsync added.
        await _localizationService.DeleteLocaleResourcesAsync(InstallLocaleResources.Resources.Keys.ToList());

        var task = await _scheduleTaskService.GetTaskByTypeAsync(PaytrailDefaults.TaskType);
        // The delete runs only when the task was found, so uninstalling still works if the task
        // was removed earlier.
        if (task != null)
            await _scheduleTaskService.DeleteTaskAsync(task);

        await base.UninstallAsync();
    }

    #endregion
}
