using System;
using System.Threading;

namespace Dorsatix.Core.Common
{
    /// <summary>
    /// Makes a value the ambient one for the current logical call until the instance is disposed;
    /// the previous value comes back on dispose. Value is null outside any such scope.
    /// </summary>
    public class MGCallContext<T> : IDisposable where T : class
    {
        private static readonly AsyncLocal<T> current = new AsyncLocal<T>();
        private readonly T previous;
        private bool disposed;

        public MGCallContext(T value)
        {
            previous = current.Value;
            current.Value = value;
        }

        public static T Value
        {
            get { return current.Value; }
        }

        public void Dispose()
        {
            if (!disposed)
            {
                current.Value = previous;
                disposed = true;
            }
        }
    }
}
