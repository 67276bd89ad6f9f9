// Stand-in for nopCommerce's store (not its source): installs and uninstalls a plugin -- its migrations on a SQLite database, its InstallAsync/UninstallAsync, its installed and active state.
using FluentMigrator.Runner;
using Microsoft.Data.Sqlite;
using Nop.Services.Configuration;
using Nop.Services.Payments;
using Nop.Services.Plugins;

namespace NopHost;

/// <summary>Installs the loaded plugins (register as a singleton). The database is new for each start of the host.</summary>
public class PluginInstaller
{
    public PluginInstaller(IList<LoadedPlugin> plugins, string databaseFile)
    {
        Plugins = plugins;
        DatabaseFile = databaseFile;
        ConnectionString = new SqliteConnectionStringBuilder { DataSource = databaseFile }.ToString();
    }

    public IList<LoadedPlugin> Plugins { get; }

    /// <summary>The SQLite file the plugins' migrations run on.</summary>
    public string DatabaseFile { get; }

    public string ConnectionString { get; }

    public LoadedPlugin Find(string systemName) =>
        Plugins.FirstOrDefault(p => string.Equals(p.Descriptor.SystemName, systemName, StringComparison.OrdinalIgnoreCase));

    /// <summary>Runs the plugin's migrations up, its InstallAsync, and marks it installed and active.</summary>
    public async Task InstallAsync(IServiceProvider services, LoadedPlugin plugin)
    {
        if (plugin.Descriptor.Installed)
            return;

        Migrate(plugin, up: true);
        await ((IPlugin)services.GetRequiredService(plugin.Descriptor.PluginType)).InstallAsync();
        plugin.Descriptor.Installed = true;
        await SetActiveAsync(services, plugin, true);
    }

    /// <summary>Runs the plugin's UninstallAsync and its migrations down, and marks it uninstalled.</summary>
    public async Task UninstallAsync(IServiceProvider services, LoadedPlugin plugin)
    {
        if (!plugin.Descriptor.Installed)
            return;

        await ((IPlugin)services.GetRequiredService(plugin.Descriptor.PluginType)).UninstallAsync();
        Migrate(plugin, up: false);
        plugin.Descriptor.Installed = false;
        await SetActiveAsync(services, plugin, false);
    }

    /// <summary>Whether the plugin is a payment method listed as active.</summary>
    public async Task<bool> IsActiveAsync(IServiceProvider services, LoadedPlugin plugin) =>
        (await GetActiveNamesAsync(services)).Contains(plugin.Descriptor.SystemName, StringComparer.OrdinalIgnoreCase);

    /// <summary>Deletes the database file (when the host stops).</summary>
    public void DeleteDatabase()
    {
        SqliteConnection.ClearAllPools();
        if (File.Exists(DatabaseFile))
            File.Delete(DatabaseFile);
    }

    /// <summary>Runs the plugin's migrations (its [NopMigration] classes) all up, or all down, with FluentMigrator.</summary>
    private void Migrate(LoadedPlugin plugin, bool up)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(DatabaseFile)!);

        using var provider = new ServiceCollection()
            .AddFluentMigratorCore()
            .ConfigureRunner(runner => runner.AddSQLite().WithGlobalConnectionString(ConnectionString).ScanIn(plugin.Assembly).For.Migrations())
            .BuildServiceProvider(false);
        using var scope = provider.CreateScope();
        var runner = scope.ServiceProvider.GetRequiredService<IMigrationRunner>();

        if (up)
            runner.MigrateUp();
        else
            runner.MigrateDown(0);
    }

    private static async Task SetActiveAsync(IServiceProvider services, LoadedPlugin plugin, bool active)
    {
        if (!typeof(IPaymentMethod).IsAssignableFrom(plugin.Descriptor.PluginType))
            return;

        var names = (await GetActiveNamesAsync(services)).Where(n => !string.Equals(n, plugin.Descriptor.SystemName, StringComparison.OrdinalIgnoreCase)).ToList();
        if (active)
            names.Add(plugin.Descriptor.SystemName);

        await services.GetRequiredService<ISettingService>().SetSettingAsync(NopPaymentDefaults.ActivePaymentMethodSystemNamesSettingKey, string.Join(",", names));
    }

    private static async Task<IList<string>> GetActiveNamesAsync(IServiceProvider services)
    {
        var value = await services.GetRequiredService<ISettingService>().GetSettingByKeyAsync(NopPaymentDefaults.ActivePaymentMethodSystemNamesSettingKey, string.Empty);
        return (value ?? string.Empty).Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToList();
    }
}
