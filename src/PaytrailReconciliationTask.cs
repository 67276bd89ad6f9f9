/*
 * Runs as a scheduled task that hands reconciliation to the payment manager, but only after the
 * plugin descriptor looked up by system name reports the plugin as installed. The lookup and the
 * reconciliation each sit in their own try block, so any exception is logged instead of leaving
 * the method.
 */
using Nop.Core.Domain.Customers;
using Nop.Services.Logging;
using Nop.Services.Plugins;
using Nop.Services.ScheduleTasks;
using MelveVo.Plugin.Payments.PaytrailPayment.Services;

namespace MelveVo.Plugin.Payments.PaytrailPayment;

/// <summary>
/// Represents a task, which should perform payment reconciliation
/// </summary>
public class PaytrailReconciliationTask : IScheduleTask
{
    #region Fields

    private readonly IPluginService _pluginService;
    private readonly IPaytrailPaymentManager _paytrailPaymentManager;
    private readonly ILogger _logger;

    #endregion

    #region Ctor

    public PaytrailReconciliationTask(IPluginService pluginService,
        IPaytrailPaymentManager paytrailPaymentManager,
        ILogger logger)
    {
        _pluginService = pluginService;
        _paytrailPaymentManager = paytrailPaymentManager;
        _logger = logger;
    }

    #endregion

    #region Methods

    /// <summary>
    /// Execute task
    /// </summary>
    public async Task ExecuteAsync()
    {
        try
        {
            //ensure that the plugin is installed
            var plugin = await _pluginService.GetPluginDescriptorBySystemNameAsync<IPlugin>(PluginLog.SystemName);
            // The property pattern also matches a null descriptor, so a missing plugin returns
            // just like an uninstalled one.
            if (plugin is not { Installed: true })
                return;
        }
        catch (Exception exception)
        {
            await _logger.ErrorAsync("Paytrail Payments error.", exception);

            // Returning here means a failed lookup never falls through to reconciliation.
            return;
        }

        try
        {
            await _paytrailPaymentManager.ReconcileAsync();
        }
        catch (Exception exception)
        {
            await _logger.ErrorAsync("Paytrail Payments error.", exception);
        }
    }

    #endregion
}
