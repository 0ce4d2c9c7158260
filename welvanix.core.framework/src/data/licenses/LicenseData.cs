using welvanix.core.framework.interfaces.security;

namespace welvanix.core.framework.data.licenses
{
	/// <summary>
	/// the data structure containing license information
	/// </summary>
	public sealed class LicenseData : ISignedDocument
	{
		/// <summary>
		/// the information of the license
		/// </summary>
		public LicenseInfoData Info { get; set; }

		/// <summary>
		/// the validity of the license
		/// </summary>
		public LicenseValidityData Validity { get; set; }

		/// <summary>
		/// all scopes defined in the license
		/// </summary>
		public LicenseScopeData[] Scopes { get; set; }

		/// <summary>
		/// all necessary integrity check values of all contained main features in the license
		/// </summary>
		public LicenseItemData[] Items { get; set; }

		/// <summary>
		/// the signature of the license
		/// </summary>
		public string Signature { get; set; }
	}
}
