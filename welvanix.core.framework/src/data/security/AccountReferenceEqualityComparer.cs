using System;
using System.Collections.Generic;
using welvanix.core.framework.constants.security;

namespace welvanix.core.framework.data.security
{
	/// <summary>
	/// Compares account references by id (case-insensitive) and type, with the claim id compared
	/// only for some types.
	/// </summary>
	public sealed class AccountReferenceEqualityComparer : IEqualityComparer<AccountReferenceData>
	{
		public bool Equals(AccountReferenceData x, AccountReferenceData y)
		{
			if (x == null && y == null)
				return true;

			if (x == null || y == null)
				return false;

			if ((!String.Equals(x.Id, y.Id, StringComparison.OrdinalIgnoreCase)) || (x.Type != y.Type))
				return false;

			// For this type the claim id is ignored.
			if (x.Type == (int)AccountReferenceTypes.GuidType)
				return true;

			// Token ids longer than 20 characters match regardless of claim id.
			if (x.Type == (int)AccountReferenceTypes.SidType && (x.Id?.Length > 20))
				return true;

			// A claim id of 0 acts as a wildcard that matches any claim.
			return x.ClaimId == 0 || y.ClaimId == 0 || x.ClaimId == y.ClaimId;
		}

		public int GetHashCode(AccountReferenceData accountReference)
		{
			// The hash uses the same fields Equals always compares. Ids that differ only in case
			// hash the same.
			int result = (accountReference.Id == null ? 1799999977 : StringComparer.OrdinalIgnoreCase.GetHashCode(accountReference.Id) ^ 199999957) ^ accountReference.Type ^ 400000043;
			// The claim id never enters the hash, since a claim id of 0 matches any claim.
			return result;
		}
	}
}
