namespace welvanix.core.framework.data.io
{
	/// <summary>
	/// data structure containing information about a file system entry
	/// </summary>
	public sealed class FileSystemEntryInformationData
	{
		/// <summary>
		/// gets or sets the fully qualified path name of this item
		/// </summary>
		public string PathName { get; set; }

		/// <summary>
		/// gets or sets the local path name of the entry
		/// </summary>
		public string Name { get; set; }

		/// <summary>
		/// gets or sets a value indicating whether the item is a folder
		/// </summary>
		public bool IsFolder { get; set; }

		/// <summary>
		/// gets the size of the file in bytes
		/// </summary>
		public long FileSize { get; set; }

		/// <summary>
		/// gets or sets a value indicating whether the item is hidden
		/// </summary>
		public bool IsHidden { get; set; }

		/// <summary>
		/// gets or sets a value indicating whether the item is a symbolic link
		/// </summary>
		public bool IsSymlink { get; set; }
	}
}
