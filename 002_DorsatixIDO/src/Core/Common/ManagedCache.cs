using System;
using System.Collections.Generic;
using System.Threading;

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
    /// Handle on a cached item; the item stays locked against reloads until the handle is disposed.
    /// </summary>
    public interface ICacheLock<T> : IDisposable
    {
        T Value { get; }
    }

    /// <summary>
    /// Expiring cache: an item is loaded on a miss or once it is older than the timeout. Readers
    /// hold a shared lock through their handle, so an item is not replaced while it is in use.
    /// </summary>
    public abstract class ManagedCache<TKey, TValue> : IDisposable
    {
        private readonly string cacheID;
        private readonly TimeSpan timeout;
        private readonly Dictionary<TKey, Entry> entries = new Dictionary<TKey, Entry>();
        private readonly ReaderWriterLockSlim cacheLock = new ReaderWriterLockSlim(LockRecursionPolicy.SupportsRecursion);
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
                if (disposed)
                    throw new ObjectDisposedException(cacheID);

                cacheLock.EnterUpgradeableReadLock();
                try
                {
                    Entry entry;
                    if (!entries.TryGetValue(key, out entry) || DateTime.UtcNow - entry.Loaded > timeout)
                    {
                        cacheLock.EnterWriteLock();
                        try
                        {
                            entry = new Entry(LoadItem(key), DateTime.UtcNow);
                            entries[key] = entry;
                        }
                        finally
                        {
                            cacheLock.ExitWriteLock();
                        }
                    }

                    cacheLock.EnterReadLock();
                    return new CacheLock(cacheLock, entry.Value);
                }
                finally
                {
                    cacheLock.ExitUpgradeableReadLock();
                }
            }
        }

        public void Dispose()
        {
            cacheLock.EnterWriteLock();
            try
            {
                entries.Clear();
                disposed = true;
            }
            finally
            {
                cacheLock.ExitWriteLock();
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
            private ReaderWriterLockSlim heldLock;
            private readonly TValue value;

            public CacheLock(ReaderWriterLockSlim heldLock, TValue value)
            {
                this.heldLock = heldLock;
                this.value = value;
            }

            public TValue Value
            {
                get { return value; }
            }

            public void Dispose()
            {
                if (heldLock != null)
                {
                    heldLock.ExitReadLock();
                    heldLock = null;
                }
            }
        }
    }
}
