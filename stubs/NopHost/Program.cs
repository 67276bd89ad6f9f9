// Stand-in for nopCommerce's store (not its source): the start of the store that loads, installs and runs the Paytrail plugin.
using Microsoft.AspNetCore.Authentication.Cookies;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.Extensions.FileProviders;
using Nop.Core.Domain.Stores;
using Nop.Core.Infrastructure;
using Nop.Data;
using Nop.Services.Plugins;
using NopHost;

// Every "~/" path (views, Plugins/, App_Data/) is rooted at StoreRoot/ beside the built program, where the build places
// the store's views and the plugin's plugin.json and views: the same for `dotnet run`, a published copy and a test host.
var rootPath = Path.Combine(AppContext.BaseDirectory, "StoreRoot");
var plugins = PluginLoader.Load(rootPath);

var builder = WebApplication.CreateBuilder(args);
builder.Logging.AddFilter("Microsoft.AspNetCore", LogLevel.Warning).AddFilter("System.Net.Http", LogLevel.Warning);
builder.Services.AddStoreServices(rootPath);
// the store's cookie sign-in scheme: a refused customer gets a challenge (a redirect to the sign-in address; sign-in itself is not rebuilt)
builder.Services.AddAuthentication(CookieAuthenticationDefaults.AuthenticationScheme).AddCookie();

var pluginService = new PluginService();
builder.Services.AddSingleton<IPluginService>(pluginService);
builder.Services.AddSingleton(new PluginInstaller(plugins, Path.Combine(rootPath, "App_Data", $"store-{Guid.NewGuid():N}.sqlite")));

// models' non-nullable strings are not required fields (a blank secret on the configure page means "keep the saved one")
var mvc = builder.Services.AddControllersWithViews(options => options.SuppressImplicitRequiredAttributeForNonNullableReferenceTypes = true)
    .AddRazorRuntimeCompilation(options =>
    {
        options.FileProviders.Clear();
        options.FileProviders.Add(new PhysicalFileProvider(rootPath));
    });
foreach (var plugin in plugins)
{
    pluginService.AddPluginDescriptor(plugin.Descriptor);
    builder.Services.AddPlugin(mvc, builder.Configuration, plugin);
}

var app = builder.Build();
EngineContext.Current.ServiceProvider = app.Services;

app.UseSession();
foreach (var plugin in plugins)
    app.UsePlugin(plugin);

app.MapStoreRoutes();
app.MapControllerRoute("areaRoute", "{area:exists}/{controller=Home}/{action=Index}/{id?}");
app.MapControllerRoute("default", "{controller=Home}/{action=Index}/{id?}");

// seed the store and install the plugins, as at a store's first start (inside a request scope: the plugin resolves services through EngineContext)
using (var scope = app.Services.CreateScope())
{
    var accessor = scope.ServiceProvider.GetRequiredService<IHttpContextAccessor>();
    accessor.HttpContext = new DefaultHttpContext { RequestServices = scope.ServiceProvider };

    await Seed.RunAsync(scope.ServiceProvider, (app.Urls.FirstOrDefault() ?? "http://localhost").TrimEnd('/') + "/");
    var installer = scope.ServiceProvider.GetRequiredService<PluginInstaller>();
    foreach (var plugin in plugins)
        await installer.InstallAsync(scope.ServiceProvider, plugin);

    accessor.HttpContext = null;
}

// once listening, the store's URL is the address it listens on
app.Lifetime.ApplicationStarted.Register(() =>
{
    var address = app.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>()?.Addresses.FirstOrDefault();
    if (address == null || address.Contains("[::]") || address.Contains('*') || address.Contains('+'))
        return;

    var stores = app.Services.GetRequiredService<IRepository<Store>>();
    var store = stores.Table.OrderBy(s => s.Id).First();
    store.Url = address.TrimEnd('/') + "/";
    stores.UpdateAsync(store).GetAwaiter().GetResult();
});
app.Lifetime.ApplicationStopped.Register(() => app.Services.GetRequiredService<PluginInstaller>().DeleteDatabase());

app.Run();

public partial class Program
{
}
