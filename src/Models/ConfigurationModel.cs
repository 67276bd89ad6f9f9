/*
 * Holds the values an admin settings form shows and posts back for this payment plugin. Most
 * settings pair a value property with an _OverrideForStore flag, which works with
 * ActiveStoreScopeConfiguration to mark values set for one store; a few settings have no such
 * flag. The constructor fills the list properties so views and binding start from empty lists
 * rather than null. Two nested types describe one selectable provider entry and one per-language
 * redirection tip, the latter reached through Locales.
 */
using Microsoft.AspNetCore.Mvc.Rendering;
using Nop.Web.Framework.Models;
using Nop.Web.Framework.Mvc.ModelBinding;

namespace MelveVo.Plugin.Payments.PaytrailPayment.Models;

public record ConfigurationModel : BaseNopModel, ILocalizedModel<ConfigurationModel.ConfigurationLocalizedModel>
{
    /// <summary>
    /// Only Locales, AvailableProviders and SelectedProviderIds are created here;
    /// CreateOrderModeValues stays null until something assigns it before the view renders.
    /// </summary>
    public ConfigurationModel()
    {
        Locales = new List<ConfigurationLocalizedModel>();
        AvailableProviders = new List<ProviderListModel>();
        SelectedProviderIds = new List<string>();
    }

    /// <summary>
    /// Identifies the store whose settings are being edited; each _OverrideForStore flag below says
    /// whether its value is saved for that store.
    /// </summary>
    public int ActiveStoreScopeConfiguration { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Payments.PaytrailPayment.TestMode")]
    public bool TestMode { get; set; }
    public bool TestMode_OverrideForStore { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Payments.PaytrailPayment.MerchantId")]
    public int MerchantId { get; set; }
    public bool MerchantId_OverrideForStore { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Payments.PaytrailPayment.SecretKey")]
    public string? SecretKey { get; set; }
    public bool SecretKey_OverrideForStore { get; set; }
    /// <summary>
    /// A separate string from SecretKey, so setting one leaves the other unchanged; it has no label
    /// attribute or override flag.
    /// </summary>
    public string? SecretKeyMasked { get; set; }

    /// <summary>
    /// ApiMode and ApiModeIsTest carry no label attribute or override flag, so they are not
    /// per-store settings in this model.
    /// </summary>
    public string? ApiMode { get; set; }
    public bool ApiModeIsTest { get; set; }

    /// <summary>
    /// The success URL uses the CallbackUrl label; the cancel URL below has no label of its own.
    /// </summary>
    [NopResourceDisplayName("Admin.MelveVo.Plugin.Payments.PaytrailPayment.CallbackUrl")]
    public string? CallbackSuccessUrl { get; set; }

    public string? CallbackCancelUrl { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Payments.PaytrailPayment.RefundCallbackUrl")]
    public string? RefundCallbackUrl { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Payments.PaytrailPayment.CreateOrderMode")]
    public int CreateOrderModeId { get; set; }
    public bool CreateOrderModeId_OverrideForStore { get; set; }
    /// <summary>
    /// Options for the CreateOrderModeId dropdown, which binds the chosen option as an int.
    /// </summary>
    public SelectList CreateOrderModeValues { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Payments.PaytrailPayment.SkipPaymentInfo")]
    public bool SkipPaymentInfo { get; set; }
    public bool SkipPaymentInfo_OverrideForStore { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Payments.PaytrailPayment.ShowProviders")]
    public bool ShowProviders { get; set; }
    public bool ShowProviders_OverrideForStore { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Payments.PaytrailPayment.EnabledProviders")]
    public IList<string> SelectedProviderIds { get; set; }
    public bool EnabledProviders_OverrideForStore { get; set; }
    /// <summary>
    /// ProviderListLoaded and ProviderListError sit beside this list to report the outcome of
    /// filling it, so an empty list alone does not tell whether loading failed.
    /// </summary>
    public IList<ProviderListModel> AvailableProviders { get; set; }
    public bool ProviderListLoaded { get; set; }
    public string? ProviderListError { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Payments.PaytrailPayment.RedirectionTip")]
    public string? RedirectionTip { get; set; }
    public bool RedirectionTip_OverrideForStore { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Payments.PaytrailPayment.SendItems")]
    public bool SendItems { get; set; }
    public bool SendItems_OverrideForStore { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Payments.PaytrailPayment.UseFinnishReference")]
    public bool UseFinnishReference { get; set; }
    public bool UseFinnishReference_OverrideForStore { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Payments.PaytrailPayment.CallbackDelay")]
    public int CallbackDelay { get; set; }
    public bool CallbackDelay_OverrideForStore { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Payments.PaytrailPayment.SupportMultiCurrency")]
    public bool SupportMultiCurrency { get; set; }
    public bool SupportMultiCurrency_OverrideForStore { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Payments.PaytrailPayment.AutoRefundUnusedPayments")]
    public bool AutoRefundUnusedPayments { get; set; }
    public bool AutoRefundUnusedPayments_OverrideForStore { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Payments.PaytrailPayment.RefundEmailFallback")]
    public bool RefundEmailFallback { get; set; }
    public bool RefundEmailFallback_OverrideForStore { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Payments.PaytrailPayment.AdditionalFee")]
    public decimal AdditionalFee { get; set; }
    public bool AdditionalFee_OverrideForStore { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Payments.PaytrailPayment.AdditionalFeePercentage")]
    public bool AdditionalFeePercentage { get; set; }
    public bool AdditionalFeePercentage_OverrideForStore { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Payments.PaytrailPayment.showDebugInfo")]
    public bool showDebugInfo { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Payments.PaytrailPayment.StoreUrl")]
    public string? StoreUrl { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Payments.PaytrailPayment.SerialNumber")]
    public string? SerialNumber { get; set; }
    public LicenseStatus LicenseStatus { get; set; }
    /// <summary>
    /// Held as a string, so no date parsing happens during model binding.
    /// </summary>
    public string? TrialPeriodEnd { get; set; }

    /// <summary>
    /// One entry per language, each holding that language's RedirectionTip.
    /// </summary>
    public IList<ConfigurationLocalizedModel> Locales { get; set; }

    public class ProviderListModel
    {
        public ProviderListModel()
        {
            // Starts empty so a provider with no images still has a list to enumerate.
            ImageUrls = new List<string>();
        }

        public string Id { get; set; }
        public string Name { get; set; }
        public IList<string> ImageUrls { get; set; }
        public string Group { get; set; }
        public string GroupName { get; set; }
        /// <summary>
        /// Marks whether this provider is among the chosen ones.
        /// </summary>
        public bool Selected { get; set; }
    }

    public class ConfigurationLocalizedModel : ILocalizedLocaleModel
    {
        /// <summary>
        /// Ties this entry to a language; RedirectionTip below shares its label key with the
        /// top-level RedirectionTip.
        /// </summary>
        public int LanguageId { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Payments.PaytrailPayment.RedirectionTip")]
        public string? RedirectionTip { get; set; }
    }
}
