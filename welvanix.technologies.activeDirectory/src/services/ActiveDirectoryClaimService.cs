/*
 * Checks login credentials by impersonating them and works out which trusted domains this service
 * routes for. Initialize maps each domain from domainCollection to a claim ID, attaching its fully
 * qualified name, NetBIOS name and SID to that claim as account references. It then keeps only the
 * IDs of domains that the computer's own domain trusts outbound or both ways. Each kept ID becomes
 * a single-element routing parameter set.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.DirectoryServices.ActiveDirectory;
using System.Linq;
using System.Threading.Tasks;
using welvanix.core.framework;
using welvanix.core.framework.constants.security;
using welvanix.core.framework.constants.services;
using welvanix.core.framework.data.security;
using welvanix.core.framework.interfaces.claim;
using welvanix.core.framework.interfaces.configuration;
using welvanix.core.framework.interfaces.environment;
using welvanix.core.framework.interfaces.security;
using welvanix.core.framework.interfaces.tasks;
using welvanix.core.framework.services.communication.rpc;
using welvanix.core.framework.attributes;
using welvanix.core.framework.extensions;

namespace welvanix.technologies.activeDirectory.services
{
    public sealed class ActiveDirectoryClaimService : ParameterRoutedFeatureService, IClaimsCredentialCheck
    {
        [InjectedService(RunLevel.Load)]
        IApplicationConfiguration applicationConfiguration;
        [InjectedService(RunLevel.Load)]
        IClaimCache claimCache;
        [InjectedService(RunLevel.Load)]
        ITaskAgentStorage taskAgentStorage;
        [InjectedService(RunLevel.Load)]
        IEnvironment environment;
        [InjectedService(RunLevel.Load)]
        IDomainNameTranslation domainNameTranslation;
        [InjectedService(RunLevel.Load)]
        IActiveDirectory activeDirectory;        
        [InjectedService(RunLevel.Load)]
        IThreadImpersonation threadImpersonation;        
        [InjectedService(RunLevel.Load)]
        IDomainCollection domainCollection;

        protected override string ServiceName { get; } = "welvanix.services.credentialCheck";

        protected override object[][] RoutingParameterSets { get; set;  }

        /// <summary>
        /// Returns 0 when impersonating the credential succeeds, 2 when impersonation throws an
        /// argument error and 3 on any other failure; the impersonation is disposed at once, so
        /// nothing runs under the credential.
        /// </summary>
        public int CheckCredential(int claimId, LoginCredentialData loginCredential)
        {
            try
            {
                // Defaults to "Network" when the configuration key is absent.
                int loginType = LoginTypes.ToLoginType(applicationConfiguration.GetValue<string>("loginTypes.activeDirectoryCredentialCheck", "Network"));

                using (threadImpersonation.Impersonate(loginCredential, loginType, true, false, true))
                {
                	return 0;
                }
            }
            catch (ArgumentNullException)
            {
            	return 2;
            }
            catch(ArgumentException)
            {
            	return 2;
            }
			catch
			{
				return 3;
			}
        }

		/// <summary>
		/// Static, so every instance shares it: once the lookup fails, later Initialize calls skip
		/// the lookup and leave RoutingParameterSets null.
		/// </summary>
		static bool forestAndDomainExist = true;
		protected override void Initialize()
		{
			base.Initialize();
			HashSet<int> routingParameterSets = new HashSet<int>();
			int site = taskAgentStorage.GetTaskAgentAddress(environment.HostName).SiteId;
			// Concurrent because the parallel loop below writes to it from several threads;
			// case-insensitive because trust target names are matched against these keys.
			var domainClaimIds = new ConcurrentDictionary<string, int>(StringComparer.OrdinalIgnoreCase);
			if (!Diagnostic.IsUnitTesting && forestAndDomainExist)
			{
				try
				{
					// Throws when the machine belongs to no domain, which lands in the outer
					// catch.
					using (var computerDomain = Domain.GetComputerDomain())
					{
						//Add All Own Domains
						Parallel.ForEach(domainCollection.GetDomains(), domain =>
						{
							try
							{
								// A failure on one domain is swallowed, so that domain gets no
								// entry and is never routed.
								using (var domainEntry = domain.GetDirectoryEntry())
								{
									var fullQualifiedDomainName = domainEntry.Path.GetFullQualifiedDomainNameFromLdapPath();
									var netBiosDomainName = domainNameTranslation.GetNetBiosDomainName(fullQualifiedDomainName);
									var domainSid = activeDirectory.GetLdapPathSid(domainEntry.Path);

									// Tries the FQDN, then the NetBIOS name (reference type 0),
									// then the SID (type 1). A new claim is created from the SID
									// with this host's site only when all three miss, so a claim
									// already known only by its NetBIOS name keeps its ID.
									int claimId = claimCache.GetClaimId(fullQualifiedDomainName.ToAccountReference(0));
									if (claimId < 1)
									{
										claimId = claimCache.GetClaimId(netBiosDomainName.ToAccountReference(0));									
										if (claimId < 1)
										{
											claimId = claimCache.GetClaimId(domainSid.ToAccountReference(1));									
											if (claimId < 1)
												claimId = claimCache.AddOrUpdateClaim(domainSid.ToAccountReference(1), site);
										}
									}

									// All three forms are attached whichever one matched, so a
									// later lookup by any form finds this claim.
									claimCache.AddClaimAccountReference(claimId, fullQualifiedDomainName.ToAccountReference(0));
									claimCache.AddClaimAccountReference(claimId, netBiosDomainName.ToAccountReference(0));
									claimCache.AddClaimAccountReference(claimId, domainSid.ToAccountReference(1));
									domainClaimIds[domain.Name] = claimId;
								}
							}
							catch
							{
							}
						});
						
						// Trusts whose target was not resolved above are skipped, and the HashSet
						// drops duplicate IDs.
						foreach (TrustRelationshipInformation trust in computerDomain.GetAllTrustRelationships())
						{
							if (trust.SourceName.Equals(computerDomain.Name, StringComparison.OrdinalIgnoreCase))
							{
								if ((trust.TrustDirection == TrustDirection.Bidirectional) ||
									(trust.TrustDirection == TrustDirection.Outbound)
								   )
								{
									int trustedDomainClaimId;
									if (domainClaimIds.TryGetValue(trust.TargetName, out trustedDomainClaimId))
									{
										routingParameterSets.Add(trustedDomainClaimId);
									}
								}
							}
						}
												
						// Example: claim IDs 7 and 12 become [[7], [12]].
						RoutingParameterSets = routingParameterSets
							.Select(trustingDomainClaimId => new object[] { trustingDomainClaimId })
							.ToArray();
					}
				}
				catch
				{
					RoutingParameterSets = null;
					forestAndDomainExist = false;
				}
			}
			else
			{
				RoutingParameterSets = null;
			} 
		}
	}
}
