/*
 * Checks the security services of one service manager started in a temporary folder: string
 * ciphering, certificate-based password encryption and signature checks, certificate loading,
 * license storage, the system fingerprint, thread impersonation and typed serialization. The
 * constructor starts all services to RunLevel.Run. Dispose terminates them and deletes the folder,
 * so each test sees a freshly started manager and an empty folder. RPC registration is handled by
 * a local class that accepts every registration and ignores it, so no message bus is needed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.OpenSsl;
using Org.BouncyCastle.Security;
using welvanix.core.framework.constants.licenses;
using welvanix.core.framework.constants.services;
using welvanix.core.framework.data.security;
using welvanix.core.framework.extensions;
using welvanix.core.framework.interfaces.communication;
using welvanix.core.framework.interfaces.licenses;
using welvanix.core.framework.interfaces.serialization;
using welvanix.core.framework.interfaces.security;
using welvanix.core.framework.services;
using welvanix.core.framework.services.configuration;
using welvanix.core.framework.services.environment;
using welvanix.core.framework.services.io;
using welvanix.core.framework.services.licenses;
using welvanix.core.framework.services.localization;
using welvanix.core.framework.services.security.authorities;
using welvanix.core.framework.services.security.certificates;
using welvanix.core.framework.services.security.cyphering;
using welvanix.core.framework.services.security.impersonation;
using welvanix.core.framework.services.security.systemFingerPrint;
using welvanix.core.framework.services.security.tokenPrivileges;
using welvanix.core.framework.services.serialization;
using Xunit;

namespace Backend.Tests.p009
{
    public class SecurityServicesTests : IDisposable
    {
        private sealed class LocalRpcFeatureRegistration : Service, IRpcFeatureRegistration
        {
            /// <summary>
            /// Returns itself for chaining and records nothing, so services that register RPC
            /// features while starting find a registration feature without any communication
            /// services.
            /// </summary>
            public IRpcFeatureRegistration RegisterRpcFeature(string serviceName, Func<object> rpcServiceFactory, bool isLocalSingleton, bool isGlobalSingleton) => this;
        }

        /// <summary>
        /// Used as the application path; the license test checks that no license.json appears here.
        /// </summary>
        private readonly string folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "sec-" + Guid.NewGuid().ToString("N"))).FullName;
        private readonly ServiceManager serviceManager;

        public SecurityServicesTests()
        {
            // One manager holds every service under test together with the framework services they
            // use, such as configuration, file system, serialization and time.
            serviceManager = new ServiceManager(new CommandLineService(), new EnvironmentService(true), new CurrentTimeService(), new FileSystemService(),
                new JsonObjectSerializerService(), new ApplicationConfigurationService(), new FolderApplicationPath(folder), new LocalRpcFeatureRegistration(),
                new CipherService(), new CertificatesService(), new SystemFingerPrintService(), new LicenseStorageService(),
                new TokenPrivilegesService(), new WindowsAuthorityService(), new ThreadImpersonationService());
            // xUnit builds a new instance for every test, so this start runs once per test.
            serviceManager.RunServices(RunLevel.Run);
        }

        public void Dispose()
        {
            // Services are terminated before the folder they were given is deleted.
            serviceManager.RunServices(RunLevel.Terminate);
            Directory.Delete(folder, true);
        }

        [Fact]
        public void CipheredTextComesBackOnlyWithTheSameKey()
        {
            var cipher = serviceManager.GetFeature<ICipher>();
            // The text holds non-ASCII letters, so the round trip covers more than ASCII.
            var ciphered = cipher.CipherString("key", "Grüße aus der Datei");

            Assert.Equal("Grüße aus der Datei", cipher.DecipherString("key", ciphered));
            // Deciphering with a different key throws nothing here; it yields some other text.
            Assert.NotEqual("Grüße aus der Datei", cipher.DecipherString("other", ciphered));
        }

        [Fact]
        public void PasswordDataIsEncryptedWithTheBuiltinPasswordCertificate()
        {
            var certificates = serviceManager.GetFeature<ICertificates>();
            // Data holds the encrypted form, and GetPassword needs the certificates feature to
            // turn it back into the plain password.
            var password = new PasswordData(certificates, "s3cret".ToSecureString());

            Assert.NotEqual("s3cret", password.Data);
            Assert.Equal("s3cret", password.GetPassword(certificates));
        }

        [Fact]
        public void FileVerificationAcceptsOnlyTextSignedWithItsKey()
        {
            // The private signing key is read from the source tree, three folders above the test
            // binaries.
            var keyFile = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "..", "welvanix.core.framework", "certificates", "signing", "welvanix.fileVerification.key.pem");
            // BouncyCastle's PemReader returns the RSA key as CRT parameters, which
            // DotNetUtilities converts into .NET RSAParameters below.
            var key = (RsaPrivateCrtKeyParameters)new PemReader(new StringReader(File.ReadAllText(keyFile))).ReadObject();
            var rsa = RSA.Create();
            rsa.ImportParameters(DotNetUtilities.ToRSAParameters(key));
            // The signature covers the ASCII bytes of "select 1", hashed with SHA-384 and padded
            // with PKCS#1.
            var signature = rsa.SignData(Encoding.ASCII.GetBytes("select 1"), HashAlgorithmName.SHA384, RSASignaturePadding.Pkcs1);
            var certificates = serviceManager.GetFeature<ICertificates>();

            Assert.True(certificates.VerifySignedText("select 1", signature, CertificatesService.BuiltinFileVerificationPublicCertificateId));
            // The same signature over text that differs in one character is rejected.
            Assert.False(certificates.VerifySignedText("select 2", signature, CertificatesService.BuiltinFileVerificationPublicCertificateId));
        }

        [Fact]
        public void ACertificateFileUnderABuiltinIdNeitherStopsLoadNorReplacesTheBuiltinCertificate()
        {
            // Creates other/certificates and keeps the path of "other", which becomes the
            // application folder of a second manager.
            var otherFolder = Directory.CreateDirectory(Path.Combine(folder, "other", "certificates")).Parent!.FullName;
            // A file named after the builtin file-verification id but holding the password
            // certificate.
            File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "..", "welvanix.core.framework", "certificates", "welvanix.password.cer"),
                Path.Combine(otherFolder, "certificates", CertificatesService.BuiltinFileVerificationPublicCertificateId + ".cer"));
            var other = new ServiceManager(new CurrentTimeService(), new FileSystemService(), new FolderApplicationPath(otherFolder), new CertificatesService());

            // Start still succeeds with the clashing file present.
            Assert.True(other.RunServices(RunLevel.Run));
            // The thumbprint matches the main manager's, so the builtin certificate is the one
            // served for that id, not the file.
            Assert.Equal(serviceManager.GetFeature<ICertificates>().GetCertificate(CertificatesService.BuiltinFileVerificationPublicCertificateId).Thumbprint,
                other.GetFeature<ICertificates>().GetCertificate(CertificatesService.BuiltinFileVerificationPublicCertificateId).Thumbprint);
            other.RunServices(RunLevel.Terminate);
        }

        [Fact]
        public void WithoutALicenceCertificateNoLicenceIsAccepted()
        {
            var licenseStorage = serviceManager.GetFeature<ILicenseStorage>();

            // A license text asking for product edition 400; no license certificate is among the
            // services here.
            var result = licenseStorage.AddLicense("{\"Info\":{\"ProductEdition\":400},\"Validity\":{},\"Signature\":\"AAAA\"}");

            // AddLicense reports the refusal through the result id, not by throwing.
            Assert.Equal(CoreLanguageStringResourceService.CoreLicenseNotValid, result.Id);
            // After the refusal nothing is licensed: no edition, no named feature, and integer
            // lookups return the default passed in (7 here).
            Assert.Equal(LicenseProductEdition.None, licenseStorage.GetProductEdition());
            Assert.False(licenseStorage.IsLicensed("welvanix.scripting"));
            Assert.Equal(7, licenseStorage.GetIntValue("MaxModifyActionCount", 7));
            // A refused license is not written to the application folder.
            Assert.False(File.Exists(Path.Combine(folder, "license.json")));
        }

        [Fact]
        public void SystemFingerPrintVerifiesOnlyThisMachine()
        {
            var systemFingerPrint = serviceManager.GetFeature<ISystemFingerPrint>();

            // A fingerprint taken on this machine verifies, and an arbitrary string does not.
            Assert.True(systemFingerPrint.VerifySystemFingerPrint(systemFingerPrint.GetSystemFingerPrint()));
            Assert.False(systemFingerPrint.VerifySystemFingerPrint("another machine"));
        }

        [Fact]
        public void OnUnixAStoredCredentialKeepsTheThreadAndADirectLogonChecksTheLocalPassword()
        {
            // The test checks nothing on other platforms and passes there.
            if (Environment.OSVersion.Platform != PlatformID.Unix)
                return;
            var threadImpersonation = serviceManager.GetFeature<IThreadImpersonation>();

            // Impersonating a stored credential reference leaves the thread running as the process
            // user. The identity name, with any domain prefix split off, still equals
            // Environment.UserName.
            using (threadImpersonation.Impersonate(new LoginCredentialData { AccountReferenceId = "alice" }, 2, false, false, false))
                Assert.Equal(Environment.UserName, System.Security.Principal.WindowsIdentity.GetCurrent().Name.Split('\\', '/')[^1]);
            // A direct logon with user name and password is refused with
            // UnauthorizedAccessException for both accounts tried.
            Assert.Throws<UnauthorizedAccessException>(() => threadImpersonation.Impersonate("alice", "secret", 3));
            Assert.Throws<UnauthorizedAccessException>(() => threadImpersonation.Impersonate("root", "secret", 3));
        }

        [Fact]
        public void TypedTextBindsOnlyTheTypesThatMessagesCarry()
        {
            var serializer = serviceManager.GetFeature<IObjectSerializer>();
            // The round trip goes through object, so the value types can only come back from type
            // names written into the text.
            var values = (Dictionary<string, object>)serializer.Deserialize<object>(serializer.Serialize<object>(
                new Dictionary<string, object> { ["error"] = new InvalidOperationException("failed"), ["ids"] = new List<int> { 1 }, ["data"] = new AccountReferenceData() }));

            Assert.Equal("failed", ((InvalidOperationException)values["error"]).Message);
            Assert.Equal(new[] { 1 }, (List<int>)values["ids"]);
            Assert.IsType<AccountReferenceData>(values["data"]);
            // A type that messages do not carry is refused even when the text names it; Newtonsoft
            // raises JsonSerializationException.
            Assert.Throws<Newtonsoft.Json.JsonSerializationException>(() => serializer.Deserialize<object>("{\"$type\":\"System.Text.StringBuilder, mscorlib\"}"));
        }
    }
}
