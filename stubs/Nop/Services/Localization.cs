// Stand-in for nopCommerce (not its source): locale resources, localized values and languages (Nop.Services.Localization), in memory.
using System.ComponentModel;
using System.Linq.Expressions;
using System.Reflection;
using System.Text;
using Nop.Core;
using Nop.Core.Configuration;
using Nop.Core.Domain.Localization;
using Nop.Data;
using Nop.Services.Configuration;

namespace Nop.Services.Localization;

/// <summary>A text of one language under a resource name.</summary>
public class LocaleStringResource : BaseEntity
{
    public int LanguageId { get; set; }

    public string ResourceName { get; set; }

    public string ResourceValue { get; set; }
}

/// <summary>A per-language value of one property of an entity.</summary>
public class LocalizedProperty : BaseEntity
{
    public int EntityId { get; set; }

    public int LanguageId { get; set; }

    /// <summary>The entity's type name, e.g. "Product".</summary>
    public string LocaleKeyGroup { get; set; }

    /// <summary>The property name, e.g. "Name".</summary>
    public string LocaleKey { get; set; }

    public string LocaleValue { get; set; }
}

/// <summary>Texts per language and per-language values of entities and settings.</summary>
public interface ILocalizationService
{
    /// <summary>The text of the resource in the working language; the resource name itself when there is none.</summary>
    Task<string> GetResourceAsync(string resourceKey);

    /// <summary>The text of the resource in the language; when missing the default value, else "" or the resource name.</summary>
    Task<string> GetResourceAsync(string resourceKey, int languageId, string defaultValue = "", bool returnEmptyIfNotFound = false);

    /// <summary>Adds or updates the resources (name → text) for the language, or for every language when none is given.</summary>
    Task AddOrUpdateLocaleResourceAsync(IDictionary<string, string> resources, int? languageId = null);

    /// <summary>Removes the named resources (of the language, or of all).</summary>
    Task DeleteLocaleResourcesAsync(IList<string> resourceNames, int? languageId = null);

    /// <summary>The property's value in the language (working language when none); the entity's own value when none is stored and <paramref name="returnDefaultValue"/>.</summary>
    Task<TPropType> GetLocalizedAsync<TEntity, TPropType>(TEntity entity, Expression<Func<TEntity, TPropType>> keySelector,
        int? languageId = null, bool returnDefaultValue = true, bool ensureTwoPublishedLanguages = true)
        where TEntity : BaseEntity, ILocalizedEntity;

    /// <summary>The enum value's text: resource "Enums.{type}.{name}", else the name split into words.</summary>
    Task<string> GetLocalizedEnumAsync<TEnum>(TEnum enumValue, int? languageId = null) where TEnum : struct, Enum;

    /// <summary>The setting's value in the language, for the store's setting (falling back to store 0).</summary>
    Task<string> GetLocalizedSettingAsync<TSettings>(TSettings settings, Expression<Func<TSettings, string>> keySelector,
        int languageId, int storeId, bool returnDefaultValue = true, bool ensureTwoPublishedLanguages = true)
        where TSettings : ISettings, new();

    /// <summary>Stores the language's value of the store 0 setting (nothing when that setting is not stored).</summary>
    Task SaveLocalizedSettingAsync<TSettings>(TSettings settings, Expression<Func<TSettings, string>> keySelector, int languageId, string value)
        where TSettings : ISettings, new();
}

/// <summary>Languages of the store.</summary>
public interface ILanguageService
{
    Task<Language> GetLanguageByIdAsync(int languageId);

    /// <summary>Languages by display order; unpublished ones only with <paramref name="showHidden"/>.</summary>
    Task<IList<Language>> GetAllLanguagesAsync(bool showHidden = false, int storeId = 0);
}

/// <summary><see cref="ILanguageService"/> over the language repository.</summary>
public class LanguageService : ILanguageService
{
    private readonly IRepository<Language> _languageRepository;

    public LanguageService(IRepository<Language> languageRepository)
    {
        _languageRepository = languageRepository;
    }

    public async Task<Language> GetLanguageByIdAsync(int languageId)
    {
        return languageId <= 0 ? null : await _languageRepository.GetByIdAsync(languageId);
    }

    /// <summary>
    /// The storeId argument is ignored here, whereas nopCommerce leaves out languages not mapped to
    /// that store when storeId is above zero.
    /// </summary>
    public Task<IList<Language>> GetAllLanguagesAsync(bool showHidden = false, int storeId = 0)
    {
        // every language is available in every store
        IList<Language> languages = _languageRepository.Table
            .Where(l => showHidden || l.Published)
            .OrderBy(l => l.DisplayOrder)
            .ThenBy(l => l.Id)
            .ToList();

        return Task.FromResult(languages);
    }
}

