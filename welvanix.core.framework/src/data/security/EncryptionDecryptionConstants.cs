namespace welvanix.core.framework.data.security
{
	/// <summary>
	/// Certificate ids for password data: the built-in password certificate's public part encrypts,
	/// its private part decrypts.
	/// </summary>
	public enum EncryptionDecryptionConstants
	{
		PreferMyCertificateForEncryption = 1,
		DefaultDecryption = 2
	}
}
