using System;

namespace welvanix.core.framework.data.licenses
{
	/// <summary>
	/// license data with optional checksum for verification
	/// </summary>
	public sealed class LicenseItemData
	{
		/// <summary>
		/// Feature licensed for a product with its own validity window.
		/// </summary>
		public string ProductId { get; set; }

		public string Name { get; set; }

		/// <summary>
		/// Gets or sets the validity of the license feature.
		/// </summary>
		public DateTime ValidSince { get; set; }

		/// <summary>
		/// Gets or sets the validity of the license feature.
		/// </summary>
		public DateTime ValidUntil { get; set; }

		/// <summary>
		/// Gets or sets the features value.
		/// </summary>
		public object Features { get; set; }
	}
}
