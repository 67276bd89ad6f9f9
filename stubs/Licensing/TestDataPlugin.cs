// Stand-in for the vendor's licence component (not its code). The real component checks the serial number with
// the vendor's licence server, which cannot be had here, so this stand-in always refuses: without a serial number
// the plugin is unregistered, and a serial number is refused. It never grants a registration or a trial.
using System.Collections.Generic;
using System.Threading.Tasks;
using Nop.Core;
using Nop.Services.Configuration;

namespace MelveVo.Plugin.Payments.PaytrailPayment;

public class TestDataPlugin
{
    private readonly ISettingService _settingService;
    private readonly IStoreContext _storeContext;
    private string _serialNumber;
    private readonly List<string> _errors = new();
    private string _debug = "";

    public TestDataPlugin(PaytrailPaymentSettings settings, ISettingService settingService, IStoreContext storeContext)
    {
        _serialNumber = settings.SerialNumber;
        _settingService = settingService;
        _storeContext = storeContext;
    }

    public Task<LicenseStatus> GetLicenseStatusAsync()
    {
        return Task.FromResult(string.IsNullOrWhiteSpace(_serialNumber)
            ? LicenseStatus.Unregistered
            : LicenseStatus.BadSerialNumber);
    }

    public async Task<string> GetMessageAboutLicenceAsync()
    {
        return await GetLicenseStatusAsync() == LicenseStatus.Unregistered
            ? "The plugin is not registered: enter a serial number on the configuration page."
            : "The licence server refused the serial number: the plugin is not registered.";
    }

    public async Task<string> GetStoreUrlAsync() => (await _storeContext.GetCurrentStoreAsync()).Url;

    /// <summary>No trial period is granted.</summary>
    public string GetTrialPeriodEnd() => "";

    public Task<bool> RenewTrialPeriodAsync()
    {
        _debug = "Trial renewal requested; the licence server refused it.";
        _errors.Add("The licence server refused to extend the trial period.");
        return Task.FromResult(false);
    }

    /// <summary>Takes the serial number as saved now (the request's settings object was loaded before a save).</summary>
    public async Task RefreshRegisterAsync()
    {
        var storeId = (await _storeContext.GetCurrentStoreAsync()).Id;
        _serialNumber = (await _settingService.LoadSettingAsync<PaytrailPaymentSettings>(storeId)).SerialNumber;
        _debug = $"Registration refreshed: {(string.IsNullOrWhiteSpace(_serialNumber) ? "no serial number" : "serial number refused")}.";
    }

    public bool HasErrors() => _errors.Count > 0;

    public IList<string> GetErrors() => _errors;

    public string GetDebug() => _debug;
}
