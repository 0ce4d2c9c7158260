/*
 * Reads, creates and stores X.509 certificates in the machine's certificate stores. Lookups always
 * use the LocalMachine location. Each public lookup opens a store that is disposed on return and
 * passes it to a private static helper. That helper opens the store for reading and then either
 * filters by key usage or finds one certificate by thumbprint. Self-signed server certificates
 * come from a helper on Unix or from the CertificateRequest path here. AddCertificateToStore can
 * then place a certificate in any store and location, and it reports failure as false instead of
 * throwing.
 */
using welvanix.core.framework.services;
using System;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Web.Security;

namespace welvanix.core.configuration.services
    {
    using welvanix.core.configuration.extensions;
    using welvanix.core.configuration.helper;
    using welvanix.core.configuration.interfaces;
    using welvanix.core.framework.interfaces.services;

    public sealed class ConfigurationCertificatesService : Service, IConfigurationCertificates, IFeature
        {
        /// <summary>
        /// Returns only the certificates that pass the key usage filter in the helper, not every
        /// certificate in the store, and returns an empty array when none match.
        /// </summary>
        public X509Certificate2[] GetCertificatesFromStore(StoreName storeName)
            {
            using (var certificateStore = new X509Store(storeName, StoreLocation.LocalMachine))
                {
                return getCertificatesFromStore(certificateStore);
                }
            }

        /// <summary>
        /// The string overload accepts store names outside the StoreName enum, but a name with no
        /// existing store makes the helper's Open throw.
        /// </summary>
        public X509Certificate2[] GetCertificatesFromStore(String storeName)
            {
            using (var certificateStore = new X509Store(storeName, StoreLocation.LocalMachine))
                {
                return getCertificatesFromStore(certificateStore);
                }
            }

        /// <summary>
        /// Returns null when no certificate in the store has the given thumbprint.
        /// </summary>
        public X509Certificate2 GetCertificateByThumbprint(StoreName storeName, String thumbprint)
            {
            using (var certificateStore = new X509Store(storeName, StoreLocation.LocalMachine))
                {
                return getCertificateByThumbprint(certificateStore, thumbprint);
                }
            }

        public X509Certificate2 GetCertificateByThumbprint(String storeName, String thumbprint)
            {
            using (var certificateStore = new X509Store(storeName, StoreLocation.LocalMachine))
                {
                return getCertificateByThumbprint(certificateStore, thumbprint);
                }
            }

        /// <summary>
        /// Formats the hash as uppercase hex with two digits per byte and no separators, so {0x0A,
        /// 0xFF} gives "0AFF". An empty array gives an empty string and null gives null.
        /// </summary>
        public String GetThumbprintFromCertificateHash(Byte[] certificateHash)
            {
            if (certificateHash == null)
                {
                return null;
                }

            var hexStringBuilder = new StringBuilder();

            foreach (var certificateHashByte in certificateHash)
                {
                // X02 pads each byte to two digits, so 0x0A becomes "0A" rather than "A", and the
                // string is always twice the byte count in length.
                hexStringBuilder.AppendFormat("{0:X02}", certificateHashByte);
                }

            return hexStringBuilder.ToString();
            }

        public X509Certificate2 CreateSelfSignedCertificate(String friendlyName)
            {
            // Mono has no CertificateRequest.CreateSelfSigned; the same certificate is built with BouncyCastle there.
            // The Windows path is a method of its own, as Mono cannot even compile it.
            return Environment.OSVersion.Platform == PlatformID.Unix
                ? SelfSignedCertificateHelper.Create(friendlyName)
                : createSelfSignedCertificate(friendlyName);
            }

        /// <summary>
        /// Builds a 2048-bit RSA certificate signed with SHA-256. Its subject CN and its single DNS
        /// alternative name are both the lower-cased host name of the local machine.
        /// </summary>
        X509Certificate2 createSelfSignedCertificate(String friendlyName)
            {
            var subjectAlternativeNameBuilder = new SubjectAlternativeNameBuilder();

            // Resolving the empty string looks up the local host.
            var machineName = Dns.GetHostEntry(String.Empty).HostName.ToLower();

            subjectAlternativeNameBuilder.AddDnsName(machineName);

            var subject = new X500DistinguishedName(String.Concat("CN=", machineName));

            using (var rsaKey = RSA.Create(2048))
                {
                var certificateRequest = new CertificateRequest(
                    subject,
                    rsaKey,
                    HashAlgorithmName.SHA256,
                    RSASignaturePadding.Pkcs1);

                // This key usage extension and the two that follow are added as non-critical
                // (false).
                certificateRequest.CertificateExtensions.Add(
                    new X509KeyUsageExtension(
                        X509KeyUsageFlags.KeyEncipherment |
                            X509KeyUsageFlags.DigitalSignature |
                            X509KeyUsageFlags.DataEncipherment,
                        false));
                // This OID is the server authentication extended key usage, so the certificate is
                // marked for TLS server use.
                certificateRequest.CertificateExtensions.Add(
                    new X509EnhancedKeyUsageExtension(
                        new OidCollection {
                            new Oid("1.3.6.1.5.5.7.3.1")
                        },
                        false));
                certificateRequest.CertificateExtensions.Add(
                    subjectAlternativeNameBuilder.Build(
                        false));

                // Validity runs from one day before now to 730 days after now, so a certificate
                // made now is already valid and expires about two years later.
                var certificate = certificateRequest.CreateSelfSigned(
                    new DateTimeOffset(DateTime.UtcNow.AddDays(-1)),
                    new DateTimeOffset(DateTime.UtcNow.AddDays(730)));

                certificate.FriendlyName = friendlyName;

                // The password is 20 characters long with at least 5 non-alphanumeric characters,
                // and it is used only for the PFX round trip below.
                var certificatePassword = Membership.GeneratePassword(20, 5);

                // Exporting to PFX and importing again gives a certificate whose private key is
                // persisted in the machine key set and is no longer tied to rsaKey, which is
                // disposed when the using block ends. Exportable allows the key to be exported
                // again later.
                return new X509Certificate2(
                    certificate.Export(
                        X509ContentType.Pfx,
                        certificatePassword),
                    certificatePassword,
                    X509KeyStorageFlags.Exportable | X509KeyStorageFlags.PersistKeySet | X509KeyStorageFlags.MachineKeySet);
                }
            }

        /// <summary>
        /// Any exception from opening or writing the store, such as lacking rights to a
        /// LocalMachine store, is logged as a warning with its message only and returned as false.
        /// </summary>
        public Boolean AddCertificateToStore(X509Certificate2 certificate, StoreName storeName, StoreLocation storeLocation)
            {
            try
                {
                using (var certificateStore = new X509Store(storeName, storeLocation))
                    {
                    certificateStore.Open(OpenFlags.ReadWrite);
                    certificateStore.Add(certificate);
                    }

                return true;
                }
            catch (Exception exception)
                {
                LogWarning(exception.Message);

                return false;
                }
            }

        static X509Certificate2[] getCertificatesFromStore(X509Store store)
            {
            // OpenExistingOnly opens the store read-only and makes Open throw instead of creating
            // a store that does not exist.
            store.Open(OpenFlags.OpenExistingOnly);

            // Certificates that fail HasKeyUsage with KeyEncipherment and true are dropped, and
            // the survivors are copied into a new array.
            return store.Certificates
                .OfType<X509Certificate2>()
                .Where(c => c.HasKeyUsage(X509KeyUsageFlags.KeyEncipherment, true))
                .ToArray();
            }

        static X509Certificate2 getCertificateByThumbprint(X509Store store, String thumbprint)
            {
            store.Open(OpenFlags.OpenExistingOnly);

            // Find with validOnly false matches certificates whether or not they validate, and
            // only the first match, or null, is returned.
            return store.Certificates
                .Find(X509FindType.FindByThumbprint, thumbprint, false)
                .OfType<X509Certificate2>()
                .FirstOrDefault();
            }
        }
    }
