using welvanix.core.framework.attributes;
using welvanix.core.framework.extensions;
using welvanix.core.framework.interfaces.security;

using Newtonsoft.Json;

using System;
using System.Security;

namespace welvanix.core.framework.data.security
{
	/// <summary>
	/// data structure containing a password value
	/// </summary>
	[PocoClass]
	public sealed class PasswordData
	{
		/// <summary>
		/// Initializes new instance of the <see cref="PasswordData" /> class.
		/// </summary>
		/// <remarks>
		/// only for internal use
		/// </remarks>
		private PasswordData()
		{
			// Parameterless constructor used for deserialization; Data is filled from the "Data"
			// JSON property.
			this.Data = null;
		}

		/// <summary>
		/// Initializes new instance of the <see cref="PasswordData" /> class.
		/// </summary>
		/// <param name="encryptedPassword">the encrypted password</param>
		public PasswordData(string encryptedPassword)
		{
			// The value is stored as given and must already be encrypted.
			this.Data = encryptedPassword;
		}

		/// <summary>
		/// Initializes new instance of the <see cref="PasswordData" /> class.
		/// </summary>
		/// <param name="certificates">the certificate module to use for encryption</param>
		/// <param name="password">the password to encrypt</param>
		public PasswordData(ICertificates certificates, SecureString password)
		{
			// The plain text is produced from the SecureString only to pass it to the encryption
			// call.
			this.Data = certificates.Encrypt(password.ToUnsecureString(), (int)EncryptionDecryptionConstants.PreferMyCertificateForEncryption);
		}

		/// <summary>
		/// gets the encrypted password value
		/// </summary>
		[JsonProperty("Data")]
		public string Data { get; private set; }

		/// <summary>
		/// gets decrypted password
		/// </summary>
		/// <param name="certificates">the certificates module to use for decryption</param>
		/// <returns>
		/// the decrypted value or <c>null</c> if the <paramref name="certificates" /> is <c>null</c>
		/// </returns>
		public string GetPassword(ICertificates certificates)
		{
			// Without a certificates module no decryption is attempted and null is returned.
			if (certificates == null)
				return null;

			return certificates.Decrypt(this.Data, (int)EncryptionDecryptionConstants.DefaultDecryption);
		}

		/// <summary>
		/// gets the hash of the password value
		/// </summary>
		/// <param name="hashing">an <see cref="IHashing" /> module</param>
		/// <param name="certificates">a certificate store module</param>
		/// <returns>
		/// a base64 encoded hash value of the decrypted password value
		/// </returns>
		public string GetHash(IHashing hashing, ICertificates certificates)
		{
			// The password is decrypted first and the decrypted value is hashed, so a null
			// certificates module passes null to the hashing call.
			return Convert.ToBase64String(hashing.GenerateHash(this.GetPassword(certificates)));
		}
	}
}
