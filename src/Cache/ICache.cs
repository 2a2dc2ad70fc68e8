/*
 * Declares a key-value cache contract: store with or without expiry, read by key, and remove by
 * key.
 */
using System;
namespace Endpoints.Cache
{
    public interface ICache
    {
        
         void Set(string key, object value);


         void Set(string key, object value, TimeSpan expiration);


         object Get(string key);


         void Remove(string key);
        
    }
}
