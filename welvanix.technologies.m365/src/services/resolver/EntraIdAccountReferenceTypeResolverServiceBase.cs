/*
 * Base for resolvers that map an account reference to an Entra ID object through Microsoft Graph.
 * Resolve rejects an empty id, makes sure a per-claim cache of Graph services exists, and then
 * hands off to the subclass's ResolveInternal, which reads graphServiceCache. The cache is built
 * once from the queried system entry points and reused by later calls on the same instance.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using welvanix.core.framework.attributes;
using welvanix.core.framework.constants.security;
using welvanix.core.framework.constants.services;
using welvanix.core.framework.data.claim;
using welvanix.core.framework.data.query;
using welvanix.core.framework.data.security;
using welvanix.core.framework.extensions;
using welvanix.core.framework.interfaces.claim;
using welvanix.core.framework.interfaces.security;
using welvanix.technologies.core.interfaces.configuration;
using welvanix.technologies.core.services.analysis;
using welvanix.technologies.m365.interfaces;
namespace welvanix.technologies.m365.services.resolver
{
	public abstract class EntraIdAccountReferenceTypeResolverServiceBase : AccountReferenceTypeResolverService
	{
		/** fields ******************************************************/
		[InjectedService(RunLevel.Load)]
		ICertificates certificates;
		[InjectedService(RunLevel.Startup)]
		ICredentialStorage credentialStorage;
		[InjectedService(RunLevel.Startup)]
		ISystemStorage systemStorage;

		protected IMicrosoft365 m365Service;
		protected IClaimCache claimCache;
		/// <summary>
		/// Keyed by claim id. It stays null until prepareServices completes, and that null is what
		/// makes prepareServices build it.
		/// </summary>
		protected Dictionary<int, IMicrosoftGraph> graphServiceCache;


		/** methods *****************************************************/
		protected abstract string GetName();

		public override AccountReferenceData Resolve(AccountReferenceData accountReference)
		{
			if(string.IsNullOrEmpty(accountReference.Id))
			{
				throw new ArgumentException("unable to resolve account with empty name");
			}

			prepareServices();

			return ResolveInternal(accountReference);
		}

		protected abstract AccountReferenceData ResolveInternal(AccountReferenceData accountReference);

		private void prepareServices()
		{
			if(graphServiceCache is not null)
			{
				return;
			}

			claimCache = ServiceManager.GetFeature<IClaimCache>();
			m365Service = ServiceManager.GetFeature<IMicrosoft365>();

			var entryPoints = ServiceManager.ReceiveQueryStorageData<core.data.configuration.SystemEntryPointData>(queryId =>
				systemStorage.QuerySystemEntryPoints(new StorageQueryData
				{
					Query = new QueryData
					{
						Operation = 256,
						Name = "SystemEntryPointTechnologyId",
						Value = 4.ToString()
					}
				}, queryId)
			);

			Dictionary<int, IMicrosoftGraph> cache = [];

			foreach(var entryPoint in entryPoints)
			{
				var claim = claimCache.GetClaim(systemStorage.GetSystemConnectedClaimIds(entryPoint.SystemId).First());

				var loginCredential = credentialStorage.GetSiteCredentials(entryPoint.SiteId).First();
				var loginAccountId = credentialStorage.GetCredentialId(loginCredential.AccountReferenceId, loginCredential.AccountReferenceType, loginCredential.AccountReferenceClaim);

				// Uses the service returned by IMicrosoft365.Authorize. When that feature is
				// absent or returns null, it falls back to a MicrosoftGraphService logged in with
				// the stored site credential, whose password is read through the certificates.
				var microsoft365Service = (m365Service?.Authorize(loginAccountId)) 
					?? new MicrosoftGraphService(loginCredential.AccountReferenceClaim, loginCredential.AccountReferenceId, loginCredential.Password.GetPassword(certificates));

				cache.Add(claim.Id, microsoft365Service);
			}

			// Assigned only after the loop, so an exception partway through leaves the field null
			// and the next Resolve starts over. Two entry points with the same claim id make
			// Dictionary.Add throw.
			graphServiceCache = cache;
		}
	}
}
