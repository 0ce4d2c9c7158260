using welvanix.core.framework.attributes;
using welvanix.core.framework.data.security;

namespace welvanix.core.framework.data.claim
{
	/// <summary>
	/// data structure of a claim
	/// </summary>
	[PocoClass]
	public sealed class ClaimData
	{
		/// <summary>
		/// gets or sets the id of the claim
		/// </summary>
		public int Id { get; set; }

		/// <summary>
		/// gets or sets the site id of the claim
		/// </summary>
		public int SiteId { get; set; }

		/// <summary>
		/// gets or sets the account references which identify the users which are associated with the <see cref="ClaimData"/>.
		/// </summary>
		public AccountReferenceData[] AccountReferences { get; set; }
	}
}
