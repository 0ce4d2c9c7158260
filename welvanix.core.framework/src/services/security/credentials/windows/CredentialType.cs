/*
 * Credential kinds stored as uint values 0 to 4, with None at zero.
 */
namespace welvanix.core.framework.services.security.credentials.windows
{
	internal enum CredentialType : uint
	{
		None = 0,
		Generic = 1,
		DomainPassword = 2,
		DomainCertificate = 3,
		DomainVisiblePassword = 4,
	}
}
