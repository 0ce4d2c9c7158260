/*
 * Represents one access control entry: the account, rights and mask strings, an access type byte
 * and inheritance bit flags. The computed Is... properties are left out of JSON, so only
 * AccessType and HierarchyFlags are written.
 */
using welvanix.core.framework.attributes;
using welvanix.core.framework.data.security;
using Newtonsoft.Json;
using System.Collections.Generic;

namespace welvanix.core.framework.data.io
{
	[PocoClass]
	public sealed class AccessControlListEntryData
	{
		public AccountReferenceData AccountReference { get; set; }

		public int AccessRightCategoryId { get; set; }

		public string Rights { get; set; }

		public string AccessMask { get; set; }

		/// <summary>
		/// HierarchyFlags bits: 1 is container inherit, 2 object inherit, 4 no propagate, 8 inherit
		/// only. For example, a value of 3 makes both IsContainerInherit and IsObjectInherit true.
		/// </summary>
		[JsonIgnore]
		public bool IsContainerInherit => (this.HierarchyFlags & 1) != 0;

		[JsonIgnore]
		public bool IsObjectInherit => (this.HierarchyFlags & 2) != 0;

		[JsonIgnore]
		public bool IsInheritOnly => (this.HierarchyFlags & 8) != 0;

		[JsonIgnore]
		public bool IsNoPropagateInherit => (this.HierarchyFlags & 4) != 0;

		public bool IsInherited { get; set; }

		public byte AccessType { get; set; }

		/// <summary>
		/// An AccessType other than 0 or 1 makes both IsAllow and IsDeny false.
		/// </summary>
		[JsonIgnore]
		public bool IsAllow => this.AccessType == 0;

		[JsonIgnore]
		public bool IsDeny => this.AccessType == 1;

		public byte HierarchyFlags { get; set; }

		public int Purpose { get; set; }

		public Dictionary<string, string> ExtendedProperties { get; set; }

		public override string ToString()
		{
			return string.Format("{0}-{1}-{2}-[{3}]", this.AccessType, this.Rights, this.HierarchyFlags, this.AccountReference);
		}
	}
}
