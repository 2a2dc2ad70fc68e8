/*
 * Stores and retrieves values by string key through one in-process MemoryCache held in a static
 * field, so every Cache instance shares the same entries for the life of the process.
 */
using System;
using System.Collections.Generic;
using System.Security.Claims;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.IdentityModel.Tokens;
using Endpoints.Classes;
using static Endpoints.Classes.KrakenD;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Dynamic;
using Newtonsoft.Json;


namespace Endpoints.Cache
{
    public class Cache : ICache
    {
        private static MemoryCache _cache = new MemoryCache(new MemoryCacheOptions());
        public Cache()
        {
        }

        /// <summary>
        /// The entry expires once the given span has passed since this call; the overload without a
        /// span keeps the entry until it is removed or evicted.
        /// </summary>
        public void Set(string key, object value, TimeSpan expiration)
        {
            _cache.Set(key, value, expiration);
        }

        public void Set(string key, object value)
        {
            _cache.Set(key, value);
        }

        public object Get(string key)
        {
            // Returns null when the key is absent or its entry has expired.
            return _cache.Get(key);
        }

        public void Remove(string key)
        {
            _cache.Remove(key);
        }

    }
}
