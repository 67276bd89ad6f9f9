/*
 * Builds the model for the Paytrail payment-info panel at checkout and renders it through a
 * resolved view path. InvokeAsync loads per-store settings and sets the redirection tip. It then
 * runs a chain of early exits (license state, missing credentials, unsupported currency); each one
 * adds a warning and renders at once. The cart is loaded only when orders are created after
 * payment or providers are shown. PopulateProviderModelAsync converts the cart total to the charge
 * currency and asks Paytrail for grouped providers, and diagnostic output goes through
 * LogMessageAsync only when showDebugInfo is on.
 */
using MelveVo.Plugin.Payments.PaytrailPayment.Domain;
using MelveVo.Plugin.Payments.PaytrailPayment.Domain.Api;
using MelveVo.Plugin.Payments.PaytrailPayment.Helpers;
using MelveVo.Plugin.Payments.PaytrailPayment.Models;
using MelveVo.Plugin.Payments.PaytrailPayment.Services;
using Microsoft.AspNetCore.Mvc;
using Nop.Core;
using Nop.Core.Domain.Common;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Localization;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Stores;
using Nop.Services.Directory;
using Nop.Services.Helpers;
using Nop.Services.Localization;
using Nop.Services.Logging;
using Nop.Services.Orders;
using Nop.Web.Framework.Components;
using Nop.Web.Framework.Mvc.Routing;
using System.Net;
using System.Text.RegularExpressions;

namespace MelveVo.Plugin.Payments.PaytrailPayment.Components
{
    /// <summary>
    /// Represents the view component for the Paytrail Payment plugin information
    /// </summary>
    [ViewComponent(Name = "PaytrailPayment")]
    public class PaytrailPaymentViewComponent : NopViewComponent
    {
        #region Fields

        private readonly ICurrencyService _currencyService;
        private readonly ILocalizationService _localizationService;
        private readonly IOrderTotalCalculationService _orderTotalCalculationService;
        private readonly IPaytrailPaymentManager _paytrailPaymentManager;
        private readonly IShoppingCartService _shoppingCartService;
        private readonly IWebHelper _webHelper;
        private readonly IWorkContext _workContext;
        private readonly CommonSettings _commonSettings;
        private readonly OrderSettings _orderSettings;
        private readonly IStoreContext _storeContext;
        private readonly INopUrlHelper _nopUrlHelper;
        private readonly ILogger _logger;

        private readonly TestDataPlugin _licenseValidator;
        /// <summary>
        /// Copied once from the injected PaytrailPaymentSettings, not from the per-store settings
        /// that InvokeAsync loads.
        /// </summary>
        private readonly bool _zendatraLoggingEnabled;
        private readonly ZENDATRALogger _zendatraLogger;

        #endregion

        #region Ctor

        public PaytrailPaymentViewComponent(IPaytrailPaymentManager paytrailPaymentManager,
            ICurrencyService currencyService,
            IOrderTotalCalculationService orderTotalCalculationService,
            IShoppingCartService shoppingCartService,
            ILocalizationService localizationService,
            INopUrlHelper nopUrlHelper,
            IWorkContext workContext,
            IStoreContext storeContext,
            IWebHelper webHelper,
            ILogger logger,
            CommonSettings commonSettings,
            OrderSettings orderSettings,
            PaytrailPaymentSettings paytrailPaymentSettings,
            TestDataPlugin licenseValidator,
            ZENDATRALogger zendatraLogger)
        {
            _paytrailPaymentManager = paytrailPaymentManager;
            _currencyService = currencyService;
            _orderTotalCalculationService = orderTotalCalculationService;
            _shoppingCartService = shoppingCartService;
            _localizationService = localizationService;
            _nopUrlHelper = nopUrlHelper;
            _workContext = workContext;
            _storeContext = storeContext;
            _webHelper = webHelper;
            _logger = logger;
            _commonSettings = commonSettings;
            _orderSettings = orderSettings;

            _licenseValidator = licenseValidator;
            _zendatraLoggingEnabled = paytrailPaymentSettings.showDebugInfo;
            _zendatraLogger = zendatraLogger;
        }

        #endregion

        #region Methods

