/*
 * Loads a script library from bytes that are either plain JSON text or ciphered, using the
 * ICertificates and ICipher features taken from the service manager. The bytes are decoded,
 * deciphered when they do not look like JSON, verified against a signature, and only then
 * deserialized into ScriptLibraryData. A private helper reads a PEM-style certificate stored as a
 * manifest resource of the executing assembly.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using welvanix.core.framework.data.scripting.library;
using welvanix.core.framework.interfaces.security;
using welvanix.core.framework.services;
using Newtonsoft.Json;

namespace welvanix.core.framework.extensions
{
    public static class ScriptLibraryDataExtension
    {
        /// <summary>
        /// Deciphering comes before verification, so the signature check always sees the decoded
        /// text.
        /// </summary>
        public static ScriptLibraryData LoadScriptLibrary(this ServiceManager serviceManager, byte[] libraryBytes)
        {
            var iCertificates = serviceManager.GetFeature<ICertificates>();
            var iCipher = serviceManager.GetFeature<ICipher>();

            string libraryContent;
            try
            {
                // A null array makes GetString throw, and the catch then sends it down the
                // decipher path.
                libraryContent = Encoding.UTF8.GetString(libraryBytes);
                // Plain content is recognised by a leading `{"`; anything else, including
                // undecodable bytes, is treated as ciphered and decrypted.
                if (!libraryContent.StartsWith(@"{""", StringComparison.OrdinalIgnoreCase))
                {
                    libraryContent = null;
                }
            }
            catch
            {
                libraryContent = null;
            }

            if (string.IsNullOrEmpty(libraryContent))
            {
                // The key is the UTF-8 bytes of a constant string, and the deciphered bytes are
                // decoded as UTF-8 again.
                libraryContent = Encoding.UTF8.GetString(iCipher.DecipherBytes(Encoding.UTF8.GetBytes("SCRIPT_LIBRARY_KEY_PLACEHOLDER"), libraryBytes));
            }

            // Content failing signature verification yields null instead of a library.
            var isVerified = iCertificates.VerifySignedDocumentContent(libraryContent, 8);
            if (!isVerified)
                return null;

            // Content that verifies but is not valid JSON for ScriptLibraryData throws here
            // instead of returning null.
            return JsonConvert.DeserializeObject<ScriptLibraryData>(libraryContent);
        }

        /// <summary>
        /// A missing resource gives a null stream, and the StreamReader constructor throws on it;
        /// the catch turns that into a null result.
        /// </summary>
        private static X509Certificate2 loadCertificate(string resourceName)
        {
            try
            {
                using (var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(resourceName))
                using (var reader = new StreamReader(stream))
                {
                    // PEM armor lines starting with "--" and all whitespace are removed before
                    // base64 decoding; any failure returns null.
                    var certificateText = reader.ReadToEnd()
                        .Replace("\r", string.Empty)
                        .Split(new[] { "\n" }, StringSplitOptions.RemoveEmptyEntries)
                        .Where(line => !line.StartsWith("--", StringComparison.Ordinal))
                        .Select(line => line.Replace(" ", string.Empty))
                        .ToArray();

                    // The remaining lines are joined with no separator into one base64 string.
                    return new X509Certificate2(Convert.FromBase64String(string.Join(string.Empty, certificateText)));
                }
            }
            catch
            {
                return null;
            }
        }
    }
}
