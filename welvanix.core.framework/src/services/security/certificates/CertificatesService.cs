/*
 * Resolves RSA certificates by integer id and uses them to verify SHA-384 signatures and to
 * encrypt or decrypt with OAEP SHA-384. Each id maps to a loader delegate. The constructor
 * registers loaders that read embedded resources, Load adds loaders for id-named .cer and .pfx
 * files in the machine certificate directory after copying installed ones there, and the Set
 * methods write new files and swap in loaders at run time. A certificate is loaded and checked on
 * first request, then cached in certificates, so later calls reuse it without re-reading or
 * re-checking. Load must run before the Set methods and the file-based loaders, since it sets
 * certificateDirectory, and stored passwords rely on the key pair at ids 1 and 2.
 */
using welvanix.core.framework.attributes;
using welvanix.core.framework.constants.services;
using welvanix.core.framework.extensions;
using welvanix.core.framework.interfaces.environment;
using welvanix.core.framework.interfaces.io;
using welvanix.core.framework.interfaces.security;
using Newtonsoft.Json;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;

namespace welvanix.core.framework.services.security.certificates
{
    public sealed class CertificatesService : Service, ICertificates
    {
        /// <summary>
        /// Ids 4 and above are free for uploaded certificates, but an upload under a built-in id
        /// replaces its loader until the next start.
        /// </summary>
        public const int BuiltinLicensePublicCertificateId = 0;
        public const int BuiltinPasswordPublicCertificateId = 1;
        public const int BuiltinPasswordPrivateCertificateId = 2;
        public const int BuiltinFileVerificationPublicCertificateId = 3;
        /// <summary>
        /// Ids 5, 6 and 7 have names but no loader in the constructor, so they resolve only after
        /// Load finds a matching file in the certificate directory or a Set method registers one.
        /// </summary>
        public const int WebApiPasswordPublicCertificateId = 5;
        public const int WebApiPasswordPrivateCertificateId = 6;
        public const int NetMqSslPrivateCertificateId = 7;
        public const int BuiltinScriptLibraryPublicCertificateId = 8;
        /// <summary>
        /// Cache of loaded certificates. A loader that throws leaves its id absent, so the next
        /// request runs the loader again; under concurrent first requests GetOrAdd may run a loader
        /// more than once and keep one result.
        /// </summary>
        private readonly ConcurrentDictionary<int, X509Certificate2> certificates = new ConcurrentDictionary<int, X509Certificate2>();
        /// <summary>
        /// One loader per id; each takes the id and returns a checked certificate or throws.
        /// Replacing an entry affects only ids not yet cached.
        /// </summary>
        private readonly Dictionary<int, Func<int, X509Certificate2>> certificateLoaders;
        /// <summary>
        /// Ids 1 and 2 share "password", and 5 and 6 share "webApiPassword", so a public and
        /// private pair uses the same resource base name and expected subject. The name feeds both
        /// the embedded resource name and the subject check in checkWelvanixCertificate.
        /// </summary>
        private readonly Dictionary<int, string> names = new Dictionary<int, string> { { BuiltinLicensePublicCertificateId, "license" }, { BuiltinPasswordPublicCertificateId, "password" }, { BuiltinPasswordPrivateCertificateId, "password" }, { BuiltinFileVerificationPublicCertificateId, "fileVerification" }, { WebApiPasswordPublicCertificateId, "webApiPassword" }, { WebApiPasswordPrivateCertificateId, "webApiPassword" }, { NetMqSslPrivateCertificateId, "netMqPassword" }, { BuiltinScriptLibraryPublicCertificateId, "scriptLibrary" } };
        private string certificateDirectory = null;

        [InjectedService(RunLevel.Load)] private IApplicationPath applicationPathService;

        [InjectedService(RunLevel.Load)] private ICurrentTime currentTime;

        [InjectedService(RunLevel.Load)] private IFileSystem fileSystem;

