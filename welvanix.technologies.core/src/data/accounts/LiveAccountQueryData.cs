using welvanix.core.framework.attributes;
using welvanix.core.framework.data.security;

namespace welvanix.technologies.core.data.accounts
{
	/// <summary>
	/// Request to read account data live from a technology. Only the listed accounts and properties
	/// are requested.
	/// </summary>
	[PocoClass]
	public sealed class LiveAccountQueryData
	{

		/// <summary>
		/// Gets or sets the user identifier that has invoked the query.
		/// </summary>
		public int UserId { get; set; }

		/// <summary>
		/// Gets or sets the technology for which accounts should be read.
		/// </summary>
		public int TechnologyId { get; set; }

		/// <summary>
		/// Gets or sets the identifier of the object claim.
		/// </summary>
		public int ClaimId { get; set; }

		/// <summary>
		/// Gets or the account references for which additional data should be extracted.
		/// </summary>
		public AccountReferenceData[] AccountReferences { get; set; }

		/// <summary>
		/// Gets or sets the account properties that should be read.
		/// The stae and group member data should be always returned.
		/// </summary>
		public PropertyData[] Properties { get; set; }
	}
}
