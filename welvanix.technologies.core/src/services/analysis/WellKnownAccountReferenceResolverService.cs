/*
 * Recognizes well-known security identifiers and translates account names into SID references. A
 * SID reference (type 1) is matched against a table of regular expressions to decide whether it is
 * well-known and global, and which predefined name it has. A name reference (type 0) is translated
 * on the local machine first. If that throws and the reference's claim yields a domain, the
 * service finds a system for that claim in system storage, impersonates an entry point credential
 * and translates again. In that path, domain-relative SIDs are rewritten onto the claim's own
 * domain SID. System ids per claim and domain SIDs per claim name are cached in concurrent maps.
 */
using welvanix.core.framework.extensions;
using welvanix.technologies.core.data;
using welvanix.technologies.core.data.accounts;
using welvanix.technologies.core.data.analyzer;
using welvanix.technologies.core.data.configuration;
using welvanix.technologies.core.data.scanner;
using welvanix.technologies.core.interfaces.accounts;
using welvanix.technologies.core.interfaces.analysis;
using welvanix.technologies.core.interfaces.configuration;
using System;
using System.Collections.Concurrent;
using System.DirectoryServices;
using System.Linq;
using System.Security.Principal;


namespace welvanix.technologies.core.services.analysis
{
	public class WellKnownAccountReferenceResolverService : welvanix.core.framework.services.Service, welvanix.technologies.core.interfaces.accounts.IAccountReferenceResolver, welvanix.core.framework.interfaces.services.IFeature, welvanix.technologies.core.interfaces.analysis.IWellKnownAccountDetector
	{
		/// <summary>
		/// Maps claim name to account domain SID, compared case-insensitively and filled by
		/// getClaimSid.
		/// </summary>
		private readonly System.Collections.Concurrent.ConcurrentDictionary<string, string> claimSids = new System.Collections.Concurrent.ConcurrentDictionary<string, string>(System.StringComparer.OrdinalIgnoreCase);

		/// <summary>
		/// Maps claim id to the matched system and entry point ids. Failed lookups are removed, so
		/// the next call searches again.
		/// </summary>
		private readonly System.Collections.Concurrent.ConcurrentDictionary<int, WellKnownAccountReferenceResolverService.SystemIdsData> claimSystemIds = new System.Collections.Concurrent.ConcurrentDictionary<int, WellKnownAccountReferenceResolverService.SystemIdsData>();

		/// <summary>
		/// Fetched lazily from the service manager on the first claim fallback, like the two fields
		/// below.
		/// </summary>
		protected welvanix.core.framework.interfaces.claim.IClaimCache jc;

		private welvanix.technologies.core.interfaces.configuration.ISystemStorage systemStorage;

		private welvanix.core.framework.interfaces.security.IThreadCredentialImpersonation threadCredentialImpersonation;

		public virtual void RegisterAccountReferenceTypeResolver(welvanix.technologies.core.data.accounts.IAccountReferenceTypeResolver accountReferenceTypeResolver)
		{
		}

		/// <summary>
		/// Only well-known SIDs get a name, returned as PredefinedName from the table with Name
		/// left null. Any other reference gives null.
		/// </summary>
		public virtual AccountNameData ResolveToName(welvanix.core.framework.data.security.AccountReferenceData accountReference)
		{
			WellKnownSidData wellKnownSid = GetWellKnownSid(accountReference);
			if (wellKnownSid != null)
			{
				return new AccountNameData
				{
					Name = null,
					PredefinedName = wellKnownSid.Name
				};
			}

			return null;
		}

		public virtual welvanix.core.framework.data.security.AccountReferenceData Translate(welvanix.core.framework.data.security.AccountReferenceData accountReference, int accountReferenceType)
		{
			// Only name-to-SID translation (type 0 to type 1) is handled; every other combination
			// gives null.
			if (accountReference.Type != 0 || accountReferenceType != 1)
				return null;
			return this.translateWellKnownNameToSid(accountReference);
		}