        public CertificatesService()
        {
            // Each built-in loader opens its embedded resources only when invoked, and requires
            // the subject CN=welvanix.<name> plus valid dates. The private loader at id 2 reads
            // the whole .pwd resource as the plain password, while the file-based loaders decrypt
            // theirs.
            certificateLoaders = new Dictionary<int, Func<int, X509Certificate2>>
            {
                {
                    BuiltinLicensePublicCertificateId, certificateId => loadPublicCertificate(
                        openBuiltinPublicCertificateStream(certificateId),
                        certificate => checkWelvanixCertificate(certificate, certificateId))
                },
                {
                    BuiltinPasswordPublicCertificateId, certificateId => loadPublicCertificate(
                        openBuiltinPublicCertificateStream(certificateId),
                        certificate => checkWelvanixCertificate(certificate, certificateId))
                },
                {
                    BuiltinPasswordPrivateCertificateId, certificateId => loadPrivateCertificate(
                        openBuiltinPasswordStream(certificateId),
                        openBuiltinPrivateCertificateStream(certificateId),
                        passwordStreamReader => passwordStreamReader.ReadToEnd(),
                        certificate => checkWelvanixCertificate(certificate, certificateId))
                },
                {
                    BuiltinFileVerificationPublicCertificateId, certificateId => loadPublicCertificate(
                        openBuiltinPublicCertificateStream(certificateId),
                        certificate => checkWelvanixCertificate(certificate, certificateId))
                },
                {
                    BuiltinScriptLibraryPublicCertificateId, certificateId => loadPublicCertificate(
                        openBuiltinPublicCertificateStream(certificateId),
                        certificate => checkWelvanixCertificate(certificate, certificateId))
                }
            };
        }

