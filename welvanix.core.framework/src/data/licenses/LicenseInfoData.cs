using welvanix.core.framework.attributes;
using System;

namespace welvanix.core.framework.data.licenses
{
	/// <summary>
	/// license information structure
	/// </summary>
	[PocoClass]
	public sealed class LicenseInfoData
	{
		/// <summary>
		/// name of the license
		/// </summary>
		public string Name { get; set; }

		/// <summary>
		/// customer of the license
		/// </summary>
		public string Customer { get; set; }

		/// <summary>
		/// id of the license
		/// </summary>
		public string Id { get; set; }

		/// <summary>
		/// generation of the license format. This value is incremented the licensing module changes.
		/// </summary>
		public int Version { get; set; }

		/// <summary>
		/// organization that have issued the license
		/// </summary>
		public string Issuer { get; set; }

		/// <summary>
		/// date when the license has been issued
		/// </summary>
		public DateTime IssueDate { get; set; }

		/// <summary>
		/// count of days the license is valid
		/// </summary>
		public int ValidDays { get; set; }

		/// <summary>
		/// date until maintenance is granted
		/// </summary>
		public DateTime MaintenanceUntil { get; set; }

		/// <summary>
		/// the product edition
		/// </summary>
		public int ProductEdition { get; set; }

		/// <summary>
		/// the count of additional users
		/// </summary>
		public int UserCount { get; set; }
	}
}
