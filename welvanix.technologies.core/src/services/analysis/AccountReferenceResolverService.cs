/*
 * Converts account references between a name form (type 0) and a SID form (type 1). It asks the
 * well-known-account base class first, then falls back to Windows SID translation or to registered
 * type resolvers. Resolvers sit in a two-level table keyed by source type, then destination type,
 * and Translate returns the first non-null answer from the list for a pair. Validate and
 * ResolveToName build on Translate or on base results. ResolveToName may also consult an
 * IClaimCache that it fetches from the service manager only when a domain lookup needs it.
 */
namespace welvanix.technologies.core.services.analysis
{
	using welvanix.core.framework.data.security;
	using welvanix.core.framework.extensions;
	using welvanix.core.framework.interfaces.claim;
	using welvanix.technologies.core.data;
	using welvanix.technologies.core.data.accounts;
	using System;
	using System.Collections.Generic;
	using System.Linq;
	using System.Security.Principal;

	public sealed class AccountReferenceResolverService : WellKnownAccountReferenceResolverService
	{
		private const int NameAccountReferenceType = 0;

		private const int SidAccountReferenceType = 1;

		/// <summary>
		/// Maps source type to destination type to the resolvers for that pair, in registration
		/// order.
		/// </summary>
		private readonly Dictionary<int, Dictionary<int, List<IAccountReferenceTypeResolver>>> accountReferenceTypeResolvers = new Dictionary<int, Dictionary<int, List<IAccountReferenceTypeResolver>>>();

		/// <summary>
		/// Kept once found. If the feature does not exist, it stays null and is requested again on
		/// the next call that needs it.
		/// </summary>
		private IClaimCache claimCache;

		protected override bool Validate(AccountReferenceData accountReference)
		{
			// A round trip is tried only when the base check fails. A name is valid if it
			// translates to a SID, and a SID if it translates to a name.
			var result = base.Validate(accountReference);
			if (!result)
				switch (accountReference.Type)
				{
					case NameAccountReferenceType:      result = this.Translate(accountReference, SidAccountReferenceType) != null; break;
					case SidAccountReferenceType:       result = this.Translate(accountReference, NameAccountReferenceType) != null; break;
					// Types other than name and SID are rejected here, even when resolvers are
					// registered for them.
					default: throw new NotSupportedException($"The account reference type {accountReference.Type} is not supported for validation!");
				}

			return result;
		}

		public override void RegisterAccountReferenceTypeResolver(IAccountReferenceTypeResolver accountReferenceTypeResolver)
		{
			// Inner tables are created on demand, so resolvers for different pairs can be
			// registered in any order.
			if (!this.accountReferenceTypeResolvers.TryGetValue(accountReferenceTypeResolver.SourceAccountReferenceType, out var sourceAccountReferenceTypeResolvers))
			{
				sourceAccountReferenceTypeResolvers = new Dictionary<int, List<IAccountReferenceTypeResolver>>();
				this.accountReferenceTypeResolvers[accountReferenceTypeResolver.SourceAccountReferenceType] = sourceAccountReferenceTypeResolvers;
			}

			if (!sourceAccountReferenceTypeResolvers.TryGetValue(accountReferenceTypeResolver.DestinationAccountReferenceType, out var destinationAccountReferenceTypeResolver))
			{
				destinationAccountReferenceTypeResolver = new List<IAccountReferenceTypeResolver>();
				sourceAccountReferenceTypeResolvers[accountReferenceTypeResolver.DestinationAccountReferenceType] = destinationAccountReferenceTypeResolver;
			}

			// The duplicate check compares concrete runtime types. A second instance of a class
			// already registered for this pair is ignored, while a different class is appended and
			// tried after the earlier ones.
			if (destinationAccountReferenceTypeResolver.All(resolver => resolver.GetType() != accountReferenceTypeResolver.GetType()))
				destinationAccountReferenceTypeResolver.Add(accountReferenceTypeResolver);
		}

		public override AccountNameData ResolveToName(AccountReferenceData accountReference)
		{
			var result = base.ResolveToName(accountReference);
			// The base answer stands unless the reference is a SID and the base either knew
			// nothing or returned only a predefined well-known name.
			if (accountReference.Type == SidAccountReferenceType && (result == null || result.PredefinedName != null))
			{
				IdentityReference name = null;
				if (result?.PredefinedName != null)
				{
					var wellKnownSid = this.GetWellKnownSid(accountReference);
					// Only patterns containing '+' take the domain path. The domain part is the id
					// cut at its last '-', so S-1-5-21-7-8-9-512 yields S-1-5-21-7-8-9.
					if (wellKnownSid.Pattern.IndexOf('+') >= 0)
					{
						this.claimCache = this.claimCache ?? this.ServiceManager.GetFeature<IClaimCache>(logWarningOnNotExisting: false);
						var domainSid = accountReference.Id.Substring(0, accountReference.Id.LastIndexOf('-'));
						// A result of 0 means the domain SID is unknown, both when the cache lacks
						// it and when there is no cache at all.
						var domainClaimId = this.claimCache?.GetClaimId(AccountReferenceExtension.ToAccountReference(domainSid, SidAccountReferenceType)) ?? 0;
						if (domainClaimId > 0)
						{
							var claim = this.claimCache.GetClaim(domainClaimId);
							// If the domain's claim carries a name reference, the predefined name
							// is returned with Name left null, so callers read PredefinedName.
							if (claim?.AccountReferences?.FirstOrDefault(ar => ar.Type == NameAccountReferenceType) != null)
								return new AccountNameData { Name = null, PredefinedName = wellKnownSid.Name };
						}

						new SecurityIdentifier(accountReference.Id).Translate(typeof(NTAccount));

						return new AccountNameData { Name = null, PredefinedName = wellKnownSid.Name };
					}
				}

				// Reached for a SID the base did not know, or for a predefined SID whose pattern
				// has no '+'. The Windows account name replaces the base result, and translation
				// errors propagate to the caller.
				name = new SecurityIdentifier(accountReference.Id).Translate(typeof(NTAccount));
				result = new AccountNameData { Name = name.Value };
			}

			return result;
		}

		public override AccountReferenceData Translate(AccountReferenceData accountReference, int accountReferenceType)
		{
			// When the source and target types are the same, the instance passed in is returned
			// unchanged, without consulting the base or the resolvers.
			if (accountReference.Type == accountReferenceType)
				return accountReference;
			var result = base.Translate(accountReference, accountReferenceType);
			if (result == null)
			{
				// Resolvers are tried in order. One that throws or returns null is passed over and
				// the next one is asked.
				if (this.accountReferenceTypeResolvers.TryGetValue(accountReference.Type, out var sourceAccountReferenceTypeResolvers))
					if (sourceAccountReferenceTypeResolvers.TryGetValue(accountReferenceType, out var destinationAccountReferenceTypeResolvers))
						foreach (var destinationAccountReferenceTypeResolver in destinationAccountReferenceTypeResolvers)
						{
							try
							{
								result = destinationAccountReferenceTypeResolver.Resolve(accountReference);
								if (result != null)
									return result;
							}
							catch {}
						}

				// Reached when no resolver is registered for the pair or every resolver failed, so
				// this fallback never yields null.
				throw new NotImplementedException($"Resolving from account reference type {accountReference.Type} to type {accountReferenceType} is not implemented.");
			}

			return result;
		}
	}
}