        /// <summary>
        /// Returns true only when signatureBytes is a PKCS#1 v1.5 RSA signature over the SHA-384
        /// hash of the text, under the public key of the certificate for certificateId.
        /// </summary>
        public bool VerifySignedText(string signedText, byte[] signatureBytes, int certificateId)
        {
            try
            {
                // An id with no loader throws KeyNotFoundException here, which the catch turns
                // into false.
                X509Certificate2 certificate =
                    certificates.GetOrAdd(certificateId, id => certificateLoaders[certificateId](certificateId));
                using (SHA384Managed hashingProvider = new SHA384Managed())
                {
                    // Encoding.ASCII turns each non-ASCII character into '?', so the signer must
                    // have hashed the same ASCII form of the text.
                    byte[] signedHash = hashingProvider.ComputeHash(Encoding.ASCII.GetBytes(signedText));
                    using (RSA rsaProvider = certificate.GetRSAPublicKey())
                    {
                        return rsaProvider.VerifyHash(signedHash, signatureBytes, HashAlgorithmName.SHA384,
                            RSASignaturePadding.Pkcs1);
                    }
                }
            }
            catch (Exception ex)
            {
                // Every failure, including a load failure or a failed certificate check, is logged
                // and reported as false instead of being thrown.
                LogError("Failed to verify signed document content: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Verifies a JSON document that carries its own signature in a Signature property, using
        /// the certificate selected by certificateId.
        /// </summary>
        public bool VerifySignedDocumentContent(string signedDocumentContent, int certificateId)
        {
            try
            {
                X509Certificate2 certificate =
                    certificates.GetOrAdd(certificateId, id => certificateLoaders[certificateId](certificateId));
                // The content must parse as a JSON object whose Signature is base64 text; a
                // missing or non-base64 value throws and ends as false.
                dynamic signedContent = JsonConvert.DeserializeObject(signedDocumentContent.ToJsonString());
                string signature = signedContent.Signature;
                byte[] signatureBytes = Convert.FromBase64String(signature);
                // The hash covers the document with Signature set to an empty string, reserialized
                // without indentation in the parsed property order. For example
                // {"A":1,"Signature":"xyz"} is hashed as {"A":1,"Signature":""}.
                signedContent.Signature = string.Empty;
                using (SHA384Managed hashingProvider = new SHA384Managed())
                {
                    string serializedDocument =
                        JsonConvert.SerializeObject(signedContent, Formatting.None);
                    byte[] signedHash =
                        hashingProvider.ComputeHash(Encoding.ASCII.GetBytes(serializedDocument));
                    signedContent.Signature = signature;
                    using (RSA rsaProvider = certificate.GetRSAPublicKey())
                    {
                        return rsaProvider.VerifyHash(signedHash, signatureBytes, HashAlgorithmName.SHA384,
                            RSASignaturePadding.Pkcs1);
                    }
                }
            }
            catch (Exception ex)
            {
                LogError("Failed to verify signed document content: " + ex.Message);
                return false;
            }
        }

        public string GetPublicWebApiCertificate()
        {
            // Id 5 has no constructor loader, so this throws unless Load or SetPublicCertificate
            // registered one; unlike the Verify methods, nothing here catches the exception.
            X509Certificate2 certificate = certificates.GetOrAdd(WebApiPasswordPublicCertificateId,
                id => certificateLoaders[WebApiPasswordPublicCertificateId](WebApiPasswordPublicCertificateId));
            // Builds PEM text: the DER bytes in base64, broken into 76-character lines by
            // InsertLineBreaks, between the BEGIN and END markers.
            return "-----BEGIN CERTIFICATE-----" + Environment.NewLine +
                   Convert.ToBase64String(certificate.Export(X509ContentType.Cert),
                       Base64FormattingOptions.InsertLineBreaks) + Environment.NewLine + "-----END CERTIFICATE-----";
        }

        public X509Certificate2 GetCertificate(int certificateId)
        {
            // Loads on first call and returns the cached instance afterwards; a missing loader or
            // a failed check throws to the caller.
            return certificates.GetOrAdd(certificateId,
                id => certificateLoaders[certificateId](certificateId));
        }

        public void SetPublicCertificate(byte[] certificateContent, int certificateId)
        {
            // certificateDirectory is set in Load, so a call before Load fails in Path.Combine.
            // The file is later parsed as base64 text by loadPublicCertificate, so the bytes must
            // be PEM or plain base64, not binary DER.
            string certificateFileName = Path.Combine(certificateDirectory, certificateId + ".cer");
            fileSystem.WriteAllBytes(certificateFileName, certificateContent);
            // Uploaded certificates are checked only for dates, not for subject. Only the loader
            // is swapped; an id already in certificates keeps its cached certificate.
            certificateLoaders[certificateId] = id => loadPublicCertificate(openFileSystemStream(certificateFileName),
                checkCertificate);
        }

        public void SetPrivateCertificate(byte[] certificateContent, string password, int certificateId)
        {
            string certificateFileName = Path.Combine(certificateDirectory, certificateId + ".pfx");
            string passwordFileName = Path.Combine(certificateDirectory, certificateId + ".pwd");
            fileSystem.WriteAllBytes(certificateFileName, certificateContent);
            // The password is stored as one base64 line encrypted with the built-in public key at
            // id 1, and the loader decrypts it with the private key at id 2, so those two ids must
            // hold a matching key pair.
            string encryptedPassword = Encrypt(password, BuiltinPasswordPublicCertificateId);
            fileSystem.WriteAllBytes(passwordFileName, Encoding.UTF8.GetBytes(encryptedPassword));
            certificateLoaders[certificateId] = id => loadPrivateCertificate(openFileSystemStream(passwordFileName),
                openFileSystemStream(certificateFileName), passwordStreamReader =>
                {
                    // Only the first line of the .pwd file is read, matching the single base64
                    // line written above.
                    string encrypted = passwordStreamReader.ReadLine();
                    return Decrypt(encrypted, BuiltinPasswordPrivateCertificateId);
                }, checkCertificate);
        }

        public string Encrypt(string data, int certificateId)
        {
            // A null string throws inside Encoding.UTF8.GetBytes. An empty string yields an empty
            // array and so an empty base64 result, which Decrypt(string) turns back into an empty
            // string.
            return Convert.ToBase64String(Encrypt(Encoding.UTF8.GetBytes(data), certificateId));
        }

        public byte[] Encrypt(byte[] data, int certificateId)
        {
            // Null passes through as null and empty as empty, without loading the certificate.
            if (data == null)
                return null;
            if (data.Length == 0)
                return new byte[0];
            X509Certificate2 certificate =
                certificates.GetOrAdd(certificateId, id => certificateLoaders[certificateId](certificateId));
            // OAEP with SHA-384 limits each call to one RSA block of input; for a 2048-bit key
            // that is 256 − 2·48 − 2 = 158 bytes. MonoOaepSha384 performs the operation when its
            // IsNeeded flag is set, otherwise the platform RSA does.
            using (RSA key = certificate.GetRSAPublicKey())
                return MonoOaepSha384.IsNeeded ? MonoOaepSha384.Encrypt(key, data) : key.Encrypt(data, RSAEncryptionPadding.OaepSHA384);
        }

        public string Decrypt(string data, int certificateId)
        {
            // Blank or whitespace input returns an empty string, so the empty result of Encrypt
            // round-trips; any other input must be valid base64.
            if (string.IsNullOrWhiteSpace(data))
                return string.Empty;
            return Encoding.UTF8.GetString(Decrypt(Convert.FromBase64String(data), certificateId));
        }

        public byte[] Decrypt(byte[] data, int certificateId)
        {
            if (data == null)
                return null;
            if (data.Length == 0)
                return new byte[0];
            X509Certificate2 certificate =
                certificates.GetOrAdd(certificateId, id => certificateLoaders[certificateId](certificateId));
            // GetRSAPrivateKey returns null for a certificate without a private key, such as one
            // loaded from a .cer, so decryption then throws; only the .pfx loaders give usable
            // ids.
            using (RSA key = certificate.GetRSAPrivateKey())
                return MonoOaepSha384.IsNeeded ? MonoOaepSha384.Decrypt(key, data) : key.Decrypt(data, RSAEncryptionPadding.OaepSHA384);
        }

        protected override void Load()
        {
            base.Load();
            // Uploaded and copied certificates live under the machine data root, so they persist
            // across starts.
            certificateDirectory = Path.Combine(applicationPathService.MachineDataRootPath, "certificates");
            if (!fileSystem.DirectoryExists(certificateDirectory))
                fileSystem.CreateDirectory(certificateDirectory, true);
            // Copying first lets installed files be picked up by the scans below.
            copyInstalledCertificates();
            // Snapshot of the loader ids present before scanning, the built-in ones from the
            // constructor, so files can still supply ids 5, 6 and 7.
            int[] builtinCertificateIds = certificateLoaders.Keys.ToArray();
            string[] uploadedCertificateFiles =
                fileSystem.GetFiles(certificateDirectory, "*.cer", SearchOption.TopDirectoryOnly);
            for (int i = 0; i < uploadedCertificateFiles.Length; i++)
            {
                string certificateFileName = uploadedCertificateFiles[i];
                // Only files named by an integer id are registered; a file for a built-in id is
                // skipped, so the built-in loader stays.
                if (int.TryParse(Path.GetFileNameWithoutExtension(certificateFileName), out int certificateId) &&
                    !builtinCertificateIds.Contains(certificateId))
                    certificateLoaders[certificateId] = id => loadPublicCertificate(
                        openFileSystemStream(certificateFileName),
                        checkCertificate);
            }

            // The .pfx scan runs after the .cer scan, so an id with both files ends up with the
            // private loader.
            uploadedCertificateFiles = fileSystem.GetFiles(certificateDirectory, "*.pfx", SearchOption.TopDirectoryOnly);
            for (int i = 0; i < uploadedCertificateFiles.Length; i++)
            {
                string certificateFileName = uploadedCertificateFiles[i];
                // Swaps the last three characters, so .../12.pfx pairs with .../12.pwd; a .pfx
                // without that file is not registered.
                string passwordFileName = certificateFileName.Substring(0,
                    certificateFileName.Length - 3) + "pwd";
                if (int.TryParse(Path.GetFileNameWithoutExtension(certificateFileName), out int certificateId) &&
                    !builtinCertificateIds.Contains(certificateId) && fileSystem.FileExists(passwordFileName))
                    certificateLoaders[certificateId] = id => loadPrivateCertificate(
                        openFileSystemStream(passwordFileName), openFileSystemStream(certificateFileName),
                        passwordStreamReader =>
                        {
                            string encrypted = passwordStreamReader.ReadLine();
                            return Decrypt(encrypted, BuiltinPasswordPrivateCertificateId);
                        }, checkCertificate);
            }
        }

        private void copyInstalledCertificates()
        {
            string availableCertificatesDirectory =
                Path.Combine(applicationPathService.InstallationBinaryPath, "certificates");
            // A missing installation directory means there is nothing to copy.
            if (!fileSystem.DirectoryExists(availableCertificatesDirectory))
                return;
            // Only integer-named .cer, .pfx and .pwd files qualify, with the extension matched
            // case-insensitively: 7.PFX is copied, but readme.cer and 7.pfx.bak are not.
            foreach (string installedCertificateFile in fileSystem.GetFiles(availableCertificatesDirectory, "*.*",
                SearchOption.TopDirectoryOnly)
                .Where(fn => fn.EndsWith(".cer", StringComparison.OrdinalIgnoreCase) ||
                             fn.EndsWith(".pfx", StringComparison.OrdinalIgnoreCase) ||
                             fn.EndsWith(".pwd", StringComparison.OrdinalIgnoreCase))
                .Where(fn => int.TryParse(Path.GetFileNameWithoutExtension(fn), out _))
                .ToArray())
            {
                string certificateFile =
                    Path.Combine(certificateDirectory, Path.GetFileName(installedCertificateFile));
                // An existing file is never overwritten, so uploaded or earlier copies take
                // precedence over installed ones.
                if (!fileSystem.FileExists(certificateFile))
                {
                    byte[] bytes = fileSystem.ReadAllBytes(installedCertificateFile);
                    fileSystem.WriteAllBytes(certificateFile, bytes);
                }
            }
        }

        private Stream openBuiltinPublicCertificateStream(int certificateId)
        {
            return openBuiltinStream("welvanix.core.framework.certificates.welvanix." + names[certificateId] + ".cer");
        }

        private Stream openBuiltinPrivateCertificateStream(int certificateId)
        {
            return openBuiltinStream("welvanix.core.framework.certificates.welvanix." + names[certificateId] + ".pfx");
        }

        private Stream openBuiltinPasswordStream(int certificateId)
        {
            return openBuiltinStream("welvanix.core.framework.certificates.welvanix." + names[certificateId] + ".pwd");
        }

        private Stream openBuiltinStream(string resourceName)
        {
            // GetManifestResourceStream returns null for an unknown resource name, so the loader
            // then throws and nothing is cached.
            return System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream(resourceName);
        }

        private Stream openFileSystemStream(string resourceName)
        {
            // The file is read when the loader runs, not when it is registered, so the content on
            // disk at first use is what gets loaded.
            return new MemoryStream(fileSystem.ReadAllBytes(resourceName));
        }

        /// <summary>
        /// Returns null when the current UTC time is inside the validity window, otherwise the
        /// message for the first failed bound. Both bounds are inclusive: a time equal to NotBefore
        /// or NotAfter passes.
        /// </summary>
        private string checkCertificate(X509Certificate2 certificate)
        {
            DateTime now = currentTime.GetCurrentUtcTime();
            bool notValidYet = certificate.NotBefore.ToUniversalTime() > now;
            if (notValidYet)
                return "Public license certificate corrupt: not valid yet";
            bool noLongerValid = certificate.NotAfter.ToUniversalTime() < now;
            if (noLongerValid)
                return "Public license certificate corrupt: no longer valid";
            return null;
        }

        private string checkWelvanixCertificate(X509Certificate2 certificate, int certificateId)
        {
            // Dates are checked before the subject, so an expired certificate reports the date
            // message even if its subject is also wrong.
            string result = checkCertificate(certificate);
            if (!string.IsNullOrEmpty(result))
                return result;
            // The subject must match exactly, for example "CN=welvanix.license" for id 0.
            if (certificate.Subject != "CN=welvanix." + names[certificateId])
                return "Public license certificate corrupt: subject not valid";
            return null;
        }

        private X509Certificate2 loadPublicCertificate(Stream certificateStream,
            Func<X509Certificate2, string> checkCertificate)
        {
            try
            {
                string[] exportedCertificateLines;
                // Strips carriage returns, drops blank lines and every line starting with "--"
                // (the PEM markers), removes spaces, then joins the rest into one base64 string. A
                // binary DER file or a malformed body makes FromBase64String throw.
                using (StreamReader certificateReader = new StreamReader(certificateStream))
                    exportedCertificateLines = certificateReader.ReadToEnd().Replace("\r", string.Empty)
                        .Split(new[] { "\n" }, StringSplitOptions.RemoveEmptyEntries)
                        .Where(line => !line.StartsWith("--", StringComparison.Ordinal))
                        .Select(line => line.Replace(" ", string.Empty)).ToArray();
                X509Certificate2 certificate =
                    new X509Certificate2(Convert.FromBase64String(string.Join(string.Empty, exportedCertificateLines)));
                // The delegate parameter hides the checkCertificate method, so the check used is
                // the one the caller passed in.
                string certificateCheck = checkCertificate(certificate);
                if (!string.IsNullOrEmpty(certificateCheck))
                    throw new Exception(certificateCheck);
                return certificate;
            }
            finally
            {
                // The stream is disposed on success and on every failure path, since each loader
                // call opens a fresh one.
                certificateStream.Dispose();
            }
        }

        private X509Certificate2 loadPrivateCertificate(Stream passwordStream, Stream certificateStream,
            Func<StreamReader, string> passwordDecrypt, Func<X509Certificate2, string> checkCertificate)
        {
            try
            {
                X509Certificate2 certificate;
                using (StreamReader passwordReader = new StreamReader(passwordStream, Encoding.UTF8))
                using (MemoryStream memoryStream = new MemoryStream())
                {
                    // The delegate gets the reader at the start of the password stream: the
                    // built-in loader reads it all as plain text, while the file loaders read one
                    // line and decrypt it.
                    string decryptedPassword = passwordDecrypt(passwordReader);
                    SecureString securePassword = new SecureString();
                    foreach (char c in decryptedPassword)
                        securePassword.AppendChar(c);
                    // The .pfx is copied into memory so the byte-array constructor of
                    // X509Certificate2 can take it together with the password.
                    certificateStream.CopyTo(memoryStream);
                    certificate = new X509Certificate2(memoryStream.ToArray(), securePassword,
                        X509KeyStorageFlags.PersistKeySet
                        | X509KeyStorageFlags.Exportable | X509KeyStorageFlags.MachineKeySet |
                        X509KeyStorageFlags.UserKeySet);
                }

                // The check runs only after the key is imported, and a failure throws with the
                // check's message, so nothing is cached for this id.
                string certificateCheck = checkCertificate(certificate);
                if (!string.IsNullOrEmpty(certificateCheck))
                    throw new Exception(certificateCheck);
                return certificate;
            }
            finally
            {
                passwordStream.Dispose();
                certificateStream.Dispose();
            }
        }
    }
}
