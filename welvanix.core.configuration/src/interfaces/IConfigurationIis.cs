using System.Security.Cryptography.X509Certificates;
using welvanix.core.framework.interfaces.services;

namespace welvanix.core.configuration.interfaces
{
    /// <summary>
    /// Prepares the web server: creates and finds its certificates and checks whether a port can be
    /// bound.
    /// </summary>
    public interface IConfigurationIis : IFeature
    {
        /// <summary>
        /// Creates a self-signed IIS certificate.
        /// </summary>
        /// <returns>The created self-signed certificate.</returns>
        X509Certificate2 CreateSelfSignedIisCertificate();

        /// <summary>
        /// Finds the most recent IIS certificate with the specified name.
        /// </summary>
        /// <param name="name">The name of the certificate to find.</param>
        /// <returns>The most recent IIS certificate with the specified name.</returns>
        X509Certificate2 FindMostRecentIisCertificateByName(string name);

        /// <summary>
        /// Checks if the specified port is in use.
        /// </summary>
        /// <param name="port">The port number to check.</param>
        /// <returns>True if the port is in use, false otherwise.</returns>
        bool IsPortInUse(int port);
    }
}
