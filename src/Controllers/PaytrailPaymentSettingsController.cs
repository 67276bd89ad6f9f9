/*
 * Serves the admin pages for configuring the Paytrail payment plugin. The GET Configure action
 * loads the PaytrailPaymentSettings of the active store scope into a ConfigurationModel, adds
 * per-store override flags, a provider list fetched through the manager and a series of warning
 * notifications, then renders the plugin's view. The POST Configure action copies the submitted
 * form back onto the settings, trims, clamps or rejects bad values, saves each one for the scope,
 * clears the settings caches and calls the GET action again so the page is redrawn from what was
 * stored. TestConnection reuses the same form, calls the API with the entered or saved credentials
 * and stores them only when that call succeeds. The remaining actions work on the plugin log file
 * and the trial period through the injected ZENDATRALogger and TestDataPlugin, then redirect back
 * to Configure.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using MelveVo.Plugin.Payments.PaytrailPayment.Domain;
using MelveVo.Plugin.Payments.PaytrailPayment.Domain.Api;
using MelveVo.Plugin.Payments.PaytrailPayment.Helpers;
using MelveVo.Plugin.Payments.PaytrailPayment.Models;
using MelveVo.Plugin.Payments.PaytrailPayment.Services;
using Microsoft.AspNetCore.Mvc;
using Nop.Core;
using Nop.Core.Caching;
using Nop.Core.Domain.Orders;
using Nop.Services;
using Nop.Services.Configuration;
using Nop.Services.Logging;
using Nop.Services.Messages;
using Nop.Services.Localization;
using Nop.Services.Orders;
using Nop.Services.Payments;
using Nop.Services.Security;
using Nop.Web.Areas.Admin.Controllers;
using Nop.Web.Framework;
using Nop.Web.Framework.Controllers;
using Nop.Web.Framework.Mvc.Filters;

namespace MelveVo.Plugin.Payments.PaytrailPayment.Controllers
{
    /// <summary>
    /// Paytrail Payment plugin controller — admin configuration, connection test, trial and log file actions.
    /// </summary>
    public class PaytrailPaymentSettingsController : BaseAdminController
    {
        #region Fields

        private readonly IPaytrailPaymentManager _paytrailManager;
        private readonly IPaytrailApiClient _apiClient;
        private readonly ISettingService _settingService;
        private readonly IStaticCacheManager _staticCacheManager;
        private readonly Nop.Services.Directory.ICurrencyService _currencyService;
        private readonly ILanguageService _languageService;
        private readonly ILocalizationService _localizationService;
        private readonly INotificationService _notificationService;
        private readonly IStoreContext _storeContext;
        private readonly ILogger _logger;
        private readonly Nop.Core.Domain.Directory.CurrencySettings _currencySettings;
        /// <summary>
        /// Set once in the constructor from the injected settings, so a flag saved during this
        /// request does not change what LogAsync does until a new controller instance is built; the
        /// POST action therefore also checks the submitted flag itself.
        /// </summary>
        private bool _showDebugInfo;
        /// <summary>
        /// Supplies the licence status, store URL, trial end, error list, debug text and trial
        /// renewal used by the actions; its error list is turned into error notifications in
        /// Configure and ExtendTrial.
        /// </summary>
        private readonly TestDataPlugin _testDataPlugin;
        private readonly ZENDATRALogger _zendatraLogger;

        #endregion

        #region Utilities

        /// <summary>
        /// Only stores the injected services; the PaytrailPaymentSettings instance is read for the
        /// single showDebugInfo flag and not kept.
        /// </summary>
        public PaytrailPaymentSettingsController(IPaytrailPaymentManager paytrailPaymentManager,
            IPaytrailApiClient apiClient,
            ISettingService settingService,
            IStaticCacheManager staticCacheManager,
            Nop.Services.Directory.ICurrencyService currencyService,
            ILanguageService languageService,
            ILocalizationService localizationService,
            INotificationService notificationService,
            IStoreContext storeContext,
            ILogger logger,
            Nop.Core.Domain.Directory.CurrencySettings currencySettings,
            PaytrailPaymentSettings paytrailPaymentSettings,
            TestDataPlugin vsn,
            ZENDATRALogger zendatraLogger)
        {
            _paytrailManager = paytrailPaymentManager;
            _apiClient = apiClient;
            _settingService = settingService;
            _staticCacheManager = staticCacheManager;
            _currencyService = currencyService;
            _languageService = languageService;
            _localizationService = localizationService;
            _notificationService = notificationService;
            _storeContext = storeContext;
            _logger = logger;
            _currencySettings = currencySettings;
            _showDebugInfo = paytrailPaymentSettings.showDebugInfo;
            _testDataPlugin = vsn;
            _zendatraLogger = zendatraLogger;
        }

        /// <summary>
        /// Writes to the plugin's own log only when debug output was on at construction; otherwise
        /// returns an already completed task, so callers can always await it.
        /// </summary>
        private Task LogAsync(string message) => _showDebugInfo ? _zendatraLogger.LogMessageAsync(message) : Task.CompletedTask;

        /// <summary>
        /// Builds the view path by appending "Views/" + name + ".cshtml" to PluginLog.Folder, e.g.
        /// "Configure" gives PluginLog.Folder + "Views/Configure.cshtml".
        /// </summary>
        private string GetPluginViewPath(string viewName) => PluginLog.Folder + "Views/" + viewName + ".cshtml";

        /// <summary>
        /// Adds the licence message as an error only when one is returned; a null or empty message
        /// adds nothing.
        /// </summary>
        private async Task ShowLicenseErrorAsync()
        {
            var message = await _testDataPlugin.GetMessageAboutLicenceAsync();
            if (!string.IsNullOrEmpty(message))
                ErrorNotification(message, true);
        }

        /// <summary>
        /// The three notification helpers pass 0 as the last argument and default to keeping the
        /// message for the next request, so notifications survive both the redirects and the
        /// re-entry into Configure used by the actions.
        /// </summary>
        private void ErrorNotification(string message, bool persistForTheNextRequest = true)
        {
            _notificationService.ErrorNotification(message, persistForTheNextRequest, 0);
        }
        private void WarningNotification(string message, bool persistForTheNextRequest = true)
        {
            _notificationService.WarningNotification(message, persistForTheNextRequest, 0);
        }

        private void SuccessNotification(string message, bool persistForTheNextRequest = true)
        {
            _notificationService.SuccessNotification(message, persistForTheNextRequest, 0);
        }

        /// <summary>
        /// Fills model.AvailableProviders for the selection list and sets ProviderListLoaded only
        /// when at least one entry was added; every failure path leaves the flag false and stores a
        /// localised reason in ProviderListError. The flag is posted back with the form, and the
        /// save action rewrites EnabledProviders only when it is true, so a failed load does not
        /// wipe the stored selection.
        /// </summary>
        private async Task LoadProviderListAsync(ConfigurationModel model, PaytrailPaymentSettings settings)
        {
            // Reset first so that every early return below leaves the list marked as not loaded.
            model.ProviderListLoaded = false;

            // Without credentials no API call is attempted and the page gets a specific "no
            // credentials" message.
            if (!_paytrailManager.HasCredentials(settings))
            {
                model.ProviderListError = await _localizationService.GetResourceAsync("MelveVo.Paytrail.Provider.LoadFailedNoCredentials");
                return;
            }

            IList<PaytrailProvider> all;
            try
            {
                all = await _paytrailManager.GetAllProvidersAsync(settings);
            }
            catch (Exception ex)
            {
                // Any exception from the fetch is logged as a warning and its message fills
                // placeholder {0} of the localised text, so the configuration page still renders.
                await _logger.WarningAsync("Paytrail Payment: provider list could not be loaded: " + ex.Message, ex);
                model.ProviderListError = string.Format(
                    await _localizationService.GetResourceAsync("MelveVo.Paytrail.Provider.LoadFailedGeneric"),
                    ex.Message);
                return;
            }

            // Entries arrive already merged per id and sorted by group order from GroupProviders.
            foreach (var (id, name, group, images) in GroupProviders(all))
            {
                // A blank joined name falls back to the id. The group name resource key is built
                // from the group code, and a group whose order index is not inside
                // PaytrailDefaults.GroupOrder uses the UNKNOWN key. An entry is preselected only
                // when a provider list has been saved and the manager reports the id as enabled,
                // so an empty EnabledProviders string shows nothing ticked.
                var item = new ConfigurationModel.ProviderListModel
                {
                    Id = id,
                    Name = string.IsNullOrWhiteSpace(name) ? id : name,
                    ImageUrls = images,
                    Group = group,
                    GroupName = await _localizationService.GetResourceAsync(
                        "MelveVo.Paytrail.Provider.Group." +
                        (PaytrailCodes.GetGroupOrder(group) < PaytrailDefaults.GroupOrder.Length ? group : "UNKNOWN")),
                    Selected = !string.IsNullOrWhiteSpace(settings.EnabledProviders) &&
                               _paytrailManager.IsProviderEnabled(settings, id)
                };
                model.AvailableProviders.Add(item);
            }

            // An API reply that yields no usable ids counts as not loaded and gets its own "empty"
            // message.
            model.ProviderListLoaded = model.AvailableProviders.Any();
            if (!model.ProviderListLoaded)
                model.ProviderListError = await _localizationService.GetResourceAsync("MelveVo.Paytrail.Provider.LoadEmpty");
        }

        // The API can return several provider records with the same id (e.g. card variants).
        // Collapse them onto a single list entry per id by joining their distinct names and pooling
        // the distinct, non-empty logos of every record in the group.
        private static IEnumerable<(string Id, string Name, string Group, IList<string> Images)> GroupProviders(IEnumerable<PaytrailProvider> providers)
        {
            // A record without a provider id can never be used as a payment method — drop it here
            // so the configuration list only deals with real ids.
            return (providers ?? Enumerable.Empty<PaytrailProvider>())
                .Where(p => p != null && PaytrailTextHelper.IsProviderId(p.Id))
                .GroupBy(p => p.Id, StringComparer.OrdinalIgnoreCase)
                .Select(g => (
                    Id: g.Key,
                    Name: string.Join("-", g.Select(p => (p.Name ?? "").Trim())
                                            .Where(n => n.Length > 0)
                                            .Distinct(StringComparer.OrdinalIgnoreCase)),
                    Group: (g.First().Group ?? "").Trim().ToLowerInvariant(),
                    Images: (IList<string>)g.Select(p => string.IsNullOrWhiteSpace(p.Svg) ? p.Icon : p.Svg)
                        .Where(u => !string.IsNullOrWhiteSpace(u))
                        .Distinct(StringComparer.OrdinalIgnoreCase)
                        .ToList()))
                .OrderBy(p => PaytrailCodes.GetGroupOrder(p.Group));
        }

        #endregion

        #region Configuration

        /// <summary>
        /// Builds the whole form from the stored settings of the active scope. The POST save,
        /// TestConnection and the invalid-model path all return through this action, so every
        /// notification they add appears on the same page.
        /// </summary>
        [CheckPermission(StandardPermission.Configuration.MANAGE_PAYMENT_METHODS)]
        public async Task<IActionResult> Configure()
        {
            // Called first, before any localisation resource is read in this action.
            await InstallLocaleResources.UpdateAsync();
            //load settings for a chosen store scope
            var storeScope = await _storeContext.GetActiveStoreScopeConfigurationAsync();
            var paytrailPaymentSettings = await _settingService.LoadSettingAsync<PaytrailPaymentSettings>(storeScope);

            // The success URL computed here is also checked further down for https and for local
            // hosts.
            var urls = _paytrailManager.GetCallbackUrls();
            var configurationModel = new ConfigurationModel
            {
                TestMode = paytrailPaymentSettings.TestMode,
                MerchantId = paytrailPaymentSettings.MerchantId,
                // Never send the raw secret back to the browser; show a masked preview and
                // leave the actual value to be entered fresh on save (blank = unchanged).
                SecretKeyMasked = PaytrailTextHelper.Mask(paytrailPaymentSettings.SecretKey),
                CallbackSuccessUrl = urls.Success,
                CallbackCancelUrl = urls.Cancel,
                RefundCallbackUrl = _paytrailManager.GetRefundCallbackUrls().Success,
                CreateOrderModeId = (int)paytrailPaymentSettings.CreateOrderMode,
                SkipPaymentInfo = paytrailPaymentSettings.SkipPaymentInfo,
                ShowProviders = paytrailPaymentSettings.ShowProviders,
                RedirectionTip = paytrailPaymentSettings.RedirectionTip,
                SendItems = paytrailPaymentSettings.SendItems,
                UseFinnishReference = paytrailPaymentSettings.UseFinnishReference,
                CallbackDelay = paytrailPaymentSettings.CallbackDelay,
                SupportMultiCurrency = paytrailPaymentSettings.SupportMultiCurrency,
                AutoRefundUnusedPayments = paytrailPaymentSettings.AutoRefundUnusedPayments,
                RefundEmailFallback = paytrailPaymentSettings.RefundEmailFallback,
                AdditionalFee = paytrailPaymentSettings.AdditionalFee,
                AdditionalFeePercentage = paytrailPaymentSettings.AdditionalFeePercentage,
                showDebugInfo = paytrailPaymentSettings.showDebugInfo,
                SerialNumber = paytrailPaymentSettings.SerialNumber,
                CreateOrderModeValues = await paytrailPaymentSettings.CreateOrderMode.ToSelectListAsync(),
                ActiveStoreScopeConfiguration = storeScope
            };

            //locales
            await AddLocalesAsync(_languageService, configurationModel.Locales, async (locale, languageId) =>
            {
                // Reads each language's stored translation of RedirectionTip for store 0 with both
                // fallback flags off, so a language without a translation gets an empty editor
                // instead of the default text.
                locale.RedirectionTip = await _localizationService.GetLocalizedSettingAsync(paytrailPaymentSettings,
                    setting => setting.RedirectionTip, languageId, 0, false, false);
            });

            // Runs after the main fields are set because it only adds provider entries and their
            // load status to the same model.
            await LoadProviderListAsync(configurationModel, paytrailPaymentSettings);

            configurationModel.ApiModeIsTest = paytrailPaymentSettings.TestMode;
            // The mode label is shown only when test mode is on or a merchant id is stored; a live
            // setup with MerchantId 0 leaves ApiMode unset.
            if (paytrailPaymentSettings.TestMode || paytrailPaymentSettings.MerchantId > 0)
            {
                configurationModel.ApiMode = await _localizationService.GetResourceAsync(
                    paytrailPaymentSettings.TestMode
                        ? "MelveVo.Paytrail.Info.ModeTest"
                        : "MelveVo.Paytrail.Info.ModeLive");
            }

            //License control
            configurationModel.LicenseStatus = await _testDataPlugin.GetLicenseStatusAsync();
            // Licence status, store URL and trial end are copied onto the model for display only.
            configurationModel.StoreUrl = await _testDataPlugin.GetStoreUrlAsync();
            configurationModel.TrialPeriodEnd = _testDataPlugin.GetTrialPeriodEnd();

            // Scope 0 is the all-stores configuration, so override flags stay false there; for a
            // specific store each flag records whether that store has its own stored value for the
            // setting.
            if (storeScope > 0)
            {
                //Override data for store
                configurationModel.TestMode_OverrideForStore = await _settingService.SettingExistsAsync(paytrailPaymentSettings, x => x.TestMode, storeScope);
                configurationModel.MerchantId_OverrideForStore = await _settingService.SettingExistsAsync(paytrailPaymentSettings, x => x.MerchantId, storeScope);
                configurationModel.SecretKey_OverrideForStore = await _settingService.SettingExistsAsync(paytrailPaymentSettings, x => x.SecretKey, storeScope);
                configurationModel.CreateOrderModeId_OverrideForStore = await _settingService.SettingExistsAsync(paytrailPaymentSettings, x => x.CreateOrderMode, storeScope);
                configurationModel.SkipPaymentInfo_OverrideForStore = await _settingService.SettingExistsAsync(paytrailPaymentSettings, x => x.SkipPaymentInfo, storeScope);
                configurationModel.ShowProviders_OverrideForStore = await _settingService.SettingExistsAsync(paytrailPaymentSettings, x => x.ShowProviders, storeScope);
                configurationModel.EnabledProviders_OverrideForStore = await _settingService.SettingExistsAsync(paytrailPaymentSettings, x => x.EnabledProviders, storeScope);
                configurationModel.RedirectionTip_OverrideForStore = await _settingService.SettingExistsAsync(paytrailPaymentSettings, x => x.RedirectionTip, storeScope);
                configurationModel.SendItems_OverrideForStore = await _settingService.SettingExistsAsync(paytrailPaymentSettings, x => x.SendItems, storeScope);
                configurationModel.UseFinnishReference_OverrideForStore = await _settingService.SettingExistsAsync(paytrailPaymentSettings, x => x.UseFinnishReference, storeScope);
                configurationModel.CallbackDelay_OverrideForStore = await _settingService.SettingExistsAsync(paytrailPaymentSettings, x => x.CallbackDelay, storeScope);
                configurationModel.SupportMultiCurrency_OverrideForStore = await _settingService.SettingExistsAsync(paytrailPaymentSettings, x => x.SupportMultiCurrency, storeScope);
                configurationModel.AutoRefundUnusedPayments_OverrideForStore = await _settingService.SettingExistsAsync(paytrailPaymentSettings, x => x.AutoRefundUnusedPayments, storeScope);
                configurationModel.RefundEmailFallback_OverrideForStore = await _settingService.SettingExistsAsync(paytrailPaymentSettings, x => x.RefundEmailFallback, storeScope);
                configurationModel.AdditionalFee_OverrideForStore = await _settingService.SettingExistsAsync(paytrailPaymentSettings, x => x.AdditionalFee, storeScope);
                configurationModel.AdditionalFeePercentage_OverrideForStore = await _settingService.SettingExistsAsync(paytrailPaymentSettings, x => x.AdditionalFeePercentage, storeScope);
            }

            // Errors collected by the TestDataPlugin are each shown as a separate error
            // notification.
            if (_testDataPlugin.HasErrors())
            {
                foreach (var e in _testDataPlugin.GetErrors())
                    ErrorNotification(e, true);
            }

            // Shown after the collected errors, so the licence message appears after them in the
            // notification list.
            await ShowLicenseErrorAsync();

            if (paytrailPaymentSettings.TestMode)
                WarningNotification(await _localizationService.GetResourceAsync("MelveVo.Paytrail.Info.TestModeActive"), true);

            // A null success URL becomes an empty string, which fails the https test below and so
            // still triggers that warning.
            var callbackUrl = configurationModel.CallbackSuccessUrl ?? "";
            if (!callbackUrl.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
                WarningNotification(await _localizationService.GetResourceAsync("MelveVo.Paytrail.Info.CallbackNotHttps"), true);

            if (callbackUrl.Contains("localhost", StringComparison.OrdinalIgnoreCase) || callbackUrl.Contains("127.0.0.1", StringComparison.OrdinalIgnoreCase))
                WarningNotification(await _localizationService.GetResourceAsync("MelveVo.Paytrail.Info.CallbackLocal"), true);

            // Compared against PaytrailDefaults.Currency to warn when the store's primary currency
            // is not the one this gateway uses.
            var primaryCurrency = await _currencyService.GetCurrencyByIdAsync(_currencySettings.PrimaryStoreCurrencyId);

            // Warns only when the currency record exists and its trimmed code differs
            // case-insensitively; an unknown currency id gives no warning at all.
            if (primaryCurrency != null && !string.Equals((primaryCurrency.CurrencyCode ?? "").Trim(), PaytrailDefaults.Currency, StringComparison.OrdinalIgnoreCase))
            {
                WarningNotification(string.Format(
                    await _localizationService.GetResourceAsync("MelveVo.Paytrail.PrimaryCurrencyNotSupported"),
                    primaryCurrency.CurrencyCode), true);
            }

            return View(GetPluginViewPath("Configure"), configurationModel);
        }

        /// <summary>
        /// Chosen by the save button's form value. An invalid model is redrawn through the GET
        /// action, which rebuilds the model from the stored settings rather than from the submitted
        /// values.
        /// </summary>
        [HttpPost]
        [FormValueRequired("save")]
        [CheckPermission(StandardPermission.Configuration.MANAGE_PAYMENT_METHODS)]
        public async Task<IActionResult> Configure(ConfigurationModel model)
        {
            if (!ModelState.IsValid)
                return await Configure();

            // Save for the current active store scope (load/save must use the same scope).
            var storeScope = await _storeContext.GetActiveStoreScopeConfigurationAsync();
            var settings = await _settingService.LoadSettingAsync<PaytrailPaymentSettings>(storeScope);

            settings.TestMode = model.TestMode;
            // A negative merchant id is stored as 0, which the missing-credentials check below
            // treats as not set.
            settings.MerchantId = Math.Max(0, model.MerchantId);
            // The secret is never echoed back to the browser. A blank submitted value means
            // "keep the currently saved secret"; a non-blank value always replaces it.
            if (!string.IsNullOrWhiteSpace(model.SecretKey))
                settings.SecretKey = model.SecretKey.Trim();
            // An id that is not a defined CreateOrderMode keeps the currently stored mode instead
            // of casting an undefined enum value.
            settings.CreateOrderMode = Enum.IsDefined(typeof(CreateOrderMode), model.CreateOrderModeId)
                ? (CreateOrderMode)model.CreateOrderModeId : settings.CreateOrderMode;
            settings.SkipPaymentInfo = model.SkipPaymentInfo;
            settings.ShowProviders = model.ShowProviders;
            // The selection is rewritten only when the provider list was shown; otherwise the
            // stored EnabledProviders value is left as it was.
            if (model.ProviderListLoaded)
            {
                // Ids are trimmed, filtered with the same provider-id check used for the list and
                // de-duplicated ignoring case, so " a " and "A" collapse into the first one seen.
                // If no valid id remains, an empty string is stored, which the list builder treats
                // as nothing preselected.
                var ids = (model.SelectedProviderIds ?? new List<string>()).Select(id => (id ?? "").Trim())
                    .Where(PaytrailTextHelper.IsProviderId).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
                settings.EnabledProviders = ids.Any() ? string.Join(PaytrailDefaults.ProviderIdSeparator, ids) : "";
            }
            settings.RedirectionTip = (model.RedirectionTip ?? "").Trim();
            settings.SendItems = model.SendItems;
            settings.UseFinnishReference = model.UseFinnishReference;
            // Clamped into 0..MaxCallbackDelay; when clamping changed the submitted value, the
            // admin is told the value actually stored, e.g. -5 is saved and reported as 0.
            settings.CallbackDelay = Math.Clamp(model.CallbackDelay, 0, PaytrailDefaults.MaxCallbackDelay);
            if (settings.CallbackDelay != model.CallbackDelay)
                WarningNotification(string.Format(await _localizationService.GetResourceAsync("MelveVo.Paytrail.CallbackDelayCapped"), settings.CallbackDelay), true);
            settings.SupportMultiCurrency = model.SupportMultiCurrency;
            settings.AutoRefundUnusedPayments = model.AutoRefundUnusedPayments;
            settings.RefundEmailFallback = model.RefundEmailFallback;
            settings.AdditionalFee = model.AdditionalFee;
            settings.AdditionalFeePercentage = model.AdditionalFeePercentage;
            settings.showDebugInfo = model.showDebugInfo;
            // A null or empty serial number is stored as an empty string; any other value is
            // trimmed.
            settings.SerialNumber = string.IsNullOrEmpty(model.SerialNumber) ? "" : model.SerialNumber.Trim();

            // These two are always saved for store 0 whatever the scope, so debug output and the
            // serial number apply to every store. The false argument skips clearing the cache on
            // each save; the cache is cleared once after all saves.
            await _settingService.SaveSettingAsync(settings, x => x.showDebugInfo, 0, false);
            await _settingService.SaveSettingAsync(settings, x => x.SerialNumber, 0, false);
            // Each overridable setting is saved for the scope when its override box is ticked or
            // the scope is 0; for a specific store with the box cleared, that store's own value is
            // removed so it inherits the all-stores value.
            await _settingService.SaveSettingOverridablePerStoreAsync(settings, x => x.TestMode, model.TestMode_OverrideForStore, storeScope, false);
            await _settingService.SaveSettingOverridablePerStoreAsync(settings, x => x.MerchantId, model.MerchantId_OverrideForStore, storeScope, false);
            await _settingService.SaveSettingOverridablePerStoreAsync(settings, x => x.SecretKey, model.SecretKey_OverrideForStore, storeScope, false);
            await _settingService.SaveSettingOverridablePerStoreAsync(settings, x => x.CreateOrderMode, model.CreateOrderModeId_OverrideForStore, storeScope, false);
            await _settingService.SaveSettingOverridablePerStoreAsync(settings, x => x.SkipPaymentInfo, model.SkipPaymentInfo_OverrideForStore, storeScope, false);
            await _settingService.SaveSettingOverridablePerStoreAsync(settings, x => x.ShowProviders, model.ShowProviders_OverrideForStore, storeScope, false);
            await _settingService.SaveSettingOverridablePerStoreAsync(settings, x => x.EnabledProviders, model.EnabledProviders_OverrideForStore, storeScope, false);
            await _settingService.SaveSettingOverridablePerStoreAsync(settings, x => x.RedirectionTip, model.RedirectionTip_OverrideForStore, storeScope, false);
            await _settingService.SaveSettingOverridablePerStoreAsync(settings, x => x.SendItems, model.SendItems_OverrideForStore, storeScope, false);
            await _settingService.SaveSettingOverridablePerStoreAsync(settings, x => x.UseFinnishReference, model.UseFinnishReference_OverrideForStore, storeScope, false);
            await _settingService.SaveSettingOverridablePerStoreAsync(settings, x => x.CallbackDelay, model.CallbackDelay_OverrideForStore, storeScope, false);
            await _settingService.SaveSettingOverridablePerStoreAsync(settings, x => x.SupportMultiCurrency, model.SupportMultiCurrency_OverrideForStore, storeScope, false);
            await _settingService.SaveSettingOverridablePerStoreAsync(settings, x => x.AutoRefundUnusedPayments, model.AutoRefundUnusedPayments_OverrideForStore, storeScope, false);
            await _settingService.SaveSettingOverridablePerStoreAsync(settings, x => x.RefundEmailFallback, model.RefundEmailFallback_OverrideForStore, storeScope, false);
            await _settingService.SaveSettingOverridablePerStoreAsync(settings, x => x.AdditionalFee, model.AdditionalFee_OverrideForStore, storeScope, false);
            await _settingService.SaveSettingOverridablePerStoreAsync(settings, x => x.AdditionalFeePercentage, model.AdditionalFeePercentage_OverrideForStore, storeScope, false);

            // now clear settings cache
            await _settingService.ClearCacheAsync();

            // Make sure the redirection tip also exists as a store-independent setting.
            if (!await _settingService.SettingExistsAsync(settings, x => x.RedirectionTip, 0))
                await _settingService.SaveSettingAsync(settings, x => x.RedirectionTip, 0);
            // Dropped after the optional RedirectionTip save so that later reads, including the
            // Configure call at the end, do not use a stale settings dictionary.
            await _staticCacheManager.RemoveAsync(NopSettingsDefaults.SettingsAllAsDictionaryCacheKey);

            // Each language's tip is saved trimmed, with a null value stored as an empty string.
            foreach (var locale in model.Locales)
            {
                await _localizationService.SaveLocalizedSettingAsync(settings,
                    setting => setting.RedirectionTip,
                    locale.LanguageId,
                    (locale.RedirectionTip ?? "").Trim());
            }

            // Runs only after all settings and caches have been updated.
            await _testDataPlugin.RefreshRegisterAsync();
            // Live mode needs both a positive merchant id and a non-blank secret; test mode never
            // produces this warning.
            if (!settings.TestMode && (settings.MerchantId <= 0 || string.IsNullOrWhiteSpace(settings.SecretKey)))
                WarningNotification(await _localizationService.GetResourceAsync("MelveVo.Paytrail.WarnMissingCredentials"), true);

            // The constructor-time flag may still hold the old value, so the just-submitted flag
            // also enables this entry; the secret is masked before it is written.
            if (_showDebugInfo || model.showDebugInfo)
            {
                await _zendatraLogger.LogMessageAsync(
                    $"Paytrail saved values: StoreScope={storeScope}, TestMode={settings.TestMode}, MerchantId={settings.MerchantId}, " +
                    $"Secret={PaytrailTextHelper.Mask(settings.SecretKey)}, CreateOrderMode={settings.CreateOrderMode}, ShowProviders={settings.ShowProviders}, " +
                    $"EnabledProviders='{settings.EnabledProviders}', SendItems={settings.SendItems}, UseFinnishReference={settings.UseFinnishReference}, " +
                    $"CallbackDelay={settings.CallbackDelay}, AutoRefund={settings.AutoRefundUnusedPayments}, RefundEmail={settings.RefundEmailFallback}");
            }

            // notification
            SuccessNotification(await _localizationService.GetResourceAsync("MelveVo.Paytrail.ConfigSaveSuccessfully"), true);
            ModelState.Clear();  // Clear the model state so the model is rebuilt from the saved settings.
            // Rebuilds the page from the freshly saved settings, so the form shows stored values,
            // e.g. the clamped delay, rather than what was typed.
            return await Configure();
        }

        [CheckPermission(StandardPermission.Configuration.MANAGE_PAYMENT_METHODS)]
        public IActionResult ClearLogFile()
        {
            // The download action below reads the same file through the logger.
            _zendatraLogger.ClearLogFile();    // Clears the plugin log file
            // Every log and trial action returns to the configuration page in the admin area by
            // redirect rather than rendering a view.
            return RedirectToAction("Configure", "PaytrailPaymentSettings", new { area = "admin" });
        }

        [CheckPermission(StandardPermission.Configuration.MANAGE_PAYMENT_METHODS)]
        public async Task<IActionResult> GetLogFile()
        {
            // A null result falls back to the configuration page instead of an empty download;
            // otherwise the download uses the log file's own name.
            var fileBytes = await _zendatraLogger.ReadAllBytesAsync();   // Reads the contents of the plugin log file asynchronously
            if (fileBytes != null)
            {
                return File(fileBytes, "text/plain", Path.GetFileName(_zendatraLogger.GetLogFilePath()));    // Return the file for download
            }
            return RedirectToAction("Configure", "PaytrailPaymentSettings", new { area = "admin" });
        }

        /// <summary>
        /// Extends the trial period.
        /// </summary>
        [CheckPermission(StandardPermission.Configuration.MANAGE_PAYMENT_METHODS)]
        public async Task<IActionResult> ExtendTrial()
        {
            // On failure the debug text is logged only when debug output is on, and the collected
            // errors are shown; a failure with no recorded errors shows no message.
            var resp = await _testDataPlugin.RenewTrialPeriodAsync();
            if (!resp)
            {
                await LogAsync(_testDataPlugin.GetDebug());
                if (_testDataPlugin.HasErrors())
                {
                    foreach (var e in _testDataPlugin.GetErrors())
                        ErrorNotification(e, true);
                }
            }
            else
            {
                SuccessNotification("The trial period has been extended.", true);
            }
            return RedirectToAction("Configure", "PaytrailPaymentSettings", new { area = "admin" });
        }

        // Live form -> API round trip. Validates only the fields being tested (Merchant ID + Secret Key).
        // On success the working credentials are saved and the number of payment methods is reported.
        [HttpPost]
        [ActionName("Configure")]
        [FormValueRequired("testconnection")]
        [CheckPermission(StandardPermission.Configuration.MANAGE_PAYMENT_METHODS)]
        public async Task<IActionResult> TestConnection(ConfigurationModel model)
        {
            // Shares the Configure route but is chosen by the testconnection button. It ends by
            // rebuilding the page from stored settings, so form edits other than the tested
            // credentials are not kept.
            var storeScope = await _storeContext.GetActiveStoreScopeConfigurationAsync();
            var paytrailPaymentSettings = await _settingService.LoadSettingAsync<PaytrailPaymentSettings>(storeScope);

            // A blank secret means "use the value already saved" (the field is submitted blank
            // whenever the active store scope inherits from the default store).
            var secretKey = string.IsNullOrWhiteSpace(model.SecretKey) ? paytrailPaymentSettings.SecretKey : model.SecretKey;
            // In test mode a fresh settings object with only TestMode set is passed, so the
            // submitted merchant id and secret are ignored for the call; otherwise the submitted
            // id and the resolved secret are used. The result is nullable and the checks below
            // allow for null.
            PaytrailCredentials? paytrailApiCredentials = _paytrailManager.GetCredentials(model.TestMode ?
                new PaytrailPaymentSettings { TestMode = true } : new PaytrailPaymentSettings { MerchantId = model.MerchantId, SecretKey = secretKey });
            // True only when the built credentials have a non-blank secret and match the saved
            // merchant id and secret exactly, e.g. MerchantId 12345 matches Account "12345"; it
            // only selects which log line is written.
            var usingSavedSecret = paytrailApiCredentials != null
                && !string.IsNullOrWhiteSpace(paytrailApiCredentials.Secret)
                && paytrailApiCredentials.Account == paytrailPaymentSettings.MerchantId.ToString()
                && string.Equals(paytrailApiCredentials.Secret, paytrailPaymentSettings.SecretKey);

            await LogAsync(usingSavedSecret
                ? "Paytrail connection test: using the Secret Key already saved in the configuration."
                : $"Paytrail connection test: sending Merchant ID {paytrailApiCredentials?.Account} with the Secret Key entered in the form.");

            try
            {
                // Fetch the methods now; persist the working credentials only after the fetch succeeds
                // and only when they are the ones tested (test mode tests the test account).
                var providers = await _apiClient.GetProvidersAsync(paytrailApiCredentials, null);
                // In test mode nothing is saved, so the stored live credentials stay as they were.
                if (!model.TestMode)
                {
                    paytrailPaymentSettings.MerchantId = model.MerchantId;
                    paytrailPaymentSettings.SecretKey = secretKey;
                    // Saved straight to the active scope without the override logic, then the
                    // cache is cleared so the Configure call at the end reads the new values.
                    await _settingService.SaveSettingAsync(paytrailPaymentSettings, x => x.MerchantId, storeScope);
                    await _settingService.SaveSettingAsync(paytrailPaymentSettings, x => x.SecretKey, storeScope);
                    await _settingService.ClearCacheAsync();
                }

                // The number of returned providers fills placeholder {0} of the localised success
                // message, with a separate text for test mode.
                SuccessNotification(string.Format(
                    await _localizationService.GetResourceAsync(model.TestMode ? "MelveVo.Paytrail.Provider.TestSuccessTestMode" : "MelveVo.Paytrail.Provider.TestSuccess"),
                    providers.Count), true);
            }
            catch (PaytrailException ex)
            {
                // PaytrailException may carry an admin-facing message; without one a fixed English
                // text is shown. The logged copy is passed through PaytrailTextHelper.Squash
                // first.
                var message = ex.AdminMessage ?? "Credential not valid. The Merchant ID and Secret Key do not match to 'API accounts' data.";
                await LogAsync("Paytrail connection test failed: " + PaytrailTextHelper.Squash(message));
                ErrorNotification(message, true);
            }
            catch (Exception ex)
            {
                // Any other exception shows its own message after a fixed prefix, and nothing is
                // saved.
                await LogAsync("Paytrail connection test error: " + ex.Message);
                ErrorNotification("Credential error! Please check credential settings. " + ex.Message, true);
            }

            // Returns through the GET action so the page shows the notifications added above.
            return await Configure();
        }
        #endregion
    }
}
