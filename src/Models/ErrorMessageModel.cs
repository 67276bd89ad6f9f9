/*
 * Carries the data for an error view: a list of warning texts plus the URL and text for a link
 * back.
 */
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using Nop.Web.Framework.Models;

namespace MelveVo.Plugin.Payments.PaytrailPayment.Models
{
    public record ErrorMessageModel : BaseNopModel
    {
        #region Ctor

        /// <summary>
        /// Warnings starts as an empty list, so callers can add to it without first creating one.
        /// </summary>
        public ErrorMessageModel()
        {
            Warnings = new List<string>();
        }

        #endregion

        #region Properties
        public IList<string> Warnings { get; set; }

        public string ReturnUrl { get; set; }

        public string ReturnText { get; set; }

        #endregion
    }
}
