// Stand-in for nopCommerce's store (not its source): finds the plugins under Plugins/*/plugin.json and wires each one in as the store does.
using System.Reflection;
using Newtonsoft.Json;
using Nop.Core.Configuration;
using Nop.Core.Infrastructure;
using Nop.Services.Events;
using Nop.Services.Payments;
using Nop.Services.Plugins;
using Nop.Services.ScheduleTasks;
using Nop.Web.Framework.Mvc.Routing;

namespace NopHost;

/// <summary>A plugin found in its folder: its descriptor (plugin.json) and its assembly.</summary>
public record LoadedPlugin(PluginDescriptor Descriptor, Assembly Assembly)
{
    /// <summary>The assembly's classes of the type (concrete ones).</summary>
    public IEnumerable<Type> TypesOf(Type type) => Assembly.GetTypes().Where(t => t.IsClass && !t.IsAbstract && type.IsAssignableFrom(t));
}

public static class PluginLoader
{
    public const string PluginsFolder = "Plugins";

    /// <summary>Reads every Plugins/*/plugin.json under the root and loads the assembly it names.</summary>
    public static IList<LoadedPlugin> Load(string rootPath)
    {
        var plugins = new List<LoadedPlugin>();
        var folder = Path.Combine(rootPath, PluginsFolder);
        if (!Directory.Exists(folder))
            return plugins;

        foreach (var file in Directory.GetFiles(folder, "plugin.json", SearchOption.AllDirectories))
        {
            var descriptor = JsonConvert.DeserializeObject<PluginDescriptor>(File.ReadAllText(file));
            var assembly = Assembly.Load(new AssemblyName(Path.GetFileNameWithoutExtension(descriptor.FileName)));
            var plugin = new LoadedPlugin(descriptor, assembly);
            descriptor.PluginType = plugin.TypesOf(typeof(IPlugin)).Single();
            plugins.Add(plugin);
        }

        return plugins;
    }

    /// <summary>
    /// Registers what the plugin brings: its start-ups' services, its controllers and view components, its event
    /// consumers, scheduled tasks and settings, and its plugin class (with its descriptor; as IPaymentMethod when it is one).
    /// </summary>
    public static void AddPlugin(this IServiceCollection services, IMvcBuilder mvc, IConfiguration configuration, LoadedPlugin plugin)
    {
        foreach (var startup in plugin.TypesOf(typeof(INopStartup)).Select(t => (INopStartup)Activator.CreateInstance(t)).OrderBy(s => s.Order))
            startup.ConfigureServices(services, configuration);

        mvc.AddApplicationPart(plugin.Assembly);

        foreach (var consumer in plugin.TypesOf(typeof(object)))
        {
            foreach (var consumed in consumer.GetInterfaces().Where(i => i.IsGenericType && i.GetGenericTypeDefinition() == typeof(IConsumer<>)))
                services.AddScoped(consumed, consumer);
        }

        foreach (var task in plugin.TypesOf(typeof(IScheduleTask)))
            services.AddScoped(task);

        foreach (var settings in plugin.TypesOf(typeof(ISettings)))
            StoreServices.AddSettings(services, settings);

        var descriptor = plugin.Descriptor;
        services.AddScoped(descriptor.PluginType, provider =>
        {
            var instance = (IPlugin)ActivatorUtilities.CreateInstance(provider, descriptor.PluginType);
            instance.PluginDescriptor = descriptor;
            return instance;
        });
        if (typeof(IPaymentMethod).IsAssignableFrom(descriptor.PluginType))
            services.AddScoped(typeof(IPaymentMethod), provider => provider.GetRequiredService(descriptor.PluginType));
    }

    /// <summary>Adds the plugin's middleware (its start-ups) and its routes (route providers, highest priority first).</summary>
    public static void UsePlugin(this WebApplication app, LoadedPlugin plugin)
    {
        foreach (var startup in plugin.TypesOf(typeof(INopStartup)).Select(t => (INopStartup)Activator.CreateInstance(t)).OrderBy(s => s.Order))
            startup.Configure(app);

        foreach (var routeProvider in plugin.TypesOf(typeof(IRouteProvider)).Select(t => (IRouteProvider)Activator.CreateInstance(t)).OrderByDescending(r => r.Priority))
            routeProvider.RegisterRoutes(app);
    }
}
