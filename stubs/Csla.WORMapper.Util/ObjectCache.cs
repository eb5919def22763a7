// Stands in for Csla.WORMapper.Util's object caches: an in-memory map of business objects by key, and one that loads
// itself from the store when first read.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Csla.WORMapper.Util
{
    public abstract class ObjectCacheBase<TObj, TKey> where TObj : class
    {
        private readonly Dictionary<TKey, TObj> _cache = new Dictionary<TKey, TObj>(
            typeof(TKey) == typeof(string) ? (IEqualityComparer<TKey>)StringComparer.OrdinalIgnoreCase : EqualityComparer<TKey>.Default);

        protected object SyncRoot
        {
            get { return _cache; }
        }

        /// <summary>The cache key of an object.</summary>
        protected abstract TKey GetKey(TObj obj);

        public virtual TObj ReadCache(TKey key)
        {
            TObj obj;
            lock (_cache)
                return key != null && _cache.TryGetValue(key, out obj) ? obj : null;
        }

        public TObj WriteCache(TObj obj)
        {
            return WriteCache(GetKey(obj), obj);
        }

        public virtual TObj WriteCache(TKey key, TObj obj)
        {
            lock (_cache)
                _cache[key] = obj;
            return obj;
        }

        public void RemoveKey(TKey key)
        {
            lock (_cache)
                _cache.Remove(key);
        }

        public virtual void ClearCache()
        {
            lock (_cache)
                _cache.Clear();
        }

        /// <summary>A copy of the cached objects; reload first reloads the cache.</summary>
        public virtual IEnumerable<TObj> GetCacheContents(bool reload)
        {
            lock (_cache)
                return _cache.Values.ToList();
        }

        public TObj LocateCacheEntry(Func<TObj, bool> predicate)
        {
            return GetCacheContents(false).FirstOrDefault(predicate);
        }
    }

    public abstract class AutoLoadObjectCache<TObj, TKey> : ObjectCacheBase<TObj, TKey> where TObj : class
    {
        private bool _loaded;

        /// <summary>Every object the cache holds when (re)loaded.</summary>
        protected abstract IEnumerable<TObj> LoadObjects();

        /// <summary>Fills the cache from the store (once; again when reload).</summary>
        public void LoadCache(bool reload = false)
        {
            lock (SyncRoot)
            {
                if (_loaded && !reload)
                    return;
                base.ClearCache();
                foreach (TObj obj in LoadObjects())
                    base.WriteCache(GetKey(obj), obj);
                _loaded = true;
            }
        }

        public override void ClearCache()
        {
            lock (SyncRoot)
            {
                base.ClearCache();
                _loaded = false;
            }
        }

        public override TObj ReadCache(TKey key)
        {
            LoadCache();
            return base.ReadCache(key);
        }

        public override IEnumerable<TObj> GetCacheContents(bool reload)
        {
            LoadCache(reload);
            return base.GetCacheContents(false);
        }
    }
}
