// Stand-in for nopCommerce (not its source): setting service (Nop.Services.Configuration), values kept as strings per store in memory.
using System.ComponentModel;
using System.Linq.Expressions;
using System.Reflection;
using Nop.Core;
using Nop.Core.Caching;
using Nop.Core.Configuration;
using Nop.Core.Domain.Localization;
using Nop.Data;

namespace Nop.Services.Configuration;

/// <summary>One stored setting value: the key "typename.propertyname", its text and the store it is for (0 = all stores).</summary>
public class Setting : BaseEntity, ILocalizedEntity
{
    public string Name { get; set; }

    public string Value { get; set; }

    public int StoreId { get; set; }
}

/// <summary>Setting cache keys.</summary>
public static class NopSettingsDefaults
{
    /// <summary>Key of all settings as a dictionary.</summary>
    public static CacheKey SettingsAllAsDictionaryCacheKey => new("Nop.setting.all.dictionary");
}

/// <summary>Stores settings per store; a store without its own value uses the value of store 0.</summary>
public interface ISettingService
{
    /// <summary>The setting of the key for the store; with <paramref name="loadSharedValueIfNotFound"/> the store 0 one when the store has none.</summary>
    Task<Setting> GetSettingAsync(string key, int storeId = 0, bool loadSharedValueIfNotFound = false);

    /// <summary>The value of the key, converted; the default value when missing.</summary>
    Task<T> GetSettingByKeyAsync<T>(string key, T defaultValue = default, int storeId = 0, bool loadSharedValueIfNotFound = false);

    /// <summary>Stores the value under the key for the store.</summary>
    Task SetSettingAsync<T>(string key, T value, int storeId = 0, bool clearCache = true);

    /// <summary>A settings object filled from the stored values of the store (falling back to store 0).</summary>
    Task<T> LoadSettingAsync<T>(int storeId = 0) where T : ISettings, new();

    /// <summary>A settings object of the type filled from the stored values of the store (falling back to store 0).</summary>
    Task<ISettings> LoadSettingAsync(Type type, int storeId = 0);

    /// <summary>Stores every property of the settings object for the store.</summary>
    Task SaveSettingAsync<T>(T settings, int storeId = 0) where T : ISettings, new();

    /// <summary>Stores one property of the settings object for the store.</summary>
    Task SaveSettingAsync<T, TPropType>(T settings, Expression<Func<T, TPropType>> keySelector, int storeId = 0, bool clearCache = true) where T : ISettings, new();

    /// <summary>Stores the property for the store when it is overridden there (or the store is 0), else removes the store's own value.</summary>
    Task SaveSettingOverridablePerStoreAsync<T, TPropType>(T settings, Expression<Func<T, TPropType>> keySelector, bool overrideForStore, int storeId = 0, bool clearCache = true) where T : ISettings, new();

    /// <summary>True when the store has its own value of the property.</summary>
    Task<bool> SettingExistsAsync<T, TPropType>(T settings, Expression<Func<T, TPropType>> keySelector, int storeId = 0) where T : ISettings, new();

    /// <summary>Removes every stored value of the settings type, for all stores.</summary>
    Task DeleteSettingAsync<T>() where T : ISettings, new();

    /// <summary>Removes the store's value of the property.</summary>
    Task DeleteSettingAsync<T, TPropType>(T settings, Expression<Func<T, TPropType>> keySelector, int storeId = 0) where T : ISettings, new();

    /// <summary>Clears cached settings.</summary>
    Task ClearCacheAsync();

    /// <summary>The key of the property: "typename.propertyname".</summary>
    string GetSettingKey<TSettings, T>(TSettings settings, Expression<Func<TSettings, T>> keySelector) where TSettings : ISettings, new();
}

/// <summary><see cref="ISettingService"/> over <see cref="IRepository{Setting}"/> (register per request or as a singleton with a singleton repository).</summary>
public class SettingService : ISettingService
{
    private readonly IRepository<Setting> _settingRepository;

    public SettingService(IRepository<Setting> settingRepository)
    {
        _settingRepository = settingRepository;
    }

    public Task<Setting> GetSettingAsync(string key, int storeId = 0, bool loadSharedValueIfNotFound = false)
    {
        return Task.FromResult(Find(key, storeId, loadSharedValueIfNotFound));
    }

    public Task<T> GetSettingByKeyAsync<T>(string key, T defaultValue = default, int storeId = 0, bool loadSharedValueIfNotFound = false)
    {
        var setting = Find(key, storeId, loadSharedValueIfNotFound);
        if (setting == null || !TryConvert(setting.Value, typeof(T), out var value))
            return Task.FromResult(defaultValue);

        return Task.FromResult((T)value);
    }

    public async Task SetSettingAsync<T>(string key, T value, int storeId = 0, bool clearCache = true)
    {
        await StoreAsync(key, ToText(value, typeof(T)), storeId);
    }

    public async Task<T> LoadSettingAsync<T>(int storeId = 0) where T : ISettings, new()
    {
        return (T)await LoadSettingAsync(typeof(T), storeId);
    }