        /// <summary>
        /// Invoke the component
        /// </summary>
        /// <returns>
        /// A task that represents the asynchronous operation
        /// The task result contains the view component result
        /// </returns>
        public async Task<IViewComponentResult> InvokeAsync()
        {
            var store = await _storeContext.GetCurrentStoreAsync();
            // Every check below reads this per-store instance, so values configured for the
            // current store apply.
            var settings = await _paytrailPaymentManager.LoadSettingsAsync(store.Id);

            var model = new PaymentInfoModel
            {
                CreateOrderMode = settings.CreateOrderMode,
                ShowProviders = settings.ShowProviders,
                TestMode = settings.TestMode
            };

            // The tip is set before any early return, so panels that show only warnings still
            // carry it.
            model.RedirectionTip = await BuildTipHtmlAsync(settings, store.Id);

            var viewPath = await ResolveViewPathHelper.GetViewPathAsync(
                PaytrailDefaults.PaymentInfoViewComponentName);

            LicenseStatus licenseStatus;
            try
            {
                licenseStatus = await _licenseValidator.GetLicenseStatusAsync();
            }
            catch (Exception ex)
            {
                try { await _logger.ErrorAsync(ex.Message, ex); } catch { }
                licenseStatus = LicenseStatus.Registered;
            }

            // The license check runs first: an Expired or TrialExpired status shows the license
            // message and skips the credential, currency and cart checks.
            if (licenseStatus == LicenseStatus.Expired ||
                licenseStatus == LicenseStatus.TrialExpired)
            {
                model.Warnings.Add(await _licenseValidator.GetMessageAboutLicenceAsync());
                return await ViewAsync(viewPath, model);
            }

            // Without credentials no Paytrail call is made; the panel shows only this warning.
            if (!_paytrailPaymentManager.HasCredentials(settings))
            {
                model.Warnings.Add(await _localizationService.GetResourceAsync(
                    "Plugins.MelveVo.Payments.PaytrailPayment.CredentialsMissing"));
                return await ViewAsync(viewPath, model);
            }

            var workingCurrency = await _workContext.GetWorkingCurrencyAsync();
            // A null charge currency means the working currency cannot be charged.
            if ((await _paytrailPaymentManager.GetChargeCurrencyAsync(settings, workingCurrency)) is null)
            {
                var format = await _localizationService.GetResourceAsync(
                    "Plugins.MelveVo.Payments.PaytrailPayment.UnsupportedCurrency");
                // The resource is a format string that receives the currency code as its first
                // argument; a null working currency formats as an empty code.
                model.Warnings.Add(string.Format(format, workingCurrency?.CurrencyCode));
                return await ViewAsync(viewPath, model);
            }

            var afterPayment = settings.CreateOrderMode == CreateOrderMode.AfterPayment;
            // Outside AfterPayment mode, with providers hidden, the view needs nothing more, so
            // the cart is never loaded.
            if (!afterPayment && !settings.ShowProviders)
                return await ViewAsync(viewPath, model);

            var customer = await _workContext.GetCurrentCustomerAsync();
            var cart = await _shoppingCartService.GetShoppingCartAsync(customer,
                ShoppingCartType.ShoppingCart, store.Id);

            // Cart warnings are checked only in AfterPayment mode, the only mode where the panel
            // also gets a start-payment URL. Any warning stops rendering before totals and
            // providers are computed.
            if (afterPayment)
            {
                foreach (var warning in await _paytrailPaymentManager.GetCartWarningsAsync(cart, customer, store, settings))
                    model.Warnings.Add(warning);

                if (model.Warnings.Any())
                    return await ViewAsync(viewPath, model);
            }

            // An empty cart yields a null total without calling the calculation service; the
            // calculated shoppingCartTotal can itself be null.
            var orderTotal = cart.Any()
                ? (await _orderTotalCalculationService.GetShoppingCartTotalAsync(cart)).shoppingCartTotal
                : null;

            // Providers are fetched only for a positive total, so a total of 0 renders without
            // provider selection.
            if (settings.ShowProviders && orderTotal.HasValue && orderTotal.Value > decimal.Zero)
                await PopulateProviderModelAsync(model, settings, orderTotal.Value);

            if (afterPayment)
            {
                // Passing the request protocol makes RouteUrl return an absolute URL rather than a
                // relative path.
                model.StartPaymentUrl = Url.RouteUrl(PaytrailDefaults.StartPaymentRoute, null,
                    _webHelper.GetCurrentRequestProtocol());
                model.TermsOfServiceRequired = _orderSettings.TermsOfServiceOnOrderConfirmPage;
                // Terms fields are filled only when the store requires accepting terms on the
                // confirm page.
                if (model.TermsOfServiceRequired)
                {
                    model.TermsOfServicePopup = _commonSettings.PopupForTermsOfServiceLinks;
                    model.TermsOfServiceUrl = await _nopUrlHelper.RouteTopicUrlAsync(
                        PaytrailDefaults.TermsOfServiceTopicSystemName);
                    model.TermsOfServicePopupUrl = Url.RouteUrl(PaytrailDefaults.TopicPopupRoute,
                        new { SystemName = PaytrailDefaults.TermsOfServiceTopicSystemName });
                }
            }

            var routeValue = "";
            try
            {
                // A missing key or a non-string value yields an empty string; the catch keeps any
                // other lookup failure from breaking rendering.
                routeValue = (RouteData.Values[PaytrailDefaults.RouteNameRouteValueKey] as string) ?? "";
            }
            catch
            {   
                routeValue = "";
            }

            // Any route name other than the one-page-checkout route, including an empty one, sets
            // ExternalCheckoutPlugin; case is ignored.
            if (!routeValue.Equals(PaytrailDefaults.OpcRouteName, StringComparison.InvariantCultureIgnoreCase))
            {
                model.ExternalCheckoutPlugin = true;
            }

            // One summary line covers the route, mode, URL, total, and group and provider counts,
            // so a rendered panel can be traced.
            if (_zendatraLoggingEnabled)
            {
                await LogMessageAsync(
                    $"PaytrailViewComponent: route={routeValue}, createOrder={settings.CreateOrderMode}, " +
                    $"startPaymentUrl={model.StartPaymentUrl}, total={orderTotal}, groups={model.Groups.Count}, providers={model.Groups.Sum(g => g.Providers.Count)}, " +
                    $"terms={model.TermsOfServiceRequired}, test={settings.TestMode}");
            }

            return await ViewAsync(viewPath, model);
        }

