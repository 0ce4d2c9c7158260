/*
 * Holds one file or directory kept in memory: its path, last modify time, content bytes and access
 * control list.
 */
using welvanix.core.framework.data.io;
using System;

namespace welvanix.core.framework.data.io
{
	public sealed class InMemoryFileSystemEntryData
	{
		public bool IsDirectory { get; set; }

		public string Path { get; set; }

		public DateTime LastModifyTime { get; set; }

		public byte[] FileBytes { get; set; }

		public AccessControlListData Acl { get; set; }

	}
}
