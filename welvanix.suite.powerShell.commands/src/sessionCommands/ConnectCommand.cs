/*
 * Logs in to the server and emits the connection object that the session cmdlets need. It
 * downloads the server's login certificate and encrypts the user's password with the certificate's
 * RSA public key. It then sends user name, encrypted password and machine name to session/login.
 * Finally it writes a PsCaroSessionData holding the base URI, timeout, returned user token and
 * certificate-check choice.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Management.Automation;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using welvanix.core.framework.data.userManagement;
using welvanix.core.framework.extensions;
using welvanix.suite.powerShell.commands.baseCommands;
using welvanix.suite.powerShell.data;
using welvanix.core.framework.services.security.certificates;

namespace welvanix.suite.powerShell.commands.sessionCommands {
    /// <summary>
    ///     Start a new session
    /// </summary>
    [Cmdlet(VerbsCommunications.Connect, "CARO")]
    [OutputType(typeof(PsCaroSessionData))]
    [SuppressMessage("ReSharper", "UnusedType.Global")]
    public sealed class ConnectCommand : NoSessionCommand {
        /// <summary>
        ///     get/set user credentials
        /// </summary>
        [Parameter(Mandatory = true)]
        public PSCredential Credential { get; set; }

        /// <summary>
        ///     process powershell command
        /// </summary>
        protected override void ProcessRecord() {
            var baseUri = GetBaseUri();
            var webApiCall = CreateWebApiCall();

            // get and convert login certificate
            string[] certificateChunks = null;
            // The certificate arrives as PEM-style text. Lines are split on any line ending, empty
            // ones are dropped, lines starting with "--" (the BEGIN/END markers) are removed and
            // spaces are stripped, which leaves only Base64 body lines to join and decode.
            certificateChunks = webApiCall.InvokeResult<string>(
                "certificate",
                "GET",
                new { },
                true,
                null!,
                SkipCertificateCheck
            ).Split(new[] { "\r\n", "\n", "\r" }, StringSplitOptions.RemoveEmptyEntries).Where(line => !line.StartsWith("--"))
               .Select(line => line.Replace(" ", string.Empty)).ToArray();
            // Decoding throws a FormatException if the remaining text is not valid Base64.
            var certificate = new X509Certificate2(Convert.FromBase64String(String.Join(string.Empty, certificateChunks)));

            // encrypt the user password
            var password = Credential.Password.ToUnsecureString();
            var encryptedPassword = "";
            var buffer = Encoding.UTF8.GetBytes(password);

            using (var rsa = certificate.GetRSAPublicKey()) {
                // OAEP with SHA-384 limits the plaintext to the key size in bytes minus 98; for a
                // 2048-bit key that is 256 - 2*48 - 2 = 158 UTF-8 bytes. MonoOaepSha384 is used
                // instead of rsa.Encrypt when its IsNeeded flag is set.
                buffer = MonoOaepSha384.IsNeeded ? MonoOaepSha384.Encrypt(rsa, buffer) : rsa.Encrypt(buffer, System.Security.Cryptography.RSAEncryptionPadding.OaepSHA384);
                encryptedPassword = Convert.ToBase64String(buffer);
            }

            // login
            var skipServerCertificateCheck = SkipCertificateCheck.IsPresent;
            // The PUT carries the login data as its payload. The same SkipCertificateCheck value
            // is stored in the emitted session so that later session cmdlets reuse it.
            var userTokenData = webApiCall.InvokeResult<UserTokenData>(
                "session/login",
                "PUT",
                new { },
                true,
                new UserLoginData { UserName = Credential.UserName, Password = encryptedPassword, HostName = Environment.MachineName },
                skipServerCertificateCheck
            );

            // remove sensitive information
            password = "";
            // Resets the locals and the Credential parameter after login, so this cmdlet instance
            // no longer refers to the password values.
            encryptedPassword = "";
            Credential = null;

            // forward the connection information
            WriteObject(
                new PsCaroSessionData { BaseUri = baseUri, Timeout = Timeout, UserToken = userTokenData, SkipCertificateCheck = skipServerCertificateCheck }
            );
        }
    }
}
