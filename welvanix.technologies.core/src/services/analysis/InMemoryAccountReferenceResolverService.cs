/*
 * Answers account reference queries from an in-memory table, built once in the constructor from
 * groups of references that belong together, after first trying the well-known-account base class.
 * Each group is filed under each member's type and a key of the form 'claimId\id', compared
 * ignoring case. SID and user members are also filed under '\id'. A lookup fetches a group and
 * picks its member of the wanted type. Translate falls back to this table when base translation
 * fails, ResolveToName and Validate build on Translate, and Remove drops one 'claimId\id' entry.
 */
namespace welvanix.technologies.core.services.analysis
{
	using welvanix.core.framework.data.claim;
	using welvanix.core.framework.data.security;
	using welvanix.core.framework.extensions;
	using welvanix.core.framework.interfaces.claim;
	using welvanix.technologies.core.data;
	using System;
	using System.Collections.Concurrent;
	using System.Collections.Generic;
	using System.Linq;

	public sealed class InMemoryAccountReferenceResolverService : WellKnownAccountReferenceResolverService
	{
		private const int NameAccountReferenceType = 0;

		private const int SidAccountReferenceType = 1;

		private const int UserAccountReferenceType = 2;

		/// <summary>
		/// Maps reference type to key to the whole group that key belongs to. The same group array
		/// is stored under every member's key, unless a merge has replaced it.
		/// </summary>
		private readonly Dictionary<int, Dictionary<string, AccountReferenceData[]>> typedAccountReferences;

		private IClaimCache claimCache;

