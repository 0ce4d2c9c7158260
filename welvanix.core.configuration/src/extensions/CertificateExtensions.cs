/*
 * Checks whether an X.509 certificate allows the given key usages. Certificates older than version
 * 3 are treated as unrestricted, because they cannot carry the extension.
 */
using System.Linq;
using System.Security.Cryptography.X509Certificates;

namespace welvanix.core.configuration.extensions
{
    public static class CertificateExtensions
    {
        public static bool HasKeyUsage(this X509Certificate2 certificate, X509KeyUsageFlags flags, bool checkV3Explicitly = false)
        {
            // Key Usage were introduced in X.509v3 certificates
            // https://tools.ietf.org/html/rfc5280#section-4.1.2.1
            if (certificate.Version < 3)
            {
                return true;
            }

            var certificateKeyUsages = certificate.Extensions.OfType<X509KeyUsageExtension>().ToArray();
            if (!certificateKeyUsages.Any())
            {
                // When there is no Key Usage extension, every request passes unless
                // checkV3Explicitly is set or the flags are exactly CrlSign or exactly
                // KeyCertSign. Those two combined still pass.
                return !checkV3Explicitly && flags != X509KeyUsageFlags.CrlSign && flags != X509KeyUsageFlags.KeyCertSign;
            }

            // Only the first extension is read, and one shared bit is enough. For example,
            // DigitalSignature|KeyEncipherment passes if either flag is set.
            return (certificateKeyUsages[0].KeyUsages & flags) > 0;
        }
    }
}
