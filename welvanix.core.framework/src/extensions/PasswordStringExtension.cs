using System;
using System.Text;
using welvanix.core.framework.interfaces.security;

namespace welvanix.core.framework.extensions
{
    /// <summary>
    ///     Provides extension methods for the <see cref="string"/> class to decipher or cipher
    ///     password contents.
    /// </summary>
    public static class PasswordStringExtension
    {
        private const string More = "<PASSWORD_CIPHER_KEY>";

        /// <summary>
        /// Gets a cyphered variant of the given password using a
        /// password cipher.
        /// </summary>
        ///
        /// <param name="password">
        ///     The clear text password to cipher.
        /// </param>
        /// 
        /// <param name="cipher">
        ///     The cipher instance that should be used to cipher the password.
        /// </param>
        /// 
        /// <returns>
        /// A cyphered variant of the password as an information string.
        /// </returns>
        ///
        public static string GetPasswordCyphered(this string password, ICipher cipher)
        {
            // The cipher key is derived from More and the full name of System.String.
            // GetPasswordClearText must derive it the same way.
            var key = cipher.CipherString(Encoding.ASCII.GetString(cipher.DecipherBytes(Encoding.UTF8.GetBytes(typeof(string).FullName), Encoding.UTF8.GetBytes(More))), password);
            // The format is the ciphered hash of the key, a '\0' separator, then the ciphered
            // password.
            return cipher.CipherString(More, key.GetHashCode().ToString()) + '\0' + key;
        }

        /// <summary>
        /// Gets a clear password from the given cyphered password using the password cipher.
        /// </summary>
        /// 
        /// <param name="password">
        ///     The cyphered password to decipher.
        /// </param>
        /// 
        /// <param name="cipher">
        ///     The cipher instance that should be used to decipher the password.
        /// </param>
        /// 
        /// <returns>
        /// The clear text password as an information string, or the given password unchanged
        /// if it does not contain a valid cyphered password.
        /// </returns>
        ///
        public static string GetPasswordClearText(this string password, ICipher cipher)
        {
            // Input without exactly one '\0' is not treated as ciphered.
            var parts = password.Split('\0');
            // Decipher only if the first part yields an integer equal to the second part's string
            // hash. This relies on GetHashCode returning the same value here as when ciphering.
            if (parts.Length == 2 && int.TryParse(cipher.DecipherString(More, parts[0]), out var hash) && parts[1].GetHashCode() == hash)
                return cipher.DecipherString(Encoding.ASCII.GetString(
                    cipher.DecipherBytes(Encoding.UTF8.GetBytes(typeof(string).FullName),
                        Encoding.UTF8.GetBytes(More))), parts[1]);
            // Input that fails any check is returned unchanged, so clear-text passwords pass
            // through.
            return password;
        }
    }
}
