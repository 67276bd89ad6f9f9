// Stand-in for nopCommerce (not its source): cache keys, the static cache manager and the distributed-style locker (Nop.Core.Caching), in memory.
using System.Collections;
using System.Collections.Concurrent;
using System.Globalization;

namespace Nop.Core.Caching;

/// <summary>A cache key with its lifetime.</summary>
public class CacheKey
{
    public CacheKey(string key)
    {
        Key = key;
    }

    /// <summary>The key text (a format string until prepared).</summary>
    public string Key { get; protected set; }

    /// <summary>Minutes an entry lives; 0 or less means the value is not cached.</summary>
    public int CacheTime { get; set; } = NopCachingDefaults.CacheTime;

    /// <summary>A copy with the key formatted with the given values.</summary>
    internal CacheKey Create(Func<object, object> createCacheKeyParameters, params object[] keyObjects)
    {
        var cacheKey = new CacheKey(Key) { CacheTime = CacheTime };

        if (keyObjects != null && keyObjects.Length > 0)
            cacheKey.Key = string.Format(CultureInfo.InvariantCulture, Key, keyObjects.Select(createCacheKeyParameters).ToArray());

        return cacheKey;
    }
}

/// <summary>Caching defaults.</summary>
public static class NopCachingDefaults
{
    /// <summary>Default entry lifetime in minutes.</summary>
    public static int CacheTime => 60;
}

/// <summary>Cache for values shared by all requests.</summary>
public interface IStaticCacheManager
{
    /// <summary>The cached value, or the one the factory makes (then cached).</summary>
    Task<T> GetAsync<T>(CacheKey key, Func<Task<T>> acquire);

    /// <summary>The cached value, or the one the factory makes (then cached).</summary>
    Task<T> GetAsync<T>(CacheKey key, Func<T> acquire);

    /// <summary>Removes the entry of the key (formatted with the given values).</summary>
    Task RemoveAsync(CacheKey cacheKey, params object[] cacheKeyParameters);

    /// <summary>The key formatted with the given values.</summary>
    CacheKey PrepareKey(CacheKey cacheKey, params object[] cacheKeyParameters);

    /// <summary>The key formatted with the given values, with the default lifetime.</summary>
    CacheKey PrepareKeyForDefaultCache(CacheKey cacheKey, params object[] cacheKeyParameters);
}

/// <summary>In-memory <see cref="IStaticCacheManager"/> (register as a singleton).</summary>
public class MemoryCacheManager : IStaticCacheManager
{
    private readonly ConcurrentDictionary<string, (object Value, DateTime ExpiresUtc)> _entries = new(StringComparer.OrdinalIgnoreCase);

    public async Task<T> GetAsync<T>(CacheKey key, Func<Task<T>> acquire)
    {
        if (key.CacheTime <= 0)
            return await acquire();

        if (TryGet(key.Key, out T cached))
            return cached;

        var value = await acquire();
        if (value != null)
            _entries[key.Key] = (value, DateTime.UtcNow.AddMinutes(key.CacheTime));

        return value;
    }

    public Task<T> GetAsync<T>(CacheKey key, Func<T> acquire)
    {
        return GetAsync(key, () => Task.FromResult(acquire()));
    }

    public Task RemoveAsync(CacheKey cacheKey, params object[] cacheKeyParameters)
    {
        _entries.TryRemove(PrepareKey(cacheKey, cacheKeyParameters).Key, out _);
        return Task.CompletedTask;
    }

    public CacheKey PrepareKey(CacheKey cacheKey, params object[] cacheKeyParameters)
    {
        return cacheKey.Create(CreateCacheKeyParameters, cacheKeyParameters);
    }

    public CacheKey PrepareKeyForDefaultCache(CacheKey cacheKey, params object[] cacheKeyParameters)
    {
        var key = cacheKey.Create(CreateCacheKeyParameters, cacheKeyParameters);
        key.CacheTime = NopCachingDefaults.CacheTime;
        return key;
    }

    private bool TryGet<T>(string key, out T value)
    {
        value = default;
        if (!_entries.TryGetValue(key, out var entry))
            return false;

        if (entry.ExpiresUtc <= DateTime.UtcNow)
        {
            _entries.TryRemove(key, out _);
            return false;
        }

        if (entry.Value is not T typed)
            return false;

        value = typed;
        return true;
    }

    /// <summary>Key text of one value: an entity by its id, a list by its items, a date in invariant form.</summary>
    private static object CreateCacheKeyParameters(object parameter)
    {
        return parameter switch
        {
            null => "null",
            BaseEntity entity => entity.Id,
            string text => text,
            DateTime date => date.ToString("s", CultureInfo.InvariantCulture),
            decimal number => number.ToString(CultureInfo.InvariantCulture),
            IEnumerable values => string.Join(",", values.Cast<object>().Select(CreateCacheKeyParameters)),
            _ => parameter
        };
    }
}

/// <summary>Runs an action while holding a named lock that expires.</summary>
public interface ILocker
{
    /// <summary>Runs the action holding the lock; false (and the action is not run) while another holds the key.</summary>
    Task<bool> PerformActionWithLockAsync(string resource, TimeSpan expirationTime, Func<Task> action);
}

/// <summary>In-memory <see cref="ILocker"/> (register as a singleton).</summary>
public class MemoryLocker : ILocker
{
    private readonly Dictionary<string, (Guid Owner, DateTime ExpiresUtc)> _held = new(StringComparer.Ordinal);

    public async Task<bool> PerformActionWithLockAsync(string resource, TimeSpan expirationTime, Func<Task> action)
    {
        var owner = Guid.NewGuid();
        lock (_held)
        {
            if (_held.TryGetValue(resource, out var current) && current.ExpiresUtc > DateTime.UtcNow)
                return false;

            _held[resource] = (owner, DateTime.UtcNow.Add(expirationTime));
        }

        try
        {
            await action();
            return true;
        }
        finally
        {
            lock (_held)
            {
                if (_held.TryGetValue(resource, out var current) && current.Owner == owner)
                    _held.Remove(resource);
            }
        }
    }
}
