using System;
using System.Collections.Generic;

namespace Dorsatix.Core.Common
{
    /// <summary>
    /// Base of the items kept in a ManagedCache.
    /// </summary>
    public abstract class CachedObjectBase<TKey>
    {
        private readonly TKey key;

        protected CachedObjectBase(TKey key)
        {
            this.key = key;
        }

        public TKey Key
        {
            get { return key; }
        }
    }

    /// <summary>
    /// Handle on a cached item; the item it holds stays the same while the handle is used, even
    /// when the cache reloads the entry.
    /// </summary>
    public interface ICacheLock<T> : IDisposable
    {
        T Value { get; }
    }

    /// <summary>
    /// Expiring cache: an item is loaded on a miss or once it is older than the timeout. Loads run
    /// one at a time; a load may itself read the cache.
    /// </summary>
    public abstract class ManagedCache<TKey, TValue> : IDisposable
    {
        private readonly string cacheID;
        private readonly TimeSpan timeout;
        private readonly Dictionary<TKey, Entry> entries = new Dictionary<TKey, Entry>();
        private readonly object sync = new object();
        private bool disposed;

        protected ManagedCache(string cacheID, TimeSpan timeout)
        {
            this.cacheID = cacheID;
            this.timeout = timeout;
        }

        public string CacheID
        {
            get { return cacheID; }
        }

        public bool IsDisposed
        {
            get { return disposed; }
        }

        protected abstract TValue LoadItem(TKey key);

        public virtual ICacheLock<TValue> this[TKey key]
        {
            get
            {
                lock (sync)
                {
                    if (disposed)
                        throw new ObjectDisposedException(cacheID);
                    Entry entry;
                    if (!entries.TryGetValue(key, out entry) || DateTime.UtcNow - entry.Loaded > timeout)
                    {
                        entry = new Entry(LoadItem(key), DateTime.UtcNow);
                        entries[key] = entry;
                    }
                    return new CacheLock(entry.Value);
                }
            }
        }

        public void Dispose()
        {
            lock (sync)
            {
                entries.Clear();
                disposed = true;
            }
        }

        private sealed class Entry
        {
            public readonly TValue Value;
            public readonly DateTime Loaded;

            public Entry(TValue value, DateTime loaded)
            {
                Value = value;
                Loaded = loaded;
            }
        }

        private sealed class CacheLock : ICacheLock<TValue>
        {
            private readonly TValue value;

            public CacheLock(TValue value)
            {
                this.value = value;
            }

            public TValue Value
            {
                get { return value; }
            }

            public void Dispose()
            {
            }
        }
    }
}
