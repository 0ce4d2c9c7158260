/*
 * Registers a new login credential without sending the password as plain text. It first downloads
 * the server's certificate and takes its RSA public key. It then encrypts the UTF-8 password with
 * OAEP SHA-384 and sends the Base64 ciphertext, together with the account reference fields, in a
 * PUT to credentials. The integer the server returns is written out.
 */
using System;
using System.Linq;
using System.Management.Automation;
using System.Security;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using welvanix.core.framework.extensions;
using welvanix.core.framework.services.communication;
using welvanix.suite.powerShell.commands.baseCommands;
using welvanix.suite.webApi.data;
using welvanix.core.framework.services.security.certificates;

namespace welvanix.suite.powerShell.commands.certificateCommands
{
    [Cmdlet(VerbsCommon.New, "CaroCredential")]
    [OutputType(typeof(int))]
    public class NewCredentialCommand : SessionCommand
    {
        [Parameter(Mandatory = true)]
        public string UserReferenceId { get; set; }

        [Parameter(Mandatory = true)]
        public int UserReferenceType { get; set; }

        [Parameter(Mandatory = true)]
        public string UserReferenceClaim { get; set; }

        [Parameter(Mandatory = true)]
        public SecureString Password { get; set; }
        
        /// <summary>
        /// Method to do the action for new credential command.
        /// </summary>
        protected override void ProcessRecord()
        {
            // The certificate text is reduced to bare Base64. It is split into lines on any line
            // ending, lines starting with "--" (the PEM BEGIN/END markers) are dropped, spaces are
            // removed, and the rest is joined. This request carries no session id.
            var base64publicCert = string.Join(string.Empty,
                CreateWebApiMethodCall().InvokeResult<string>("certificate", WebApiMethodCall.Get,
                        new {}, true, null, CaroSession.SkipCertificateCheck).Split(new[] { "\r\n", "\n", "\r" }, StringSplitOptions.RemoveEmptyEntries)
                    .Where(line => !line.StartsWith("--"))
                    .Select(line => line.Replace(" ", string.Empty)).ToArray());

            // The joined Base64 is decoded to DER bytes, from which the certificate object is
            // built.
            var publicCert = new X509Certificate2(Convert.FromBase64String(base64publicCert));
            
            var unsecuredPassword = Password.ToUnsecureString();


            var sourceBytes = Encoding.UTF8.GetBytes(unsecuredPassword);
            using (var publicKey = publicCert.GetRSAPublicKey())
            {
                // When MonoOaepSha384.IsNeeded is true, that helper does the encryption; otherwise
                // the platform RSA Encrypt with OaepSHA384 padding is used. Both take the same
                // public key and plaintext bytes.
                sourceBytes = MonoOaepSha384.IsNeeded ? MonoOaepSha384.Encrypt(publicKey, sourceBytes) : publicKey.Encrypt(sourceBytes, System.Security.Cryptography.RSAEncryptionPadding.OaepSHA384);
                // From here on, unsecuredPassword holds the Base64 ciphertext, not the password,
                // and that is what goes into EncryptedPassword.
                unsecuredPassword = Convert.ToBase64String(sourceBytes);
            }

            var defintion = new LoginCredentialDefinitionData
            {
                AccountReferenceId = UserReferenceId,
                AccountReferenceType = UserReferenceType,
                AccountReferenceClaim = UserReferenceClaim,
                EncryptedPassword = unsecuredPassword
            };

            // The definition is the PUT body, and the session id identifies the caller.
            var data = CreateWebApiMethodCall()
                .InvokeResult<int>("credentials", WebApiMethodCall.Put,
                    new { SessionId = CaroSession.UserToken.Session.SessionId }, true, defintion, CaroSession.SkipCertificateCheck);

            WriteObject(data);
        }
    }
}