        /// <summary>
        /// The redirection tip: the configured "About redirection" message (localized)
        /// when present, a generic notice from the resources otherwise.
        /// </summary>
        private async Task<string> BuildTipHtmlAsync(PaytrailPaymentSettings settings, int storeId)
        {
            // A null working language passes language id 0 to the localized-setting lookup.
            var language = await _workContext.GetWorkingLanguageAsync();
            var tip = await _localizationService.GetLocalizedSettingAsync(
                settings, s => s.RedirectionTip, language?.Id ?? 0, storeId);

            // The configured tip is returned as stored, without encoding.
            if (!string.IsNullOrWhiteSpace(tip))
                return tip;

            tip = await _localizationService.GetResourceAsync(
                "Plugins.MelveVo.Payments.PaytrailPayment.RedirectionTip");

            // The resource fallback is HTML-encoded and wrapped, e.g. "Redirecting" becomes
            // "<p>Redirecting</p>"; a blank resource gives an empty string.
            return string.IsNullOrWhiteSpace(tip)
                ? string.Empty
                : $"<p>{WebUtility.HtmlEncode(tip)}</p>";
        }

        /// <summary>
        /// Fetches the grouped payment providers from Paytrail and fills the model:
        /// provider groups and the merchant terms markup. Provider-fetch failures are
        /// logged and the checkout simply renders without the provider selection.
        /// </summary>
        private async Task PopulateProviderModelAsync(PaymentInfoModel model, PaytrailPaymentSettings settings, decimal orderTotal)
        {
            try
            {
                var workingCurrency = await _workContext.GetWorkingCurrencyAsync();
                // The charge currency is resolved again here; null returns and leaves the model
                // untouched.
                var chargeCurrency = await _paytrailPaymentManager.GetChargeCurrencyAsync(settings, workingCurrency);
                if (chargeCurrency is null)
                    return;

                // The order total is in the primary store currency and is converted into the
                // charge currency.
                var convertedTotal = await _currencyService.ConvertFromPrimaryStoreCurrencyAsync(orderTotal, chargeCurrency);
                // Rounding is to two decimals away from zero, e.g. 12.345 becomes 12.35, before
                // PaytrailAmount.ToMinor produces the amount sent to Paytrail.
                var amount = PaytrailAmount.ToMinor(Math.Round(convertedTotal, 2, MidpointRounding.AwayFromZero));

                var language = await _workContext.GetWorkingLanguageAsync();

                // The working language culture is mapped for Paytrail; a null language passes a
                // null culture to Map.
                var providers = await _paytrailPaymentManager.GetCheckoutProvidersAsync(settings, amount,
                    PaytrailLanguageHelper.Map(language?.LanguageCulture));

                var groups = providers.Groups ?? new List<PaytrailGroupData>();
                // Each provider is paired with its group's Id, falling back to the provider's own
                // Group when the group Id is null.
                var pairs = groups
                    .SelectMany(g => (g.Providers ?? new List<PaytrailProvider>())
                        .Select(p => (group: g.Id ?? p.Group, provider: p)))
                    .ToList();
                // If the grouped response yields no providers, the flat Providers list is used
                // with each provider's own Group.
                if (!pairs.Any())
                {
                    pairs = (providers.Providers ?? new List<PaytrailProvider>())
                        .Select(p => (group: p.Group, provider: p))
                        .ToList();
                }

                // Group ids are trimmed, lower-cased, de-duplicated (null becomes ""), then
                // ordered by PaytrailCodes.GetGroupOrder.
                var groupIds = pairs
                    .Select(p => (p.group ?? "").Trim().ToLowerInvariant())
                    .Distinct()
                    .OrderBy(id => PaytrailCodes.GetGroupOrder(id));

                foreach (var groupId in groupIds)
                {
                    // Group data is matched ignoring case and is null when the pairs came from the
                    // flat list or no group has that id.
                    var data = groups
                        .FirstOrDefault(g => string.Equals(g.Id, groupId, StringComparison.OrdinalIgnoreCase));

                    // The name from Paytrail wins when not blank. Otherwise the resource key uses
                    // the group id, or "Other" when GetGroupOrder places the id at or past the
                    // length of PaytrailDefaults.GroupOrder.
                    var groupModel = new PaytrailProviderGroupModel
                    {
                        Id = groupId,
                        Name = !string.IsNullOrWhiteSpace(data?.Name)
                            ? data.Name
                            : await _localizationService.GetResourceAsync(
                                $"Plugins.MelveVo.Payments.PaytrailPayment.Group.{(PaytrailCodes.GetGroupOrder(groupId) >= PaytrailDefaults.GroupOrder.Length ? "Other" : groupId)}")
                    };

                    // A provider is kept only if its trimmed group matches ignoring case, its id
                    // passes IsProviderId, and it is enabled in settings. Entries sharing an id
                    // (ignoring case) are merged into one model entry.
                    var forGroup = pairs
                        .Where(p => string.Equals((p.group ?? "").Trim(), groupId, StringComparison.OrdinalIgnoreCase)
                            && PaytrailTextHelper.IsProviderId(p.provider?.Id)
                            && _paytrailPaymentManager.IsProviderEnabled(settings, p.provider.Id))
                        .Select(p => p.provider)
                        .GroupBy(p => p.Id, StringComparer.OrdinalIgnoreCase);

                    foreach (var providerGroup in forGroup)
                    {
                        groupModel.Providers.Add(new PaytrailProviderModel
                        {
                            Id = providerGroup.Key,
                            Name = string.Join(", ", providerGroup.Select(p => (p.Name ?? "").Trim()).Where(n => n.Length > 0).Distinct(StringComparer.OrdinalIgnoreCase)),
                            // Prefer the SVG logo, fall back to the icon.
                            ImageUrls = providerGroup.Select(p => string.IsNullOrWhiteSpace(p.Svg) ? p.Icon : p.Svg)
                                .Where(u => !string.IsNullOrWhiteSpace(u))
                                .Distinct(StringComparer.OrdinalIgnoreCase)
                                .ToList()
                        });
                    }

                    // Groups left with no enabled providers are not shown.
                    if (groupModel.Providers.Any())
                        model.Groups.Add(groupModel);
                }

                // Terms are set only after all groups succeed; on a failure, groups already added
                // stay in the model and TermsHtml keeps its previous value.
                model.TermsHtml = providers.Terms;
            }
            catch (Exception ex)
            {
                // Any failure, including the Paytrail request, is logged here instead of thrown,
                // so checkout still renders.
                await _logger.ErrorAsync("Paytrail: failed to get payment providers: " + ex.Message, ex);
            }
        }

        /// <summary>
        /// Writes a diagnostic message through the plugin logger.
        /// Only called when the debug setting is on.
        /// </summary>
        private async Task LogMessageAsync(string message)
        {
            // The flag is checked again here, and a null logger is skipped.
            if (_zendatraLoggingEnabled && _zendatraLogger != null)
                await _zendatraLogger.LogMessageAsync(message);
        }

        #endregion
    }
}