		/// <summary>
		/// Each inner array is one group. Errors in the per-member steps are logged rather than
		/// thrown, and the member's remaining steps still run where possible.
		/// </summary>
		public InMemoryAccountReferenceResolverService(List<AccountReferenceData[]> allAccountReferences)
		{
			this.typedAccountReferences = new Dictionary<int, Dictionary<string, AccountReferenceData[]>>();
			foreach (var accountReferences in allAccountReferences)
				foreach (var accountReference in accountReferences)
				{
					string key = null;
					Dictionary<string, AccountReferenceData[]> typedAccountReferences = null;
					try
					{
						// A per-type table is created the first time its type appears, and its
						// keys compare ignoring case.
						if (!this.typedAccountReferences.TryGetValue(accountReference.Type, out typedAccountReferences))
						{
							typedAccountReferences = new Dictionary<string, AccountReferenceData[]>(StringComparer.OrdinalIgnoreCase);
							this.typedAccountReferences.Add(accountReference.Type, typedAccountReferences);
						}
					}
					catch (Exception exc)
					{
						this.LogInfo($"accountReference.Type: {accountReference.Type}");
						this.LogError(exc.Message);
					}

					if (typedAccountReferences != null)
					{
						try
						{
							// ClaimId 0 and id S-1-5-18 give the key '0\S-1-5-18'.
							key = $"{accountReference.ClaimId}\\{accountReference.Id}";
							var typedAccountReferenceList = new List<AccountReferenceData>(accountReferences);
							// For an existing key, an old group at least as long as the new one is
							// kept as is. Otherwise, old members missing from the new group
							// (matched on id, claim id and type) are appended. For example, old
							// {A,B} and new {A,C,D} become {A,C,D,B}, while old {A,B} and new
							// {A,B,C} leave {A,B} in place.
							if (typedAccountReferences.TryGetValue(key, out var existingTypedAccountReference))
							{
								if (existingTypedAccountReference.Length >= accountReferences.Length)
									continue;
								var somethingFound = false;
								foreach (var existingReferenceData in existingTypedAccountReference)
								{
									if (!accountReferences.Any(ar => ar.Id == existingReferenceData.Id && ar.ClaimId == existingReferenceData.ClaimId && ar.Type == existingReferenceData.Type))
									{
										typedAccountReferenceList.Add(existingReferenceData);
										somethingFound = true;
									}
								}

								if (somethingFound)
									typedAccountReferences[key] = typedAccountReferenceList.ToArray();
							}
							else
								typedAccountReferences.Add(key, accountReferences);
						}
						catch (Exception exc)
						{
							if (!string.IsNullOrEmpty(key))
								this.LogError("key " + key);
							else
								this.LogError("Key is null");
							this.LogError(exc.Message);
						}

						try
						{
							// SID and user members get an extra alias key without a claim id. Add
							// throws on a repeated alias, which is logged, so the first group
							// filed under an alias keeps it.
							if (accountReference.Type == SidAccountReferenceType || accountReference.Type == UserAccountReferenceType)
								typedAccountReferences.Add(@"\" + accountReference.Id, accountReferences);
						}
						catch (Exception exc)
						{
							this.LogInfo(@"accountReference: \" + accountReference.Id);
							this.LogError(exc.Message);
						}
					}
				}
		}

		protected override bool Validate(AccountReferenceData accountReference)
		{
			var result = base.Validate(accountReference);
			if (!result)
				switch (accountReference.Type)
				{
					// A round trip is tried only when the base check fails, and types other than
					// name and SID throw.
					case NameAccountReferenceType:      result = this.Translate(accountReference, SidAccountReferenceType) != null; break;
					case SidAccountReferenceType:       result = this.Translate(accountReference, NameAccountReferenceType) != null; break;
					default: throw new NotSupportedException($"The account reference type {accountReference.Type} is not supported for validation!");
				}

			return result;
		}

		public override AccountNameData ResolveToName(AccountReferenceData accountReference)
		{
			AccountNameData result = null;
			try
			{
				// Base failures, including exceptions, fall through to the table, whose name-type
				// member becomes the plain Name.
				result = base.ResolveToName(accountReference);
			}
			catch {}

			if (result == null)
			{
				var user = this.Translate(accountReference, NameAccountReferenceType);
				if (user != null)
					result = new AccountNameData { Name = user.Id };
			}

			return result;
		}

		public override AccountReferenceData Translate(AccountReferenceData accountReference, int accountReferenceType)
		{
			// The base is asked twice: first with the reference as given, then with its id reread
			// as a name reference.
			var result = base.Translate(accountReference, accountReferenceType) ?? base.Translate(accountReference.Id.ToAccountReference(NameAccountReferenceType), accountReferenceType);
			if (result == null)
			{
				// Fetched on the first table lookup and kept for later calls.
				this.claimCache = this.claimCache ?? this.ServiceManager.GetFeature<IClaimCache>(logWarningOnNotExisting: true);
				// For a name reference, the group is the id of the first name reference on its
				// claim. Other types use no group.
				var group = accountReference.Type == NameAccountReferenceType ? this.claimCache.GetClaim(accountReference.ClaimId)?.AccountReferences.FirstOrDefault(ar => ar.Type == NameAccountReferenceType)?.Id : null;
				// Keys looked up here always start with claim id 0. Group 'OPS' with id 'svc'
				// gives '0\OPS\svc', and no group gives '0\svc'.
				var scopedKey = string.IsNullOrEmpty(group) ? $"0\\{accountReference.Id}" : $@"0\{group}\{accountReference.Id}";
				// Searches the source type's table, then takes the group's first member of the
				// wanted type, or null if there is none.
				if (this.typedAccountReferences.TryGetValue(accountReference.Type, out var typedAccountReferences))
					if (typedAccountReferences.TryGetValue(scopedKey, out var accountReferences))
						result = accountReferences.FirstOrDefault(ar => ar.Type == accountReferenceType);
			}

			// A copy of the found entry carries the caller's claim id; the table keeps claim id 0.
			if (accountReference.ClaimId > 0 && result?.ClaimId == 0)
				result = new AccountReferenceData { Id = result.Id, Type = result.Type, ClaimId = accountReference.ClaimId };

			return result;
		}

		public void Remove(AccountReferenceData accountReference)
		{
			// Only this type's 'claimId\id' entry is removed. The '\id' alias and the same group
			// under other members' keys stay.
			var key = $"{accountReference.ClaimId}\\{accountReference.Id}";
			if (this.typedAccountReferences.TryGetValue(accountReference.Type, out var typedAccountReferences))
				typedAccountReferences.Remove(key);
		}
	}
}
