/*
 * Computes SHA-512 hashes of UTF-8 text while reusing hash objects across calls. Each call borrows
 * a provider from a concurrent pool, or creates one when the pool is empty, and returns it
 * afterwards. No instance is used by two calls at once, and the pool grows to the peak number of
 * concurrent calls without shrinking.
 */
using welvanix.core.framework.interfaces.security;
using System;
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;

namespace welvanix.core.framework.services.security.hashing
{
    public sealed class HashingService : Service, IHashing
    {
        private readonly CachedServices<SHA512CryptoServiceProvider> cryptoServices =
            new CachedServices<SHA512CryptoServiceProvider>(() => new SHA512CryptoServiceProvider());

        public byte[] GenerateHash(string value)
        {
            SHA512CryptoServiceProvider cryptoService = null;
            try
            {
                cryptoService = cryptoServices.GetService();
                return cryptoService.ComputeHash(Encoding.UTF8.GetBytes(value));
            }
            finally
            {
                // Runs even when GetBytes throws on a null value, so the borrowed provider still
                // goes back to the pool; the null left by a failed GetService is ignored by
                // ReleaseService.
                cryptoServices.ReleaseService(cryptoService);
            }
        }

        private sealed class CachedServices<T>
        {
            private readonly Func<T> serviceFactory;
            private readonly ConcurrentBag<T> services = new ConcurrentBag<T>();

            public CachedServices(Func<T> serviceFactory)
            {
                this.serviceFactory = serviceFactory;
            }

            public T GetService()
            {
                if (!services.TryTake(out T service))
                    service = serviceFactory();
                return service;
            }

            public void ReleaseService(T service)
            {
                if (service == null)
                    return;
                services.Add(service);
            }
        }
    }
}
