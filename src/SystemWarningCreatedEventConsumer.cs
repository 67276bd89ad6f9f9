using Nop.Services.Events;
using Nop.Web.Areas.Admin.Models.Common;

namespace MelveVo.Plugin.Payments.PaytrailPayment;

/// <summary>
/// Represents an event consumer to handle the event of system warning creation
/// </summary>
public class SystemWarningCreatedEventConsumer : IConsumer<SystemWarningCreatedEvent>
{
    private readonly TestDataPlugin _testDataPlugin;

    public SystemWarningCreatedEventConsumer(TestDataPlugin vsn)
    {
        _testDataPlugin = vsn;
    }

    /// <summary>
    /// Handle system warning created event
    /// </summary>
    /// <param name="eventMessage">Event message</param>
    /// <returns>A task that represents the asynchronous operation</returns>
    public async Task HandleEventAsync(SystemWarningCreatedEvent eventMessage)
    {
        //add info about licence
        var licenceMessage = await _testDataPlugin.GetMessageAboutLicenceAsync();
        if (string.IsNullOrEmpty(licenceMessage))
            return;

        eventMessage.SystemWarnings.Add(new SystemWarningModel
        {
            Level = SystemWarningLevel.CopyrightRemovalKey,
            Text = $"{PluginLog.SystemName}: {licenceMessage}",
            DontEncode = true
        });
    }
}
