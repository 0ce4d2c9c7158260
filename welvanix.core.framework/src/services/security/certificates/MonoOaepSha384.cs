using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Digests;
using Org.BouncyCastle.Crypto.Encodings;
using Org.BouncyCastle.Crypto.Engines;
using Org.BouncyCastle.Security;
using System;
using System.Security.Cryptography;

namespace welvanix.core.framework.services.security.certificates
{
    /// <summary>
    /// Mono's RSA has no OAEP padding with SHA-384; under Mono the same padding comes from
    /// BouncyCastle, so data stays exchangeable with .NET on Windows.
    /// </summary>
    public static class MonoOaepSha384
    {
        public static readonly bool IsNeeded = Type.GetType("Mono.Runtime") != null;

        public static byte[] Encrypt(RSA key, byte[] data) => process(true, DotNetUtilities.GetRsaPublicKey(key.ExportParameters(false)), data);

        internal static byte[] Decrypt(RSA key, byte[] data) => process(false, DotNetUtilities.GetRsaKeyPair(key.ExportParameters(true)).Private, data);

        private static byte[] process(bool forEncryption, ICipherParameters key, byte[] data)
        {
            var oaep = new OaepEncoding(new RsaEngine(), new Sha384Digest());
            oaep.Init(forEncryption, key);
            return oaep.ProcessBlock(data, 0, data.Length);
        }
    }
}