		public welvanix.technologies.core.data.WellKnownSidData GetWellKnownSid(welvanix.core.framework.data.security.AccountReferenceData accountReference)
		{
			// Only SID references are examined, and the first table entry whose regex matches
			// wins, so table order matters.
			if (accountReference.Type == 1)
			{
				foreach (WellKnownSidData wellKnownSid in welvanix.technologies.core.constants.WellKnownAccountReferences.WellKnownSids)
				{
					if (wellKnownSid.Regex.IsMatch(accountReference.Id))
						return wellKnownSid;
				}
			}
			return null;
		}

		public bool IsWellKnownAccount(welvanix.core.framework.data.security.AccountReferenceData accountReference)
		{
			return GetWellKnownSid(accountReference) != null;
		}

		public bool IsGlobalWellKnownAccount(welvanix.core.framework.data.security.AccountReferenceData accountReference)
		{
			// A reference that is not well-known gives false instead of a null error.
			return GetWellKnownSid(accountReference)?.IsGlobal ?? false;
		}

		protected virtual bool Validate(welvanix.core.framework.data.security.AccountReferenceData accountReference)
		{
			return IsWellKnownAccount(accountReference);
		}

		private welvanix.core.framework.data.security.AccountReferenceData translateWellKnownNameToSid(welvanix.core.framework.data.security.AccountReferenceData accountReference)
		{
			string domain = null;
			try
			{
				// When the claim yields no domain, the bare account name is translated.
				domain = welvanix.core.framework.extensions.AccountReferenceExtension.GetClaim(accountReference, base.ServiceManager);
				var sid = ((System.Security.Principal.SecurityIdentifier)((string.IsNullOrEmpty(domain) == true) ? new System.Security.Principal.NTAccount(accountReference.Id) : new System.Security.Principal.NTAccount(domain, accountReference.Id)).Translate(typeof(System.Security.Principal.SecurityIdentifier)));
				{
					// A name that translates to an ordinary SID falls through the loop to null; a
					// result is returned only for a SID matching some WellKnownSidType value.
					foreach (WellKnownSidType value in (WellKnownSidType[])(System.Enum.GetValues(typeof(System.Security.Principal.WellKnownSidType))))
					{
						if (sid.IsWellKnown(value) == true)
							return new welvanix.core.framework.data.security.AccountReferenceData
							{
								Id = sid.ToString(),
								ClaimId = accountReference.ClaimId,
								Type = 1
							};
					}
				}
				return null;
			}
			catch (System.Exception exception)
			{
				// Translate throws IdentityNotMappedException when the name cannot be resolved
				// locally. The claim-based retry is attempted only when a domain was found.
				base.LogWarning("Failed to translate WellKnownName: " + exception.Message);
				if (!string.IsNullOrEmpty(domain))
					return this.translateClaimWellKnownNameToSid(accountReference, domain);
				return null;
			}
		}

