/*
 * Resolves a view name to a theme-aware file path and caches the result for each theme and file.
 * GetViewPathAsync adds the .cshtml extension when it is missing. GetThemesPathAsync then checks
 * four locations in order and keeps the first one that exists.
 */
using Nop.Core.Caching;
using Nop.Core.Infrastructure;
using Nop.Services.Themes;
using MelveVo.Plugin.Payments.PaytrailPayment.Infrastructure.Cache;

namespace MelveVo.Plugin.Payments.PaytrailPayment.Helpers
{
    public class ResolveViewPathHelper
    {
        public static async Task<string> GetViewPathAsync(string viewname)
        {
            // The check ignores case, so "Info.CSHTML" is left as it is and "Info" becomes
            // "Info.cshtml".
            if (!viewname.EndsWith(".cshtml", StringComparison.InvariantCultureIgnoreCase))
                viewname = viewname + ".cshtml";
            return await GetThemesPathAsync(viewname);
        }

        public static async Task<string> GetThemesPathAsync(string file)
        {
            var currentThemeName = await EngineContext.Current.Resolve<IThemeContext>()
                .GetWorkingThemeNameAsync();

            // The cache key combines the theme name and the file, so each theme gets its own
            // entry. A path found once is reused for as long as the entry lasts, even if files are
            // added or removed later.
            return await EngineContext.Current.Resolve<IStaticCacheManager>().GetAsync(
                EngineContext.Current.Resolve<IStaticCacheManager>().PrepareKeyForDefaultCache(
                    ModelCacheEventConsumer.THEMES_PATH_CacheKey, currentThemeName, file), () =>
                {
                    var fileProvider = EngineContext.Current.Resolve<INopFileProvider>();
                    var path = $"{Defaults.StoreThemesPath}/{currentThemeName}/Views/{file}";
                    if (!fileProvider.FileExists(fileProvider.MapPath(path)))
                    {
                        path = $"{Defaults.ViewsPathName}/{file}";
                        if (!fileProvider.FileExists(fileProvider.MapPath(path)))
                        {
                            path = $"{PluginLog.Folder}{Defaults.ThemesPathName}/{currentThemeName}/Views/{file}";
                            if (!fileProvider.FileExists(fileProvider.MapPath(path)))
                            {
                                // This last candidate is returned without an existence check, so a
                                // view found nowhere still yields this plugin path.
                                path = $"{PluginLog.Folder}{Defaults.ViewsPathName}/{file}";
                            }
                        }
                    }

                    return path;
                });
        }
    }
}
