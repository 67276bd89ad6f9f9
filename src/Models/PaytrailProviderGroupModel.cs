/*
 * Groups payment providers under an Id and Name. PaymentInfoModel.HasProviders checks each group's
 * Providers list to see whether it holds any entry.
 */
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using Nop.Web.Framework.Models;

namespace MelveVo.Plugin.Payments.PaytrailPayment.Models
{
    public record PaytrailProviderGroupModel : BaseNopModel
    {
        #region Ctor

        /// <summary>
        /// Providers starts empty, so a group that gets no providers counts as empty in
        /// HasProviders instead of failing on null.
        /// </summary>
        public PaytrailProviderGroupModel()
        {
            Providers = new List<PaytrailProviderModel>();
        }

        #endregion

        #region Properties
        public string Id { get; set; }
        public string Name { get; set; }
        public IList<PaytrailProviderModel> Providers { get; set; }

        #endregion
    }
}