		private welvanix.core.framework.data.security.AccountReferenceData translateClaimWellKnownNameToSid(welvanix.core.framework.data.security.AccountReferenceData accountReference, string claimName)
		{
			// If any of the three features is unavailable, the fallback gives up with null. A
			// feature found once is kept for later calls.
			threadCredentialImpersonation = threadCredentialImpersonation ?? base.ServiceManager.GetFeature<welvanix.core.framework.interfaces.security.IThreadCredentialImpersonation>(false, false);
			jc = jc ?? base.ServiceManager.GetFeature<welvanix.core.framework.interfaces.claim.IClaimCache>(false, false);
			systemStorage = systemStorage ?? base.ServiceManager.GetFeature<welvanix.technologies.core.interfaces.configuration.ISystemStorage>(false, false);

			if (threadCredentialImpersonation == null || jc == null || systemStorage == null)
				return null;

			// GetOrAdd stores whatever the factory returns, including null, so a failed lookup is
			// removed on the next line to allow a retry later.
			SystemIdsData systemIdsData = claimSystemIds.GetOrAdd(accountReference.ClaimId, key => getClaimSystemIds(claimName));
			if (systemIdsData == null)
			{
				claimSystemIds.TryRemove(accountReference.ClaimId, out var removedValue);

				return null;
			}

			// A null impersonation, meaning failure or no entry point, still lets translation run
			// under the current thread identity. The finally block disposes it when set.
			System.IDisposable impersonation = getClaimImpersonation(accountReference.ClaimId, systemIdsData);
			try
			{
				string domain = welvanix.core.framework.extensions.AccountReferenceExtension.GetClaim(accountReference, base.ServiceManager);

				System.Security.Principal.NTAccount account;
				if (string.IsNullOrEmpty(domain))
					account = new System.Security.Principal.NTAccount(accountReference.Id);
				else
					account = new System.Security.Principal.NTAccount(domain, accountReference.Id);

				if (null == account)
					return null;

				var sid = ((System.Security.Principal.SecurityIdentifier)account.Translate(typeof(System.Security.Principal.SecurityIdentifier)));
				foreach (WellKnownSidType value in (WellKnownSidType[])(System.Enum.GetValues(typeof(System.Security.Principal.WellKnownSidType))))
				{
					if (sid.IsWellKnown(value) == true)
					{
						// A SID without an account domain part is returned as translated.
						if (sid.AccountDomainSid == null)
						{
							return new welvanix.core.framework.data.security.AccountReferenceData
							{
								Id = sid.ToString(),
								ClaimId = accountReference.ClaimId,
								Type = 1
							};
						}
						else
						{
							try
							{
								// A domain-relative SID is moved onto the claim's domain SID.
								string accountDomainSid = this.claimSids.GetOrAdd(claimName, key => getClaimSid(accountReference.ClaimId, key));
								if (!string.IsNullOrEmpty(accountDomainSid))
								{
									string accountSid = sid.ToString();
									// The relative id is kept, including its leading hyphen. For
									// example, S-1-5-21-111-222-333-512 with claim domain SID
									// S-1-5-21-444-555-666 becomes S-1-5-21-444-555-666-512.
									return new welvanix.core.framework.data.security.AccountReferenceData
									{
										Id = accountDomainSid + accountSid.Substring(accountSid.LastIndexOf('-')),
										ClaimId = accountReference.ClaimId,
										Type = 1
									};
								}
							}
							catch
							{
								// Any failure while getting the domain SID gives null; the finally
								// block still ends the impersonation.
								return null;
							}
						}
					}
				}
			}
			catch (System.Exception exception)
			{
				base.LogWarning("Failed to translate WellKnownName for claim '" + claimName + "': " + exception.Message);
			}
			finally
			{
				if (impersonation != null)
					impersonation.Dispose();
			}

			return null;
		}

		private WellKnownAccountReferenceResolverService.SystemIdsData getClaimSystemIds(string claimName)
		{
			var systemIds = systemStorage.GetSystemIds();
			var matchingSystem = default(SystemData);
			// System ids are fetched in batches of 500, so 1200 ids make batches of 500, 500 and
			// 200. The outer loop stops once a system matches.
			for (var i = 0; i < systemIds.Length && matchingSystem == null; i += 500)
			{
				var currentSystemIds = new int[System.Math.Min(500, systemIds.Length - i)];
				System.Array.Copy(systemIds, i, currentSystemIds, 0, currentSystemIds.Length);

				foreach (var system in systemStorage.GetSystemsByIds(currentSystemIds))
				{
					// Matching is case-insensitive. The name or URI must equal the claim name or
					// start with it followed by a dot, so claim srv matches SRV.branch but not
					// srv2.
					if (system.Name.Equals(claimName, System.StringComparison.OrdinalIgnoreCase) ||
						system.Name.StartsWith(claimName + ".", System.StringComparison.OrdinalIgnoreCase) ||
						system.Uri.Equals(claimName, System.StringComparison.OrdinalIgnoreCase) ||
						system.Uri.StartsWith(claimName + ".", System.StringComparison.OrdinalIgnoreCase))
					{
						matchingSystem = system;
						break;
					}
				}
			}
			if (matchingSystem == null)
				return null;

			var systemEntryPoint = this.getClaimSystemEntryPoint(matchingSystem.Id);
			if (systemEntryPoint == null)
				return null;
			return new SystemIdsData { SystemId = matchingSystem.Id, SystemEntryPointId = systemEntryPoint.Id };
		}