    public Task<ISettings> LoadSettingAsync(Type type, int storeId = 0)
    {
        if (!typeof(ISettings).IsAssignableFrom(type))
            throw new ArgumentException($"{type.Name} is not a settings type.", nameof(type));

        var settings = (ISettings)Activator.CreateInstance(type);
        foreach (var property in GetSettingProperties(type))
        {
            var setting = Find($"{type.Name}.{property.Name}", storeId, true);
            if (setting != null && TryConvert(setting.Value, property.PropertyType, out var value))
                property.SetValue(settings, value);
        }

        return Task.FromResult(settings);
    }

    public async Task SaveSettingAsync<T>(T settings, int storeId = 0) where T : ISettings, new()
    {
        ArgumentNullException.ThrowIfNull(settings);

        foreach (var property in GetSettingProperties(typeof(T)))
            await StoreAsync($"{typeof(T).Name}.{property.Name}", ToText(property.GetValue(settings), property.PropertyType), storeId);
    }

    public async Task SaveSettingAsync<T, TPropType>(T settings, Expression<Func<T, TPropType>> keySelector, int storeId = 0, bool clearCache = true) where T : ISettings, new()
    {
        var property = GetProperty(keySelector);
        await StoreAsync(GetSettingKey(settings, keySelector), ToText(property.GetValue(settings), property.PropertyType), storeId);
    }

    public async Task SaveSettingOverridablePerStoreAsync<T, TPropType>(T settings, Expression<Func<T, TPropType>> keySelector, bool overrideForStore, int storeId = 0, bool clearCache = true) where T : ISettings, new()
    {
        if (overrideForStore || storeId == 0)
            await SaveSettingAsync(settings, keySelector, storeId, clearCache);
        else
            await DeleteSettingAsync(settings, keySelector, storeId);
    }

    public Task<bool> SettingExistsAsync<T, TPropType>(T settings, Expression<Func<T, TPropType>> keySelector, int storeId = 0) where T : ISettings, new()
    {
        return Task.FromResult(Find(GetSettingKey(settings, keySelector), storeId, false) != null);
    }

    public async Task DeleteSettingAsync<T>() where T : ISettings, new()
    {
        var prefix = typeof(T).Name + ".";
        var rows = _settingRepository.Table
            .Where(s => s.Name != null && s.Name.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
            .ToList();

        foreach (var row in rows)
            await _settingRepository.DeleteAsync(row);
    }

    public async Task DeleteSettingAsync<T, TPropType>(T settings, Expression<Func<T, TPropType>> keySelector, int storeId = 0) where T : ISettings, new()
    {
        var setting = Find(GetSettingKey(settings, keySelector), storeId, false);
        if (setting != null)
            await _settingRepository.DeleteAsync(setting);
    }

    public Task ClearCacheAsync()
    {
        // values are read from the repository on every load: nothing is held in a cache here
        return Task.CompletedTask;
    }

    public string GetSettingKey<TSettings, T>(TSettings settings, Expression<Func<TSettings, T>> keySelector) where TSettings : ISettings, new()
    {
        return $"{typeof(TSettings).Name}.{GetProperty(keySelector).Name}";
    }

    private Setting Find(string key, int storeId, bool loadSharedValueIfNotFound)
    {
        if (string.IsNullOrWhiteSpace(key))
            return null;

        key = key.Trim();
        var rows = _settingRepository.Table
            .Where(s => string.Equals(s.Name, key, StringComparison.OrdinalIgnoreCase))
            .ToList();

        return rows.FirstOrDefault(s => s.StoreId == storeId)
            ?? (loadSharedValueIfNotFound && storeId > 0 ? rows.FirstOrDefault(s => s.StoreId == 0) : null);
    }

    private async Task StoreAsync(string key, string value, int storeId)
    {
        if (string.IsNullOrWhiteSpace(key))
            throw new ArgumentException("A setting needs a key.", nameof(key));

        var setting = Find(key, storeId, false);
        if (setting == null)
        {
            await _settingRepository.InsertAsync(new Setting { Name = key.Trim(), Value = value, StoreId = storeId });
            return;
        }

        setting.Value = value;
        await _settingRepository.UpdateAsync(setting);
    }

    private static IEnumerable<PropertyInfo> GetSettingProperties(Type type)
    {
        return type.GetProperties(BindingFlags.Instance | BindingFlags.Public)
            .Where(p => p.CanRead && p.CanWrite && p.GetIndexParameters().Length == 0);
    }

    private static PropertyInfo GetProperty<TSettings, T>(Expression<Func<TSettings, T>> keySelector)
    {
        ArgumentNullException.ThrowIfNull(keySelector);

        var body = keySelector.Body is UnaryExpression { NodeType: ExpressionType.Convert } unary ? unary.Operand : keySelector.Body;
        if (body is not MemberExpression { Member: PropertyInfo property })
            throw new ArgumentException($"Expression '{keySelector}' does not name a property.", nameof(keySelector));

        return property;
    }

    private static string ToText(object value, Type type)
    {
        if (value == null)
            return string.Empty;

        return TypeDescriptor.GetConverter(type).ConvertToInvariantString(value) ?? string.Empty;
    }

    private static bool TryConvert(string text, Type type, out object value)
    {
        value = null;
        var converter = TypeDescriptor.GetConverter(type);
        if (!converter.CanConvertFrom(typeof(string)))
            return false;

        try
        {
            if (text == null || (text.Length == 0 && type != typeof(string)))
                return false;

            value = converter.ConvertFromInvariantString(text);
            return true;
        }
        catch (Exception)
        {
            return false;
        }
    }
}