/// <summary><see cref="ILocalizationService"/> over the resource and localized property repositories (register per request).</summary>
public class LocalizationService : ILocalizationService
{
    private const string SettingKeyGroup = nameof(Setting);

    private readonly IRepository<LocaleStringResource> _resourceRepository;
    private readonly IRepository<LocalizedProperty> _localizedPropertyRepository;
    private readonly ILanguageService _languageService;
    private readonly ISettingService _settingService;
    private readonly IWorkContext _workContext;

    public LocalizationService(IRepository<LocaleStringResource> resourceRepository,
        IRepository<LocalizedProperty> localizedPropertyRepository,
        ILanguageService languageService,
        ISettingService settingService,
        IWorkContext workContext)
    {
        _resourceRepository = resourceRepository;
        _localizedPropertyRepository = localizedPropertyRepository;
        _languageService = languageService;
        _settingService = settingService;
        _workContext = workContext;
    }

    public async Task<string> GetResourceAsync(string resourceKey)
    {
        var language = await _workContext.GetWorkingLanguageAsync();
        return await GetResourceAsync(resourceKey, language?.Id ?? 0);
    }

    public Task<string> GetResourceAsync(string resourceKey, int languageId, string defaultValue = "", bool returnEmptyIfNotFound = false)
    {
        var name = (resourceKey ?? string.Empty).Trim();
        // Reads the repository on every call, with none of the caching nopCommerce keeps for
        // resources, so a change shows at once.
        var resource = _resourceRepository.Table
            .FirstOrDefault(r => r.LanguageId == languageId && string.Equals(r.ResourceName, name, StringComparison.OrdinalIgnoreCase));

        if (resource != null)
            return Task.FromResult(resource.ResourceValue ?? string.Empty);

        if (!string.IsNullOrEmpty(defaultValue))
            return Task.FromResult(defaultValue);

        return Task.FromResult(returnEmptyIfNotFound ? string.Empty : resourceKey);
    }

    public async Task AddOrUpdateLocaleResourceAsync(IDictionary<string, string> resources, int? languageId = null)
    {
        ArgumentNullException.ThrowIfNull(resources);

        var languageIds = languageId.HasValue
            ? new List<int> { languageId.Value }
            : (await _languageService.GetAllLanguagesAsync(showHidden: true)).Select(l => l.Id).ToList();

        foreach (var id in languageIds)
        {
            var stored = _resourceRepository.Table.Where(r => r.LanguageId == id).ToList();
            foreach (var (key, value) in resources)
            {
                var name = (key ?? string.Empty).Trim();
                if (name.Length == 0)
                    continue;

                var resource = stored.FirstOrDefault(r => string.Equals(r.ResourceName, name, StringComparison.OrdinalIgnoreCase));
                if (resource == null)
                {
                    resource = new LocaleStringResource { LanguageId = id, ResourceName = name, ResourceValue = value ?? string.Empty };
                    await _resourceRepository.InsertAsync(resource);
                    stored.Add(resource);
                }
                else if (resource.ResourceValue != (value ?? string.Empty))
                {
                    resource.ResourceValue = value ?? string.Empty;
                    await _resourceRepository.UpdateAsync(resource);
                }
            }
        }
    }

    public async Task DeleteLocaleResourcesAsync(IList<string> resourceNames, int? languageId = null)
    {
        ArgumentNullException.ThrowIfNull(resourceNames);

        var names = new HashSet<string>(resourceNames.Where(n => n != null).Select(n => n.Trim()), StringComparer.OrdinalIgnoreCase);
        var rows = _resourceRepository.Table
            .Where(r => (!languageId.HasValue || r.LanguageId == languageId.Value) && r.ResourceName != null && names.Contains(r.ResourceName))
            .ToList();

        foreach (var row in rows)
            await _resourceRepository.DeleteAsync(row);
    }

