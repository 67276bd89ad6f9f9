// Stand-in for nopCommerce (not its source): addresses and generic attributes (Nop.Services.Common), in memory.
using System.ComponentModel;
using Newtonsoft.Json;
using Nop.Core;
using Nop.Core.Domain.Common;
using Nop.Data;

namespace Nop.Services.Common;

/// <summary>A named value attached to an entity (per store).</summary>
public class GenericAttribute : BaseEntity
{
    public int EntityId { get; set; }

    /// <summary>The entity's type name, e.g. "Customer".</summary>
    public string KeyGroup { get; set; }

    public string Key { get; set; }

    public string Value { get; set; }

    public int StoreId { get; set; }

    public DateTime? CreatedOrUpdatedDateUTC { get; set; }
}

/// <summary>Addresses.</summary>
public interface IAddressService
{
    Task<Address> GetAddressByIdAsync(int addressId);
}

/// <summary><see cref="IAddressService"/> over the address repository.</summary>
public class AddressService : IAddressService
{
    private readonly IRepository<Address> _addressRepository;

    public AddressService(IRepository<Address> addressRepository)
    {
        _addressRepository = addressRepository;
    }

    public async Task<Address> GetAddressByIdAsync(int addressId)
    {
        return addressId <= 0 ? null : await _addressRepository.GetByIdAsync(addressId);
    }
}

/// <summary>Named values attached to entities.</summary>
public interface IGenericAttributeService
{
    /// <summary>The value stored under the key for the entity and store; the default value when missing.</summary>
    Task<TPropType> GetAttributeAsync<TPropType>(BaseEntity entity, string key, int storeId = 0, TPropType defaultValue = default);

    /// <summary>Stores the value under the key (a null or empty value removes it).</summary>
    Task SaveAttributeAsync<TPropType>(BaseEntity entity, string key, TPropType value, int storeId = 0);
}

/// <summary><see cref="IGenericAttributeService"/> over the attribute repository; simple values as invariant text, others as JSON.</summary>
public class GenericAttributeService : IGenericAttributeService
{
    private readonly IRepository<GenericAttribute> _attributeRepository;

    public GenericAttributeService(IRepository<GenericAttribute> attributeRepository)
    {
        _attributeRepository = attributeRepository;
    }

    public Task<TPropType> GetAttributeAsync<TPropType>(BaseEntity entity, string key, int storeId = 0, TPropType defaultValue = default)
    {
        ArgumentNullException.ThrowIfNull(entity);

        var attribute = Find(entity, key, storeId);
        if (attribute == null || string.IsNullOrEmpty(attribute.Value))
            return Task.FromResult(defaultValue);

        // This stub reads a stored value back as JSON when the type's converter cannot convert
        // from a string; nopCommerce converts values only through type converters.
        var converter = TypeDescriptor.GetConverter(typeof(TPropType));
        var value = converter.CanConvertFrom(typeof(string))
            ? (TPropType)converter.ConvertFromInvariantString(attribute.Value)
            : JsonConvert.DeserializeObject<TPropType>(attribute.Value);

        return Task.FromResult(value);
    }

    public async Task SaveAttributeAsync<TPropType>(BaseEntity entity, string key, TPropType value, int storeId = 0)
    {
        ArgumentNullException.ThrowIfNull(entity);
        if (string.IsNullOrWhiteSpace(key))
            throw new ArgumentException("An attribute needs a key.", nameof(key));

        // This stub writes a value as JSON unless its converter can convert both to and from a
        // string. An empty result deletes the stored attribute instead of keeping an empty value,
        // as in nopCommerce.
        var converter = TypeDescriptor.GetConverter(typeof(TPropType));
        var text = value == null
            ? string.Empty
            : converter.CanConvertTo(typeof(string)) && converter.CanConvertFrom(typeof(string))
                ? converter.ConvertToInvariantString(value)
                : JsonConvert.SerializeObject(value);

        var attribute = Find(entity, key, storeId);
        if (string.IsNullOrEmpty(text))
        {
            if (attribute != null)
                await _attributeRepository.DeleteAsync(attribute);
            return;
        }

        if (attribute == null)
        {
            await _attributeRepository.InsertAsync(new GenericAttribute
            {
                EntityId = entity.Id,
                KeyGroup = entity.GetType().Name,
                Key = key.Trim(),
                Value = text,
                StoreId = storeId,
                CreatedOrUpdatedDateUTC = DateTime.UtcNow
            });
            return;
        }

        attribute.Value = text;
        attribute.CreatedOrUpdatedDateUTC = DateTime.UtcNow;
        await _attributeRepository.UpdateAsync(attribute);
    }

    private GenericAttribute Find(BaseEntity entity, string key, int storeId)
    {
        var keyGroup = entity.GetType().Name;
        key = (key ?? string.Empty).Trim();

        return _attributeRepository.Table.FirstOrDefault(a => a.EntityId == entity.Id
                                                              && a.StoreId == storeId
                                                              && a.KeyGroup == keyGroup
                                                              && string.Equals(a.Key, key, StringComparison.OrdinalIgnoreCase));
    }
}
