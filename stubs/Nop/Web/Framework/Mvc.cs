// Stand-in for nopCommerce (not its source): models, view component base, display names, permission marker and enum select lists (Nop.Web.Framework.*).
using System.ComponentModel;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Rendering;
using Nop.Core.Infrastructure;
using Nop.Services.Localization;

namespace Nop.Web.Framework.Models
{
    /// <summary>Base of the store's view models.</summary>
    public record BaseNopModel
    {
    }

    /// <summary>A model with per-language values.</summary>
    public interface ILocalizedModel<TLocalizedModel>
    {
        IList<TLocalizedModel> Locales { get; set; }
    }

    /// <summary>The values of a model for one language.</summary>
    public interface ILocalizedLocaleModel
    {
        int LanguageId { get; set; }
    }
}

namespace Nop.Web.Framework.Components
{
    /// <summary>Base of the store's view components.</summary>
    public abstract class NopViewComponent : ViewComponent
    {
        /// <summary>Renders the view with the model.</summary>
        protected Task<IViewComponentResult> ViewAsync<TModel>(string viewName, TModel model)
        {
            return Task.FromResult<IViewComponentResult>(View(viewName, model));
        }
    }
}

namespace Nop.Web.Framework.Mvc.ModelBinding
{
    /// <summary>Display name of a model property: the text of the locale resource (the key when none).</summary>
    [AttributeUsage(AttributeTargets.Property | AttributeTargets.Field | AttributeTargets.Class | AttributeTargets.Method | AttributeTargets.Parameter)]
    public class NopResourceDisplayNameAttribute : DisplayNameAttribute
    {
        public NopResourceDisplayNameAttribute(string resourceKey) : base(resourceKey)
        {
            ResourceKey = resourceKey;
        }

        /// <summary>The locale resource key.</summary>
        public string ResourceKey { get; }

        public override string DisplayName
        {
            get
            {
                try
                {
                    var text = EngineContext.Current.Resolve<ILocalizationService>().GetResourceAsync(ResourceKey).GetAwaiter().GetResult();
                    return string.IsNullOrEmpty(text) ? ResourceKey : text;
                }
                catch (InvalidOperationException)
                {
                    // no host services (e.g. outside a running store)
                    return ResourceKey;
                }
            }
        }
    }
}

namespace Nop.Web.Framework.Mvc.Filters
{
    /// <summary>Marks an action with the permission it needs (sign-in is not rebuilt here: it does not block).</summary>
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Method, AllowMultiple = true)]
    public class CheckPermissionAttribute : Attribute
    {
        public CheckPermissionAttribute(params string[] permissions)
        {
            Permissions = permissions ?? Array.Empty<string>();
        }

        /// <summary>The permission system names.</summary>
        public string[] Permissions { get; }
    }
}

namespace Nop.Web.Framework
{
    /// <summary>Select lists of enum values.</summary>
    public static class EnumSelectListExtensions
    {
        /// <summary>The enum's values (value = number, text = the localized name) with the current one selected.</summary>
        public static async Task<SelectList> ToSelectListAsync<TEnum>(this TEnum enumObj, bool markCurrentAsSelected = true,
            int[] valuesToExclude = null, bool useLocalization = true) where TEnum : struct, Enum
        {
            ILocalizationService localizationService = null;
            if (useLocalization)
            {
                try
                {
                    localizationService = EngineContext.Current.Resolve<ILocalizationService>();
                }
                catch (InvalidOperationException)
                {
                    localizationService = null;
                }
            }

            var items = new List<SelectListItem>();
            foreach (var value in Enum.GetValues<TEnum>())
            {
                var number = Convert.ToInt32(value);
                if (valuesToExclude != null && valuesToExclude.Contains(number))
                    continue;

                var text = localizationService != null ? await localizationService.GetLocalizedEnumAsync(value) : value.ToString();
                items.Add(new SelectListItem { Value = number.ToString(), Text = text });
            }

            return new SelectList(items, nameof(SelectListItem.Value), nameof(SelectListItem.Text),
                markCurrentAsSelected ? Convert.ToInt32(enumObj).ToString() : null);
        }
    }
}
