/*
 * Every Cipher and Decipher overload calls the same transform, and the string forms convert
 * through UTF-8 and Base64. The counter block holds the block index in its first 8 bytes, in the
 * machine's byte order, followed by 8 zero bytes. A new key-stream block is computed every 16
 * bytes.
 */
using welvanix.core.framework.interfaces.security;
using System;
using System.Security.Cryptography;
using System.Text;

namespace welvanix.core.framework.services.security.cyphering
{
    /// <summary>
    /// Symmetric stream cipher: the data is XORed with an AES-CTR key stream whose key is the SHA-256
    /// hash of the key bytes, so ciphering and deciphering are the same operation and keep the length.
    /// </summary>
    public sealed class CipherService : Service, ICipher
    {
        /// <summary>
        /// Processes length bytes starting at startIndex, and the result holds only that range.
        /// </summary>
        public byte[] CipherBytes(byte[] keyBytes, byte[] dataBytes, int startIndex, int length)
        {
            return transform(keyBytes, dataBytes, startIndex, length);
        }

        public byte[] DecipherBytes(byte[] keyBytes, byte[] dataBytes, int startIndex, int length)
        {
            return transform(keyBytes, dataBytes, startIndex, length);
        }

        public byte[] CipherBytes(byte[] keyBytes, byte[] dataBytes)
        {
            return transform(keyBytes, dataBytes, 0, dataBytes.Length);
        }

        public byte[] DecipherBytes(byte[] keyBytes, byte[] dataBytes)
        {
            return transform(keyBytes, dataBytes, 0, dataBytes.Length);
        }

        public string CipherString(string key, string data)
        {
            // Returns Base64 of the ciphered UTF-8 bytes; for example, 5 data bytes give 8 Base64
            // characters.
            return Convert.ToBase64String(CipherBytes(Encoding.UTF8.GetBytes(key), Encoding.UTF8.GetBytes(data)));
        }

        public string DecipherString(string key, string data)
        {
            // Input that is not valid Base64 makes Convert.FromBase64String throw FormatException.
            return Encoding.UTF8.GetString(DecipherBytes(Encoding.UTF8.GetBytes(key), Convert.FromBase64String(data)));
        }

        private static byte[] transform(byte[] keyBytes, byte[] dataBytes, int startIndex, int length)
        {
            var result = new byte[length];
            using (var sha256 = SHA256.Create())
            using (var aes = Aes.Create())
            {
                // Single-block ECB with no padding makes AES act as a plain block function for
                // building the key stream.
                aes.Mode = CipherMode.ECB;
                aes.Padding = PaddingMode.None;
                // SHA-256 yields 32 bytes, so a key of any length becomes an AES-256 key.
                aes.Key = sha256.ComputeHash(keyBytes);
                using (var encryptor = aes.CreateEncryptor())
                {
                    var counter = new byte[16];
                    var keyStream = new byte[16];
                    for (var i = 0; i < length; i++)
                    {
                        if (i % 16 == 0)
                        {
                            // Byte i uses the block for index i / 16; for example, byte 20 uses
                            // counter 1 and key-stream byte 4. BitConverter follows the machine's
                            // byte order, so both sides need the same one.
                            BitConverter.GetBytes((long)(i / 16)).CopyTo(counter, 0);
                            encryptor.TransformBlock(counter, 0, 16, keyStream, 0);
                        }
                        // Applying the same XOR a second time gives back the original bytes.
                        result[i] = (byte)(dataBytes[startIndex + i] ^ keyStream[i % 16]);
                    }
                }
            }
            return result;
        }
    }
}
