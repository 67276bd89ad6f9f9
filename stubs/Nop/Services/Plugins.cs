// Stand-in for nopCommerce (not its source): plugin base types, descriptors and the plugin list (Nop.Services.Plugins).
using Newtonsoft.Json;

namespace Nop.Services.Plugins;

/// <summary>Facts about a plugin (the fields of its plugin.json) and its install state.</summary>
public class PluginDescriptor
{
    public string Group { get; set; }

    public string FriendlyName { get; set; }

    public string SystemName { get; set; }

    public string Version { get; set; }

    public IList<string> SupportedVersions { get; set; } = new List<string>();

    public string Author { get; set; }

    public int DisplayOrder { get; set; }

    public string FileName { get; set; }

    public string Description { get; set; }

    /// <summary>Whether the plugin is installed.</summary>
    [JsonIgnore]
    public bool Installed { get; set; }

    /// <summary>The plugin's class (the one implementing <see cref="IPlugin"/>).</summary>
    [JsonIgnore]
    public Type PluginType { get; set; }
}

/// <summary>A plugin.</summary>
public interface IPlugin
{
    PluginDescriptor PluginDescriptor { get; set; }

    /// <summary>The URL of the plugin's configuration page.</summary>
    string GetConfigurationPageUrl();

    Task InstallAsync();

    Task UninstallAsync();
}

/// <summary>Base of plugins: nothing to configure, install or uninstall unless overridden.</summary>
public abstract class BasePlugin : IPlugin
{
    public virtual PluginDescriptor PluginDescriptor { get; set; }

    public virtual string GetConfigurationPageUrl() => null;

    public virtual Task InstallAsync() => Task.CompletedTask;

    public virtual Task UninstallAsync() => Task.CompletedTask;
}

/// <summary>The plugins the store knows.</summary>
public interface IPluginService
{
    /// <summary>The descriptor of the plugin with the system name (any install state) whose class is a <typeparamref name="TPlugin"/>; null when none.</summary>
    Task<PluginDescriptor> GetPluginDescriptorBySystemNameAsync<TPlugin>(string systemName) where TPlugin : class, IPlugin;

    /// <summary>The descriptors of the plugins whose class is a <typeparamref name="TPlugin"/>, by display order.</summary>
    Task<IList<PluginDescriptor>> GetPluginDescriptorsAsync<TPlugin>(bool installedOnly = true) where TPlugin : class, IPlugin;
}

/// <summary><see cref="IPluginService"/> over the descriptors the host adds (register as a singleton).</summary>
public class PluginService : IPluginService
{
    private readonly List<PluginDescriptor> _descriptors = new();

    /// <summary>Makes a loaded plugin known to the store.</summary>
    public void AddPluginDescriptor(PluginDescriptor descriptor)
    {
        ArgumentNullException.ThrowIfNull(descriptor);
        if (string.IsNullOrWhiteSpace(descriptor.SystemName))
            throw new ArgumentException("A plugin needs a system name.", nameof(descriptor));
        if (descriptor.PluginType == null || !typeof(IPlugin).IsAssignableFrom(descriptor.PluginType))
            throw new ArgumentException($"Plugin {descriptor.SystemName} has no plugin class.", nameof(descriptor));

        lock (_descriptors)
        {
            if (_descriptors.Any(d => string.Equals(d.SystemName, descriptor.SystemName, StringComparison.OrdinalIgnoreCase)))
                throw new InvalidOperationException($"Plugin {descriptor.SystemName} is already known.");

            _descriptors.Add(descriptor);
        }
    }

    public Task<PluginDescriptor> GetPluginDescriptorBySystemNameAsync<TPlugin>(string systemName) where TPlugin : class, IPlugin
    {
        lock (_descriptors)
        {
            return Task.FromResult(_descriptors.FirstOrDefault(d =>
                string.Equals(d.SystemName, systemName?.Trim(), StringComparison.OrdinalIgnoreCase)
                && typeof(TPlugin).IsAssignableFrom(d.PluginType)));
        }
    }

    public Task<IList<PluginDescriptor>> GetPluginDescriptorsAsync<TPlugin>(bool installedOnly = true) where TPlugin : class, IPlugin
    {
        lock (_descriptors)
        {
            IList<PluginDescriptor> descriptors = _descriptors
                .Where(d => typeof(TPlugin).IsAssignableFrom(d.PluginType) && (!installedOnly || d.Installed))
                .OrderBy(d => d.DisplayOrder)
                .ThenBy(d => d.FriendlyName)
                .ToList();

            return Task.FromResult(descriptors);
        }
    }
}
