// Stand-in for nopCommerce (not its source): base controllers and the form button action selector (Nop.Web.Framework.Controllers).
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Abstractions;
using Microsoft.AspNetCore.Mvc.ActionConstraints;
using Microsoft.AspNetCore.Routing;
using Nop.Services.Localization;
using Nop.Web.Framework.Models;

namespace Nop.Web.Framework.Controllers;

/// <summary>Base of the store's controllers.</summary>
public abstract class BaseController : Controller
{
    /// <summary>A JSON answer { error = message }.</summary>
    protected JsonResult ErrorJson(string error)
    {
        return Json(new { error });
    }

    /// <summary>Adds one locale model per language (hidden ones too), each set up by the callback.</summary>
    protected virtual async Task AddLocalesAsync<TLocalizedModelLocal>(ILanguageService languageService,
        IList<TLocalizedModelLocal> locales, Func<TLocalizedModelLocal, int, Task> configure)
        where TLocalizedModelLocal : ILocalizedLocaleModel, new()
    {
        ArgumentNullException.ThrowIfNull(locales);

        foreach (var language in await languageService.GetAllLanguagesAsync(showHidden: true))
        {
            var locale = new TLocalizedModelLocal { LanguageId = language.Id };
            if (configure != null)
                await configure(locale, locale.LanguageId);

            locales.Add(locale);
        }
    }
}

/// <summary>Base of a plugin's controllers.</summary>
public abstract class BasePluginController : BaseController
{
}

/// <summary>Base of a payment plugin's public controllers.</summary>
public abstract class BasePaymentController : BasePluginController
{
}

/// <summary>
/// Selects the action only when the POSTed form holds a field with one of the names (the submit
/// button pressed), so one form can post to different actions.
/// </summary>
[AttributeUsage(AttributeTargets.Method, AllowMultiple = false)]
public class FormValueRequiredAttribute : ActionMethodSelectorAttribute
{
    private readonly string[] _submitButtonNames;

    public FormValueRequiredAttribute(params string[] submitButtonNames)
    {
        _submitButtonNames = submitButtonNames ?? Array.Empty<string>();
    }

    public override bool IsValidForRequest(RouteContext routeContext, ActionDescriptor action)
    {
        var request = routeContext.HttpContext.Request;
        if (!HttpMethods.IsPost(request.Method) || !request.HasFormContentType)
            return false;

        var form = request.Form;
        return _submitButtonNames.Any(name => !string.IsNullOrEmpty(name) && form.ContainsKey(name));
    }
}
