using welvanix.core.framework.attributes;
using welvanix.core.framework.interfaces.security;

namespace welvanix.core.framework.data.security
{
	/// <summary>
	/// data structure with login credentials
	/// </summary>
	[PocoClass]
	public sealed class LoginCredentialData
	{
		/// <summary>
		/// gets or sets the display name of the account
		/// </summary>
		public string DisplayName { get; set; }

		/// <summary>
		/// gets or sets the login account id of the <see cref="LoginCredentialData" />
		/// </summary>
		public string AccountReferenceId { get; set; }

		/// <summary>
		/// gets or sets the login account type of the <see cref="LoginCredentialData" />
		/// </summary>
		public int AccountReferenceType { get; set; }

		/// <summary>
		/// gets or sets the claim of the account of the <see cref="LoginCredentialData" />
		/// </summary>
		public string AccountReferenceClaim { get; set; }

		/// <summary>
		/// gets or sets the password of the <see cref="LoginCredentialData" />
		/// </summary>
		public PasswordData Password { get; set; }

		/// <summary>
		/// gets or sets the properties of the <see cref="LoginCredentialData" />. A POCO or a string can be used.
		/// </summary>
		public object Properties { get; set; }
	}
}
