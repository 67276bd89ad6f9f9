// Stand-in for nopCommerce (not its source): HTTP client name and session extensions (Nop.Core.Http, Nop.Core.Http.Extensions).
using Microsoft.AspNetCore.Http;
using Newtonsoft.Json;

namespace Nop.Core.Http
{
    /// <summary>HTTP defaults.</summary>
    public static class NopHttpDefaults
    {
        /// <summary>Name of the default HTTP client registered with the client factory.</summary>
        public static string DefaultHttpClient => "default";
    }
}

namespace Nop.Core.Http.Extensions
{
    /// <summary>Typed values in the session, stored as JSON.</summary>
    public static class SessionExtensions
    {
        /// <summary>Stores the value under the key.</summary>
        public static async Task SetAsync<T>(this ISession session, string key, T value)
        {
            await session.LoadAsync();
            session.SetString(key, JsonConvert.SerializeObject(value));
        }

        /// <summary>The value under the key; default when missing.</summary>
        public static async Task<T> GetAsync<T>(this ISession session, string key)
        {
            await session.LoadAsync();
            var value = session.GetString(key);
            return value == null ? default : JsonConvert.DeserializeObject<T>(value);
        }

        /// <summary>Removes the key.</summary>
        public static async Task RemoveAsync(this ISession session, string key)
        {
            await session.LoadAsync();
            session.Remove(key);
        }
    }
}
