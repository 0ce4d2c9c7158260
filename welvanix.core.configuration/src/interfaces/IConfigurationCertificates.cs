using System.Security.Cryptography.X509Certificates;
using welvanix.core.framework.interfaces.services;

namespace welvanix.core.configuration.interfaces
{
    /// <summary>
    /// Reads, creates and adds machine certificates. Each lookup comes in two overloads, taking the
    /// store either as a StoreName enum value or as a store name string.
    /// </summary>
    public interface IConfigurationCertificates : IFeature
    {
        /// <summary>
        /// Get all certificates from the store.
        /// </summary>
        X509Certificate2[] GetCertificatesFromStore(StoreName storeName);

        /// <summary>
        /// Get all certificates from the store.
        /// </summary>
        X509Certificate2[] GetCertificatesFromStore(string storeName);

        /// <summary>
        /// Get a certificate by its thumbprint.
        /// </summary>
        X509Certificate2 GetCertificateByThumbprint(StoreName storeName, string thumbprint);

        /// <summary>
        /// Get a certificate by its thumbprint.
        /// </summary>
        X509Certificate2 GetCertificateByThumbprint(string storeName, string thumbprint);

        /// <summary>
        /// Get the thumbprint of a certificate by its hash.
        /// </summary>
        string GetThumbprintFromCertificateHash(byte[] certificateHash);

        /// <summary>
        /// Create a self-signed certificate with the given friendly name.
        /// </summary>
        X509Certificate2 CreateSelfSignedCertificate(string friendlyName);

        /// <summary>
        /// Add a certificate to the store.
        /// </summary>
        bool AddCertificateToStore(X509Certificate2 certificate, StoreName storeName, StoreLocation storeLocation);
    }
}
