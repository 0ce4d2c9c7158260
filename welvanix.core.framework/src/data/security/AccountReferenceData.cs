using System;

using welvanix.core.framework.attributes;

using Newtonsoft.Json;

namespace welvanix.core.framework.data.security
{
	/// <summary>
	/// Identifies an account by type, id and the claim it belongs to.
	/// </summary>
	[PocoClass]
	public sealed class AccountReferenceData
	{
		public string Id { get; set; }

		public int Type { get; set; }

		private int claimId;

		public int ClaimId {
			get {
				return this.claimId;
			}

			set {
				this.claimId = value;
			}
		}

		/// <summary>
		/// Id of an unknown claim.
		/// </summary>
		public const int UnknownClaimId = 00000000;

		/// <summary>
		/// Id of the internal claim.
		/// </summary>
		public const int InternalClaimId = 00000001;

		/// <summary>
		/// Formats as "Type:Id@ClaimId", e.g. "2:abc@1".
		/// </summary>
		public override string ToString()
		{
			return String.Format("{0}:{1}@{2}", this.Type, this.Id, this.ClaimId);
		}
	}
}