		private welvanix.technologies.core.data.configuration.SystemEntryPointData getClaimSystemEntryPoint(int claimSystemId)
		{
			SystemEntryPointData systemEntryPoint = null;
			foreach (var entryPoint in systemStorage.GetSystemSystemEntryPoints(claimSystemId))
			{
				// Takes the first entry point, in storage order, whose technology id is 1, 2 or 3,
				// or null if there is none.
				if (entryPoint.TechnologyId == 1 ||
					entryPoint.TechnologyId == 2 ||
					entryPoint.TechnologyId == 3)
				{
					systemEntryPoint = entryPoint;
					break;
				}
			}

			return systemEntryPoint;
		}

		private System.IDisposable getClaimImpersonation(int claimId, SystemIdsData systemIds)
		{
			// The cached entry point may no longer exist. In that case one is chosen again and the
			// cache is updated, or the cache entry is dropped when none qualifies.
			var entryPoint = systemStorage.GetSystemEntryPoint(systemIds.SystemEntryPointId);
			if (entryPoint == null)
			{
				entryPoint = getClaimSystemEntryPoint(systemIds.SystemId);
				if (entryPoint == null)
				{
					claimSystemIds.TryRemove(claimId, out var removedValues);
					return null;
				}
				else
					claimSystemIds[claimId] = new SystemIdsData { SystemId = systemIds.SystemId, SystemEntryPointId = entryPoint.Id };
			}
			try
			{
				// An impersonation failure is logged and returns null rather than stopping the
				// translation.
				return threadCredentialImpersonation.Impersonate(entryPoint.CredentialId, welvanix.core.framework.constants.security.LoginTypes.Interactive, false, true);
			}
			catch (System.Exception exception)
			{
				base.LogError(string.Format("Failed to impersonate: {0}", exception));
				return null;
			}
		}

		private string getClaimSid(int claimId, string claimName)
		{
			// An existing SID account reference on the claim is preferred. Otherwise the domain
			// SID is read from the first child of the claim's machine in the WinNT directory and
			// stored on the claim for later calls.
			var claimData = jc.GetClaim(claimId);
			var account = claimData?.AccountReferences?.FirstOrDefault(ar => ar.Type == 1);
			if (account != null)
				return account.Id;
			// The loop returns on its first child, so null comes back only when the machine has no
			// children.
			using (var target = new System.DirectoryServices.DirectoryEntry(string.Concat("WinNT://", claimName, ",Computer")))
			{
				foreach (DirectoryEntry entry in target.Children)
				{
					var domainSid = new System.Security.Principal.SecurityIdentifier((byte[])entry.InvokeGet("objectSID"), 0).AccountDomainSid.ToString();
					jc.AddClaimAccountReference(claimId, domainSid.ToAccountReference(1));
					return domainSid;
				}
			}
			return null;
		}

		#region Nested type: SystemIdsData

		/// <summary>
		/// Pairs the system found for a claim with the entry point whose credential is used for
		/// impersonation.
		/// </summary>
		private sealed class SystemIdsData
		{
			#region Properties

			public int SystemId { get; set; }
			public int SystemEntryPointId { get; set; }

			#endregion
		}

		#endregion
	}
}
