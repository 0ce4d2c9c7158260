using System;
using System.IO;
using System.Net;
using System.Security.Cryptography.X509Certificates;
using System.Web.Security;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Operators;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Pkcs;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.Utilities;
using Org.BouncyCastle.X509;

namespace welvanix.core.configuration.helper
{
    /// <summary>
    /// Builds the self-signed server certificate of ConfigurationCertificatesService where Mono lacks
    /// CertificateRequest: RSA 2048, SHA-256, the machine name as subject and DNS name, valid from a day ago for two
    /// years, and returned with its private key. Mono cannot set a friendly name on Unix; the name goes with the
    /// key as its PKCS#12 alias.
    /// </summary>
    public static class SelfSignedCertificateHelper
    {
        public static X509Certificate2 Create(string friendlyName)
        {
            var random = new SecureRandom();
            var machineName = Dns.GetHostName().ToLower();
            var subject = new X509Name("CN=" + machineName);
            var keyGenerator = new RsaKeyPairGenerator();
            keyGenerator.Init(new KeyGenerationParameters(random, 2048));
            var keyPair = keyGenerator.GenerateKeyPair();

            var generator = new X509V3CertificateGenerator();
            generator.SetSerialNumber(BigIntegers.CreateRandomInRange(BigInteger.One, BigInteger.ValueOf(long.MaxValue), random));
            generator.SetIssuerDN(subject);
            generator.SetSubjectDN(subject);
            generator.SetNotBefore(DateTime.UtcNow.AddDays(-1));
            generator.SetNotAfter(DateTime.UtcNow.AddDays(730));
            generator.SetPublicKey(keyPair.Public);
            generator.AddExtension(X509Extensions.KeyUsage, false, new KeyUsage(KeyUsage.KeyEncipherment | KeyUsage.DigitalSignature | KeyUsage.DataEncipherment));
            generator.AddExtension(X509Extensions.ExtendedKeyUsage, false, new ExtendedKeyUsage(KeyPurposeID.id_kp_serverAuth));
            generator.AddExtension(X509Extensions.SubjectAlternativeName, false, new GeneralNames(new GeneralName(GeneralName.DnsName, machineName)));
            var certificate = generator.Generate(new Asn1SignatureFactory("SHA256WITHRSA", keyPair.Private, random));

            var store = new Pkcs12StoreBuilder().Build();
            store.SetKeyEntry(friendlyName, new AsymmetricKeyEntry(keyPair.Private), new[] { new X509CertificateEntry(certificate) });
            var password = Membership.GeneratePassword(20, 5);
            using var stream = new MemoryStream();
            store.Save(stream, password.ToCharArray(), random);

            return new X509Certificate2(stream.ToArray(), password, X509KeyStorageFlags.Exportable | X509KeyStorageFlags.PersistKeySet | X509KeyStorageFlags.MachineKeySet);
        }
    }
}
