using welvanix.core.framework.attributes;

using System;

namespace welvanix.core.framework.data.licenses
{
	/// <summary>
	/// represents the validity of a license
	/// </summary>
	[PocoClass]
	public sealed class LicenseValidityData
	{
		/// <summary>
		/// the id of the license
		/// </summary>
		public string LicenseId { get; set; }

		/// <summary>
		/// the date since the license is valid
		/// </summary>
		public DateTime ValidSince { get; set; }

		/// <summary>
		/// the expiry date of the license
		/// </summary>
		public DateTime ValidUntil { get; set; }
	}
}
