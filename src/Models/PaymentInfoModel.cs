/*
 * Holds the view data for the Paytrail payment info step: the create-order mode, test and
 * redirection hints, terms-of-service options, warnings, and provider groups that each hold their
 * own providers. HasProviders combines the ShowProviders flag with the group lists to decide
 * whether any provider is available.
 */
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using Nop.Web.Framework.Models;
using MelveVo.Plugin.Payments.PaytrailPayment.Domain;

namespace MelveVo.Plugin.Payments.PaytrailPayment.Models
{
    public record PaymentInfoModel : BaseNopModel
    {
        #region Ctor

        /// <summary>
        /// Both lists start empty, so HasProviders can call Groups.Any safely unless a caller later
        /// sets Groups to null.
        /// </summary>
        public PaymentInfoModel()
        {
            Warnings = new List<string>();
            Groups = new List<PaytrailProviderGroupModel>();
        }

        #endregion

        #region Properties
        public CreateOrderMode CreateOrderMode { get; set; }
        public string RedirectionTip { get; set; }
        public bool TestMode { get; set; }
        public string StartPaymentUrl { get; set; }
        public bool ExternalCheckoutPlugin { get; set; }
        public bool ShowProviders { get; set; }
        public IList<PaytrailProviderGroupModel> Groups { get; set; }
        public string TermsHtml { get; set; }
        /// <summary>
        /// Read-only and returns PaytrailDefaults.ProviderFieldName on every access.
        /// </summary>
        public string ProviderFieldName => PaytrailDefaults.ProviderFieldName;
        /// <summary>
        /// True only when ShowProviders is set and at least one group holds a provider; for
        /// example, ShowProviders true with two empty groups gives false.
        /// </summary>
        public bool HasProviders => ShowProviders && Groups.Any(g => g.Providers.Count > 0);
        public bool TermsOfServiceRequired { get; set; }
        public bool TermsOfServicePopup { get; set; }
        public string TermsOfServiceUrl { get; set; }
        public string TermsOfServicePopupUrl { get; set; }
        public IList<string> Warnings { get; set; }

        #endregion
    }
}
