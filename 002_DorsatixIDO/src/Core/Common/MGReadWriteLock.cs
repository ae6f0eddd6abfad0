using System;
using System.Threading;

namespace Dorsatix.Core.Common
{
    /// <summary>
    /// Lock modes. The read mode is upgradeable, because callers take the write lock while they
    /// still hold it; the MG names are the same modes.
    /// </summary>
    public enum MGLockType
    {
        ReadUpgradable,
        Write,
        MGRead = ReadUpgradable,
        MGWrite = Write,
    }

    /// <summary>
    /// Reader/writer lock whose Lock returns a handle that releases the lock when disposed.
    /// </summary>
    public class MGReadWriteLock
    {
        private readonly ReaderWriterLockSlim rwLock = new ReaderWriterLockSlim(LockRecursionPolicy.SupportsRecursion);

        public MGReadWriteLock()
        {
        }

        public IDisposable Lock(MGLockType lockType)
        {
            if (lockType == MGLockType.Write)
            {
                rwLock.EnterWriteLock();
                return new Releaser(rwLock.ExitWriteLock);
            }

            rwLock.EnterUpgradeableReadLock();
            return new Releaser(rwLock.ExitUpgradeableReadLock);
        }

        private sealed class Releaser : IDisposable
        {
            private Action release;

            public Releaser(Action release)
            {
                this.release = release;
            }

            public void Dispose()
            {
                Action r = release;
                release = null;
                if (r != null)
                    r();
            }
        }
    }
}
