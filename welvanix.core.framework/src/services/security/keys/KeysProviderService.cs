/*
 * Supplies named secret strings kept in the current user's registry under
 * Software\<company>\<product>\keys. Load reads or creates a random master key stored under the
 * empty value name. GetKey then returns each named key by deciphering its stored form with that
 * master key, creating and storing a new one on first request, so Load must run before GetKey.
 */
using welvanix.core.framework.attributes;
using welvanix.core.framework.constants.services;
using welvanix.core.framework.interfaces.environment;
using welvanix.core.framework.interfaces.security;
using Microsoft.Win32;
using System;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace welvanix.core.framework.services.security.keys
{
    public sealed class KeysProviderService : Service, IKeysProvider
    {
        [InjectedService(RunLevel.Load)] private IApplicationInfo applicationInfo;

        [InjectedService(RunLevel.Load)] private ICipher cipher;

        private string masterKey;

        /// <summary>
        /// Selects the hex encoding used by writeKey and readKey.
        /// </summary>
        private static readonly bool isUnix = Environment.OSVersion.Platform == PlatformID.Unix;

        public string GetKey(string name)
        {
            if (string.IsNullOrEmpty(name))
                throw new ArgumentException("name");
            // A missing value or a missing registry path gives null, which leads to creating a new
            // random key.
            string deciphered = readKey(name);
            if (string.IsNullOrEmpty(deciphered))
            {
                // The stored value is the ciphered form of a fresh random key; the plain key is
                // only returned, never written.
                deciphered = cipher.CipherString(masterKey, generateKey());
                writeKey(name, deciphered);
            }

            return cipher.DecipherString(masterKey, deciphered);
        }

        protected override void Load()
        {
            base.Load();
            masterKey = readKey(string.Empty);
            if (string.IsNullOrEmpty(masterKey))
            {
                masterKey = generateKey();
                writeKey(string.Empty, masterKey);
            }
        }

        private string generateKey()
        {
            using (RandomNumberGenerator random = RandomNumberGenerator.Create())
            {
                byte[] buffer = new byte[4];
                random.GetBytes(buffer);
                // The length is 50 plus a value from 0 to 24, so keys are 50 to 74 characters
                // long.
                int length = 50 + (int) (BitConverter.ToUInt32(buffer, 0) % 25);
                StringBuilder key = new StringBuilder(length);
                for (int i = 0; i < length; i++)
                {
                    random.GetBytes(buffer);
                    // Each character is a value from 0 to 65534, which includes control characters
                    // and surrogate code units.
                    key.Append((char) (BitConverter.ToUInt32(buffer, 0) % ushort.MaxValue));
                }

                return key.ToString();
            }
        }

        private void writeKey(string name, string key)
        {
            // Each level is opened or created, so the first write builds the whole path.
            using (RegistryKey currentUser = Registry.CurrentUser)
            using (RegistryKey software = currentUser.CreateSubKey("Software"))
            using (RegistryKey company = software.CreateSubKey(applicationInfo.CompanyName))
            using (RegistryKey product = company.CreateSubKey(applicationInfo.ProductName))
            using (RegistryKey keysRoot = product.CreateSubKey("keys"))
            {
                // Mono's registry file (XML) does not keep control characters and lone surrogates: there the key is stored as hex.
                keysRoot.SetValue(name, isUnix ? string.Concat(key.Select(c => ((int)c).ToString("x4"))) : key, RegistryValueKind.String);
            }
        }

        private string readKey(string name)
        {
            try
            {
                // OpenSubKey returns null for a missing level, so the next call on it throws
                // NullReferenceException, which the catch turns into a null result meaning not
                // found.
                using (RegistryKey currentUser = Registry.CurrentUser)
                using (RegistryKey software = currentUser.OpenSubKey("Software"))
                using (RegistryKey company = software.OpenSubKey(applicationInfo.CompanyName))
                using (RegistryKey product = company.OpenSubKey(applicationInfo.ProductName))
                using (RegistryKey keysRoot = product.OpenSubKey("keys"))
                {
                    var key = (string) keysRoot.GetValue(name);
                    // On Unix, every 4 hex digits become one character, so "00410062" gives "Ab";
                    // a missing value stays null, and on other platforms the value is returned as
                    // stored.
                    return isUnix && key != null ? new string(Enumerable.Range(0, key.Length / 4).Select(i => (char)Convert.ToInt32(key.Substring(i * 4, 4), 16)).ToArray()) : key;
                }
            }
            catch (NullReferenceException ex)
            {
                LogError("Key for " + name + " not found: " + ex.Message);
                return null;
            }
        }
    }
}
