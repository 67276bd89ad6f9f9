/*
 * Describes one payment provider by Id and Name, with a list of image URLs. Instances sit in a
 * PaytrailProviderGroupModel's Providers list.
 */
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using Nop.Web.Framework.Models;

namespace MelveVo.Plugin.Payments.PaytrailPayment.Models
{
    public record PaytrailProviderModel : BaseNopModel
    {
        #region Ctor

        /// <summary>
        /// ImageUrls starts as an empty list, so a provider with no images needs no null check.
        /// </summary>
        public PaytrailProviderModel()
        {
            ImageUrls = new List<string>();
        }

        #endregion

        #region Properties
        public string Id { get; set; }
        public string Name { get; set; }
        public IList<string> ImageUrls { get; set; }

        #endregion
    }
}
