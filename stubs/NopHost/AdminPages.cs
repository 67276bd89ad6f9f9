// Stand-in for nopCommerce's store (not its source): the admin pages the plugin needs -- order with refunds, system warnings, log, scheduled tasks, plugins.
using System.Globalization;
using Microsoft.AspNetCore.Mvc;
using Nop.Core;
using Nop.Core.Domain.Catalog;
using Nop.Data;
using Nop.Services.Events;
using Nop.Services.Messages;
using Nop.Services.Orders;
using Nop.Services.Plugins;
using Nop.Services.ScheduleTasks;
using Nop.Web.Areas.Admin.Models.Common;
using ILogger = Nop.Services.Logging.ILogger;

namespace NopHost;

/// <summary>A plugin as listed on the plugins page.</summary>
public record PluginRow(PluginDescriptor Descriptor, bool Active, string ConfigurationPageUrl);

/// <summary>
/// These actions have no sign-in or permission check in this stub, unlike the nopCommerce admin
/// area, which needs a signed-in user with the matching permission.
/// </summary>
[Area("Admin")]
[Route("Admin")]
public class AdminController : Controller
{
    private readonly IOrderService _orderService;
    private readonly IOrderProcessingService _orderProcessingService;
    private readonly IRepository<Product> _productRepository;
    private readonly INotificationService _notificationService;
    private readonly IEventPublisher _eventPublisher;
    private readonly ILogger _logger;
    private readonly IScheduleTaskService _scheduleTaskService;
    private readonly IScheduleTaskRunner _scheduleTaskRunner;
    private readonly PluginInstaller _pluginInstaller;

    public AdminController(IOrderService orderService,
        IOrderProcessingService orderProcessingService,
        IRepository<Product> productRepository,
        INotificationService notificationService,
        IEventPublisher eventPublisher,
        ILogger logger,
        IScheduleTaskService scheduleTaskService,
        IScheduleTaskRunner scheduleTaskRunner,
        PluginInstaller pluginInstaller)
    {
        _orderService = orderService;
        _orderProcessingService = orderProcessingService;
        _productRepository = productRepository;
        _notificationService = notificationService;
        _eventPublisher = eventPublisher;
        _logger = logger;
        _scheduleTaskService = scheduleTaskService;
        _scheduleTaskRunner = scheduleTaskRunner;
        _pluginInstaller = pluginInstaller;
    }

    [HttpGet("")]
    public IActionResult Index() => View("~/Views/Admin/Index.cshtml");

    [HttpGet("Order/List")]
    public async Task<IActionResult> Orders() => View("~/Views/Admin/Orders.cshtml", await _orderService.SearchOrdersAsync());

    [HttpGet("Order/Edit/{id:int}")]
    public async Task<IActionResult> Order(int id)
    {
        var order = await _orderService.GetOrderByIdAsync(id);
        if (order == null)
            return NotFound();

        var items = await _orderService.GetOrderItemsAsync(order.Id);
        var names = _productRepository.Table.ToDictionary(p => p.Id, p => p.Name);
        return View("~/Views/Admin/Order.cshtml", new OrderModel(order, items, await _orderService.GetOrderNotesByOrderIdAsync(order.Id), names));
    }

    /// <summary>Refunds the rest of the order through its payment method.</summary>
    [HttpPost("Order/Refund/{id:int}")]
    public async Task<IActionResult> Refund(int id)
    {
        var order = await _orderService.GetOrderByIdAsync(id);
        if (order == null)
            return NotFound();

        await RefundAsync(() => _orderProcessingService.RefundAsync(order));
        return RedirectToAction(nameof(Order), new { id });
    }

    /// <summary>Refunds the amount (primary store currency) through the order's payment method.</summary>
    [HttpPost("Order/PartiallyRefund/{id:int}")]
    public async Task<IActionResult> PartiallyRefund(int id, string amountToRefund)
    {
        var order = await _orderService.GetOrderByIdAsync(id);
        if (order == null)
            return NotFound();

        if (!decimal.TryParse(amountToRefund?.Replace(',', '.'), NumberStyles.Number, CultureInfo.InvariantCulture, out var amount) || amount <= 0)
            _notificationService.ErrorNotification("Enter the amount to refund.");
        else
            await RefundAsync(() => _orderProcessingService.PartiallyRefundAsync(order, amount));

        return RedirectToAction(nameof(Order), new { id });
    }

