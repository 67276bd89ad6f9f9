namespace MelveVo.Plugin.Payments.PaytrailPayment.Helpers
{
    /// <summary>
    /// Folders that <see cref="ResolveViewPathHelper"/> looks in for a view: the store theme, the store views, the
    /// plugin's theme views and the plugin's own views.
    /// </summary>
    public static class Defaults
    {
        public const string StoreThemesPath = "~/Themes";
        public const string ViewsPathName = "Views";
        public const string ThemesPathName = "Themes";
    }
}
