// Stand-in for nopCommerce (not its source): the admin controller base and system warnings (Nop.Web.Areas.Admin.*).
using Microsoft.AspNetCore.Mvc;
using Nop.Web.Framework.Controllers;
using Nop.Web.Framework.Models;

namespace Nop.Web.Areas.Admin.Controllers
{
    /// <summary>Base of admin controllers: they live in the Admin area.</summary>
    [Area("Admin")]
    public abstract class BaseAdminController : BaseController
    {
    }
}

namespace Nop.Web.Areas.Admin.Models.Common
{
    /// <summary>How serious a system warning is.</summary>
    public enum SystemWarningLevel
    {
        Pass,
        Warning,
        Fail,
        CopyrightRemovalKey
    }

    /// <summary>One line of the admin's system warnings page.</summary>
    public record SystemWarningModel : BaseNopModel
    {
        public SystemWarningLevel Level { get; set; }

        public string Text { get; set; }

        /// <summary>Whether the text is shown as HTML.</summary>
        public bool DontEncode { get; set; }
    }

    /// <summary>Published when the system warnings page is built; consumers add to the list.</summary>
    public class SystemWarningCreatedEvent
    {
        public SystemWarningCreatedEvent(IList<SystemWarningModel> systemWarnings)
        {
            SystemWarnings = systemWarnings ?? new List<SystemWarningModel>();
        }

        public IList<SystemWarningModel> SystemWarnings { get; }
    }
}
