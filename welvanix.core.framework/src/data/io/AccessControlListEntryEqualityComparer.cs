/*
 * Compares access control entries by account reference, access type, access mask, hierarchy flags,
 * inherited flag and extended properties. AccountReferenceEqualityComparer decides when two
 * account references match. Rights, AccessRightCategoryId and Purpose play no part in equality.
 */
using welvanix.core.framework.data.security;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;

namespace welvanix.core.framework.data.io
{
	public sealed class AccessControlListEntryEqualityComparer : IEqualityComparer<AccessControlListEntryData>
	{
		private readonly AccountReferenceEqualityComparer accountReferenceComparer = new AccountReferenceEqualityComparer();

		/// <summary>
		/// Two null dictionaries are equal. One null and one non-null dictionary are unequal, even
		/// if the non-null one is empty. Once counts and key sets match, each value is compared as
		/// a string.
		/// </summary>
		private bool dictionariesEqual(Dictionary<string, string> x, Dictionary<string, string> y)
		{
			if (x == null && y == null)
				return true;

			if (x == null || y == null)
				return false;

			if (x.Count != y.Count)
				return false;

			if (x.Keys.Except(y.Keys).Any())
				return false;

			if (y.Keys.Except(x.Keys).Any())
				return false;

			foreach (string key in x.Keys)
			{
				if (x[key] != y[key])
					return false;
			}

			return true;
		}

		public bool Equals(AccessControlListEntryData x, AccessControlListEntryData y)
		{
			if (x == null && y == null)
				return true;

			if ((x == null) || (y == null))
				return false;

			return this.accountReferenceComparer.Equals(x.AccountReference, y.AccountReference)
				&& (x.AccessType == y.AccessType)
				&& (x.AccessMask == y.AccessMask)
				&& (x.HierarchyFlags == y.HierarchyFlags)
				&& (x.IsInherited == y.IsInherited)
				&& this.dictionariesEqual(x.ExtendedProperties, y.ExtendedProperties);
		}

		/// <summary>
		/// Extended properties are serialized ordered by key, so the same pairs added in a
		/// different order give the same hash. A null AccessMask contributes 0.
		/// </summary>
		public int GetHashCode(AccessControlListEntryData obj)
		{
			// The hash uses AccessMask like Equals; Rights is not compared.
			return this.accountReferenceComparer.GetHashCode(obj.AccountReference)
				^ obj.AccessType.GetHashCode()
				^ (obj.AccessMask?.GetHashCode() ?? 0)
				^ obj.HierarchyFlags.GetHashCode()
				^ obj.IsInherited.GetHashCode()
				^ JsonConvert.SerializeObject(obj.ExtendedProperties?.OrderBy(kv => kv.Key, StringComparer.Ordinal)).GetHashCode();
		}

		/// <summary>
		/// The account hash is shifted into the upper 32 bits and OR-ed with the other fields. For
		/// example, hash1 = 1 and hash2 = 5 give 0x0000000100000005. This hash uses Rights and the
		/// unordered extended properties.
		/// </summary>
		public long GetLongHashCode(AccessControlListEntryData obj)
		{
			long hash1 = this.accountReferenceComparer.GetHashCode(obj.AccountReference);
			long hash2 = obj.AccessType.GetHashCode()
				^ obj.Rights.GetHashCode()
				^ obj.HierarchyFlags.GetHashCode()
				^ obj.IsInherited.GetHashCode()
				^ JsonConvert.SerializeObject(obj.ExtendedProperties).GetHashCode();

			return (hash1 << 32) | hash2;
		}
	}
}
