/*
 * Keeps ContinuaPrincipal objects in a named MemoryCache, each under a string key and with an
 * absolute expiry. One shared instance is exposed through Default. Every read and write goes
 * through a single lock, so Clear can swap in a fresh cache without other calls seeing the
 * disposed one.
 */
using System;
using System.Runtime.Caching;

namespace Continua.Web
{
    public sealed class PrincipleCache : IDisposable
    {
        private static readonly PrincipleCache _default = new PrincipleCache();

        public static PrincipleCache Default
        {
            get
            {
                return _default;
            }
        }

        private readonly object _lock = new object();
        private MemoryCache _cache;

        public PrincipleCache()
        {
            _cache = new MemoryCache("Continua");
        }

        public void Set(string key, ContinuaPrincipal value, int cacheTime)
        {
            CacheItemPolicy p = new CacheItemPolicy();
            // The expiry is set by local clock time, cacheTime minutes after the call; for
            // example, 20 expires the entry twenty minutes after Set.
            p.AbsoluteExpiration = DateTime.Now + TimeSpan.FromMinutes(cacheTime);
            lock (_lock)
                _cache.Add(new CacheItem(key, value), p);
        }

        public ContinuaPrincipal Get(string key)
        {
            lock (_lock)
                return _cache[key] as ContinuaPrincipal;
        }

        public bool IsSet(string key)
        {
            lock (_lock)
                return _cache[key] != null;
        }

        public void Invalidate(string key)
        {
            lock (_lock)
                _cache.Remove(key, null);
        }

        public void Clear()
        {
            lock (_lock)
            {
                // The old cache is disposed and a new one built under the lock, which drops every
                // entry at once.
                _cache.Dispose();
                _cache = new MemoryCache("Continua");
            }
        }

        public void Dispose()
        {
            if (_cache != null)
                _cache.Dispose();

            _cache = null;
        }
    }
}