    public async Task<TPropType> GetLocalizedAsync<TEntity, TPropType>(TEntity entity, Expression<Func<TEntity, TPropType>> keySelector,
        int? languageId = null, bool returnDefaultValue = true, bool ensureTwoPublishedLanguages = true)
        where TEntity : BaseEntity, ILocalizedEntity
    {
        ArgumentNullException.ThrowIfNull(entity);

        var property = GetProperty(keySelector);
        var language = languageId ?? (await _workContext.GetWorkingLanguageAsync())?.Id ?? 0;

        var loadLocalized = language > 0;
        if (loadLocalized && ensureTwoPublishedLanguages)
            loadLocalized = (await _languageService.GetAllLanguagesAsync()).Count >= 2;

        if (loadLocalized)
        {
            var stored = FindLocalizedProperty(typeof(TEntity).Name, entity.Id, property.Name, language);
            if (!string.IsNullOrEmpty(stored?.LocaleValue))
            {
                var converter = TypeDescriptor.GetConverter(typeof(TPropType));
                if (typeof(TPropType) == typeof(string))
                    return (TPropType)(object)stored.LocaleValue;

                if (converter.CanConvertFrom(typeof(string)))
                    return (TPropType)converter.ConvertFromInvariantString(stored.LocaleValue);
            }
        }

        return returnDefaultValue ? keySelector.Compile()(entity) : default;
    }

    public async Task<string> GetLocalizedEnumAsync<TEnum>(TEnum enumValue, int? languageId = null) where TEnum : struct, Enum
    {
        var language = languageId ?? (await _workContext.GetWorkingLanguageAsync())?.Id ?? 0;
        var resourceName = $"Enums.{typeof(TEnum)}.{enumValue}";
        var text = await GetResourceAsync(resourceName, language, returnEmptyIfNotFound: true);

        // The fallback text differs from nopCommerce: this stub lowercases each split-off capital
        // and keeps runs of capitals together ("PartiallyRefunded" → "Partially refunded").
        // nopCommerce puts a space before every capital and keeps its case ("Partially Refunded").
        return string.IsNullOrEmpty(text) ? SplitWords(enumValue.ToString()) : text;
    }

    public async Task<string> GetLocalizedSettingAsync<TSettings>(TSettings settings, Expression<Func<TSettings, string>> keySelector,
        int languageId, int storeId, bool returnDefaultValue = true, bool ensureTwoPublishedLanguages = true)
        where TSettings : ISettings, new()
    {
        var key = _settingService.GetSettingKey(settings, keySelector);
        var setting = await _settingService.GetSettingAsync(key, storeId, loadSharedValueIfNotFound: true);
        if (setting == null)
            return null;

        return await GetLocalizedAsync(setting, s => s.Value, languageId, returnDefaultValue, ensureTwoPublishedLanguages);
    }

    public async Task SaveLocalizedSettingAsync<TSettings>(TSettings settings, Expression<Func<TSettings, string>> keySelector, int languageId, string value)
        where TSettings : ISettings, new()
    {
        var key = _settingService.GetSettingKey(settings, keySelector);
        var setting = await _settingService.GetSettingAsync(key);
        if (setting == null)
            return;

        var stored = FindLocalizedProperty(SettingKeyGroup, setting.Id, nameof(Setting.Value), languageId);
        if (string.IsNullOrEmpty(value))
        {
            if (stored != null)
                await _localizedPropertyRepository.DeleteAsync(stored);
            return;
        }

        if (stored == null)
        {
            await _localizedPropertyRepository.InsertAsync(new LocalizedProperty
            {
                EntityId = setting.Id,
                LanguageId = languageId,
                LocaleKeyGroup = SettingKeyGroup,
                LocaleKey = nameof(Setting.Value),
                LocaleValue = value
            });
            return;
        }

        stored.LocaleValue = value;
        await _localizedPropertyRepository.UpdateAsync(stored);
    }

    private LocalizedProperty FindLocalizedProperty(string keyGroup, int entityId, string key, int languageId)
    {
        return _localizedPropertyRepository.Table.FirstOrDefault(p => p.EntityId == entityId
                                                                      && p.LanguageId == languageId
                                                                      && p.LocaleKeyGroup == keyGroup
                                                                      && p.LocaleKey == key);
    }

    private static PropertyInfo GetProperty<TEntity, TPropType>(Expression<Func<TEntity, TPropType>> keySelector)
    {
        ArgumentNullException.ThrowIfNull(keySelector);

        var body = keySelector.Body is UnaryExpression { NodeType: ExpressionType.Convert } unary ? unary.Operand : keySelector.Body;
        if (body is not MemberExpression { Member: PropertyInfo property })
            throw new ArgumentException($"Expression '{keySelector}' does not name a property.", nameof(keySelector));

        return property;
    }

    /// <summary>"PartiallyRefunded" → "Partially refunded".</summary>
    private static string SplitWords(string name)
    {
        var text = new StringBuilder();
        for (var i = 0; i < name.Length; i++)
        {
            if (i > 0 && char.IsUpper(name[i]) && !char.IsUpper(name[i - 1]))
            {
                text.Append(' ');
                text.Append(char.ToLowerInvariant(name[i]));
                continue;
            }

            text.Append(name[i]);
        }

        return text.ToString();
    }
}
