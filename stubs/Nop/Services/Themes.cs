// Stand-in for nopCommerce (not its source): theme context (Nop.Services.Themes).
using Nop.Core;
using Nop.Services.Configuration;

namespace Nop.Services.Themes;

/// <summary>The theme pages are shown with.</summary>
public interface IThemeContext
{
    Task<string> GetWorkingThemeNameAsync();
}

/// <summary><see cref="IThemeContext"/> reading the store's theme setting (register per request).</summary>
public class ThemeContext : IThemeContext
{
    /// <summary>Setting key of the store theme.</summary>
    public const string ThemeSettingKey = "StoreInformationSettings.DefaultStoreTheme";

    /// <summary>Theme used when none is set.</summary>
    public const string DefaultThemeName = "DefaultClean";

    private readonly ISettingService _settingService;
    private readonly IStoreContext _storeContext;

    public ThemeContext(ISettingService settingService, IStoreContext storeContext)
    {
        _settingService = settingService;
        _storeContext = storeContext;
    }

    public async Task<string> GetWorkingThemeNameAsync()
    {
        var store = await _storeContext.GetCurrentStoreAsync();
        var theme = await _settingService.GetSettingByKeyAsync(ThemeSettingKey, DefaultThemeName, store?.Id ?? 0, loadSharedValueIfNotFound: true);
        return string.IsNullOrWhiteSpace(theme) ? DefaultThemeName : theme.Trim();
    }
}
