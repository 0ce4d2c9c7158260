namespace welvanix.core.framework.data.io
{
	/// <summary>
	/// data structure containing information about a shared resource
	/// </summary>
	public sealed class FileSystemShareInformationData
	{
		/// <summary>
		/// gets or sets an  <see cref="System.Uri" /> to access the shared resource
		/// </summary>
		public string Uri { get; set; }

		/// <summary>
		/// gets or sets the local path to the share
		/// </summary>
		public string LocalPath { get; set; }

		/// <summary>
		/// gets or sets the name of the share
		/// </summary>
		public string Name { get; set; }

		/// <summary>
		/// gets or sets the description of the share
		/// </summary>
		public string Description { get; set; }

		/// <summary>
		/// gets or sets the maximum number of concurrent user connected to the share
		/// </summary>
		/// <value>-1 indicates to allow unlimited users</value>
		public int MaxUses { get; set; }

		/// <summary>
		/// gets or sets the number of files included in the share
		/// </summary>
		public int FileCount { get; set; }

		/// <summary>
		/// gets or sets the aggregated size of all files included in the share
		/// </summary>
		public long FileSize { get; set; }
	}
}
