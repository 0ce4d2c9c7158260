/*
 * Represents an access control list: a technology id, owner account, protected flag, entries and
 * extended string properties.
 */
using welvanix.core.framework.attributes;
using welvanix.core.framework.data.security;
using System.Collections.Generic;

namespace welvanix.core.framework.data.io
{
	[PocoClass]
	public sealed class AccessControlListData
	{
		public int TechnologyId { get; set; }

		public AccountReferenceData OwnerAccountReference { get; set; }

		public bool IsProtected { get; set; }

		public AccessControlListEntryData[] Aces { get; set; }

		public Dictionary<string, string> ExtendedProperties { get; set; }
	}
}