    /// <summary>Publishes SystemWarningCreatedEvent and lists what the consumers add.</summary>
    [HttpGet("SystemWarnings")]
    public async Task<IActionResult> SystemWarnings()
    {
        // The list starts empty, so the page shows only what the event consumers add, unlike
        // nopCommerce, which first fills the list with its own system checks.
        var warnings = new List<SystemWarningModel>();
        await _eventPublisher.PublishAsync(new SystemWarningCreatedEvent(warnings));
        return View("~/Views/Admin/SystemWarnings.cshtml", warnings);
    }

    [HttpGet("Log")]
    public async Task<IActionResult> Log() => View("~/Views/Admin/Log.cshtml", await _logger.GetAllLogsAsync());

    [HttpGet("ScheduleTasks")]
    public async Task<IActionResult> ScheduleTasks() => View("~/Views/Admin/ScheduleTasks.cshtml", await _scheduleTaskService.GetAllTasksAsync(showHidden: true));

    /// <summary>Runs the task now, inside this request (so it has an HTTP context and a session), as the store's task runner calls it.</summary>
    [AcceptVerbs("GET", "POST", Route = "/scheduletask/runtask")]
    public async Task<IActionResult> RunTask(int id)
    {
        var task = await _scheduleTaskService.GetTaskByIdAsync(id);
        if (task == null)
            return NotFound();

        try
        {
            await _scheduleTaskRunner.ExecuteAsync(task, forceRun: true, throwException: true);
            _notificationService.SuccessNotification($"The task '{task.Name}' ran.");
        }
        catch (Exception exception)
        {
            _notificationService.ErrorNotification($"The task '{task.Name}' failed: {exception.Message}");
        }

        return RedirectToAction(nameof(ScheduleTasks));
    }

    [HttpGet("Plugins")]
    public async Task<IActionResult> Plugins()
    {
        var rows = new List<PluginRow>();
        foreach (var plugin in _pluginInstaller.Plugins)
        {
            var instance = (IPlugin)HttpContext.RequestServices.GetRequiredService(plugin.Descriptor.PluginType);
            rows.Add(new PluginRow(plugin.Descriptor, await _pluginInstaller.IsActiveAsync(HttpContext.RequestServices, plugin),
                plugin.Descriptor.Installed ? instance.GetConfigurationPageUrl() : null));
        }

        return View("~/Views/Admin/Plugins.cshtml", rows);
    }

    [HttpPost("Plugins/Install")]
    public Task<IActionResult> Install(string systemName) => ChangePluginAsync(systemName, install: true);

    [HttpPost("Plugins/Uninstall")]
    public Task<IActionResult> Uninstall(string systemName) => ChangePluginAsync(systemName, install: false);

    private async Task<IActionResult> ChangePluginAsync(string systemName, bool install)
    {
        var plugin = _pluginInstaller.Find(systemName);
        if (plugin == null)
            return NotFound();

        try
        {
            if (install)
                await _pluginInstaller.InstallAsync(HttpContext.RequestServices, plugin);
            else
                await _pluginInstaller.UninstallAsync(HttpContext.RequestServices, plugin);

            _notificationService.SuccessNotification($"The plugin {plugin.Descriptor.FriendlyName} was {(install ? "installed" : "uninstalled")}.");
        }
        catch (Exception exception)
        {
            await _logger.ErrorAsync($"The plugin {systemName} could not be {(install ? "installed" : "uninstalled")}: {exception.Message}", exception);
            _notificationService.ErrorNotification(exception.Message);
        }

        return RedirectToAction(nameof(Plugins));
    }

    private async Task RefundAsync(Func<Task<IList<string>>> refund)
    {
        try
        {
            var errors = await refund();
            if (errors.Any())
            {
                foreach (var error in errors)
                    _notificationService.ErrorNotification(error);
            }
            else
                _notificationService.SuccessNotification("The refund was made.");
        }
        catch (NopException exception)
        {
            _notificationService.ErrorNotification(exception.Message);
        }
    }
}
