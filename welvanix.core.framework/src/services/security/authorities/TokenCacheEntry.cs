/*
 * Holds a native token handle with its creation time and a thread-safe reference count, so a cache
 * can tell whether an entry is in use and whether it is older than thirty minutes, and can close
 * the handle when the entry is disposed.
 */
using System;
using System.Threading;
using welvanix.core.framework.services.security.impersonation;

namespace welvanix.core.framework.services.security.authorities
{
    internal sealed class TokenCacheEntry : IDisposable
    {
        private const double MaxTokenAgeMinutes = 30.0;
        private readonly DateTime creationTime;
        private volatile int referenceCounter;
        public bool IsReferenced => referenceCounter > 0;
        public IntPtr Token { get; private set; }
        public TokenCacheEntry(IntPtr token, DateTime now)
        {
            Token = token;
            this.creationTime = now;
        }

        public void IncrementReferenceCounter()
        {
            Interlocked.Increment(ref referenceCounter);
        }

        public bool DecrementReferenceCounter()
        {
            // Returns true once the count has fallen to zero or below, which tells the caller the
            // entry is no longer referenced.
            return Interlocked.Decrement(ref referenceCounter) <= 0;
        }

        public void Dispose()
        {
            Win32.CloseHandle(Token);
            Token = IntPtr.Zero;
        }

        public bool IsOutdated(DateTime now)
        {
            return now.Subtract(creationTime).TotalMinutes >= MaxTokenAgeMinutes;
        }
    }
}
