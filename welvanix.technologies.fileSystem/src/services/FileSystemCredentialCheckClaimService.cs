using System;
using System.Collections.Generic;
using System.DirectoryServices.ActiveDirectory;
using System.Linq;
using welvanix.core.framework.attributes;
using welvanix.core.framework.constants.security;
using welvanix.core.framework.constants.services;
using welvanix.core.framework.data.security;
using welvanix.core.framework.extensions;
using welvanix.core.framework.interfaces.claim;
using welvanix.core.framework.interfaces.configuration;
using welvanix.core.framework.interfaces.environment;
using welvanix.core.framework.interfaces.security;
using welvanix.core.framework.interfaces.tasks;
using welvanix.core.framework.services;
using welvanix.core.framework.services.communication.rpc;

namespace welvanix.technologies.fileSystem.services
{
    /// <summary>
    /// Provides credential validation services for file system claims, implementing authentication
    /// against domain controllers.
    /// </summary>
    /// <remarks>
    /// This service handles:
    /// <list type="bullet">
    /// <item>File system credential verification and authorization</item>
    /// <item>Claim registration for the local host or domain</item>
    /// <item>Domain controller verification for file servers</item>
    /// </list>
    /// </remarks>
    /// <seealso cref="ParameterRoutedFeatureService" />
    /// <seealso cref="IClaimsCredentialCheck" />
    public sealed class FileSystemCredentialCheckClaimService : ParameterRoutedFeatureService, IClaimsCredentialCheck
    {
        /// <summary>
        /// Gets or sets the configuration handler for accessing system settings.
        /// </summary>
        /// <value>The application configuration instance.</value>
        /// <GroupSetting>Configuration</GroupSetting>
        /// <DefaultValue>null</DefaultValue>
        /// <remarks>
        /// Configuration settings:
        /// <list type="bullet">
        /// <item>loginTypes.activeDirectoryCredentialCheck: Login type for the credential check</item>
        /// </list>
        /// </remarks>
        [InjectedService(RunLevel.Load)]
        private IApplicationConfiguration applicationConfiguration;

        /// <summary>
        /// Gets or sets the cache for storing claim data.
        /// </summary>
        /// <value>The claim cache instance.</value>
        /// <GroupSetting>Cache</GroupSetting>
        /// <DefaultValue>null</DefaultValue>
        /// <remarks>
        /// Manages:
        /// <list type="bullet">
        /// <item>Claim identification</item>
        /// <item>Site association</item>
        /// <item>Account references</item>
        /// </list>
        /// </remarks>
        [InjectedService(RunLevel.Load)]
        private IClaimCache claimCache;

        /// <summary>
        /// Gets or sets the storage for task agent information.
        /// </summary>
        /// <value>The task agent storage instance.</value>
        /// <GroupSetting>Storage</GroupSetting>
        /// <DefaultValue>null</DefaultValue>
        /// <remarks>
        /// Manages:
        /// <list type="bullet">
        /// <item>Agent site identification by domain or host name</item>
        /// </list>
        /// </remarks>
        [InjectedService(RunLevel.Load)]
        private ITaskAgentStorage taskAgentStorage;

        /// <summary>
        /// Gets or sets the environment information provider.
        /// </summary>
        /// <value>The environment instance.</value>
        /// <GroupSetting>Environment</GroupSetting>
        /// <DefaultValue>null</DefaultValue>
        /// <remarks>
        /// Provides:
        /// <list type="bullet">
        /// <item>System identification</item>
        /// <item>Domain information</item>
        /// <item>Host names</item>
        /// </list>
        /// </remarks>
        [InjectedService(RunLevel.Load)]
        private IEnvironment environment;

        /// <summary>
        /// Gets or sets the user impersonation service.
        /// </summary>
        /// <value>The user impersonation instance.</value>
        /// <GroupSetting>Security</GroupSetting>
        /// <DefaultValue>null</DefaultValue>
        /// <remarks>
        /// Used for:
        /// <list type="bullet">
        /// <item>Credential validation</item>
        /// <item>User context switching</item>
        /// </list>
        /// </remarks>
        [InjectedService(RunLevel.Load)]
        private IThreadImpersonation threadImpersonation;

        /// <summary>
        /// Gets or sets the provider of the domains to query for domain controllers.
        /// </summary>
        /// <value>The domain collection instance.</value>
        [InjectedService(RunLevel.Load)]
        private IDomainCollection domainCollection;

        /// <summary>
        /// Gets or sets the routing parameter sets of this service.
        /// </summary>
        protected override object[][] RoutingParameterSets { get; set; }

        /// <summary>
        /// Performs credential validation and authorization.
        /// </summary>
        /// <param name="claimId">Authentication claim identifier.</param>
        /// <param name="loginCredential">User credentials to validate.</param>
        /// <returns>Validation result:
        /// 0 (Success) - Credentials verified successfully
        /// 2 (Format error) - Invalid credential format
        /// 3 (Function error) - Validation process error
        /// </returns>
        /// <remarks>
        /// Validation process:
        /// <list type="bullet">
        /// <item>Determines login type from configuration</item>
        /// <item>Impersonates specified user account</item>
        /// <item>Handles validation errors</item>
        /// </list>
        /// </remarks>
        public int CheckCredential(int claimId, LoginCredentialData loginCredential)
        {
            // Any ArgumentNullException or ArgumentException from reading the login type or from
            // impersonating maps to 2, and every other exception maps to 3. The two specific
            // catches must stay ahead of the bare catch, or both cases would fall through to 3.
            try
            {
                // The configured name is turned into a login type on every call, and "Network" is
                // used when the key is absent. A value that cannot be converted throws inside the
                // try and becomes an error code.
                var loginType = LoginTypes.ToLoginType(
                    applicationConfiguration.GetValue(
                        "loginTypes.activeDirectoryCredentialCheck", "Network"));

                // A failed logon throws out of Impersonate, so reaching the body already means the
                // credential was accepted. Disposing the context reverts the thread identity
                // before 0 is returned.
                using (threadImpersonation.Impersonate(loginCredential, loginType, true, false, false))
                {
                    // Impersonate($username)
                    // If something fails it results in an exception so no need to further urder things!
                    return 0;
                }
            }
            catch (ArgumentNullException) { return 2; }
            catch (ArgumentException) { return 2; }
            catch { return 3; }
        }
        #region Overrides of Service

        /// <summary>
        /// Handles service initialization and set routing parameters.
        /// </summary>
        protected override void Initialize()
        {
            base.Initialize();
            // This runs once per initialization and decides whether claims are keyed by the user
            // domain name or by the host names. If the domain controllers cannot be queried, the
            // check is false and the host path is taken.
            bool isWithinAD = isFileServerInDomainController(environment.HostName);
            // Identify the claim for the own site
            int siteID = -1;
            int claimId = -1;
            if (isWithinAD)
            {
                // In the domain branch the site comes from the task agent registered under the
                // user domain name.
                siteID = taskAgentStorage.GetTaskAgentAddress(environment.UserDomainName).SiteId;
                claimId = claimCache.GetClaimId(environment.UserDomainName.ToAccountReference());
                // An id below 1 means the claim is unknown, so it is created with the site found
                // above.
                if (claimId < 1)
                {
                    claimId = claimCache.AddOrUpdateClaim(environment.UserDomainName.ToAccountReference(), siteID);
                }
            }
            else
            {
                // Outside a domain controller the site is looked up by the short host name.
                siteID = taskAgentStorage.GetTaskAgentAddress(environment.HostName).SiteId;
                claimId = claimCache.GetClaimId(environment.HostName.ToAccountReference());
                if (claimId < 1)
                {
                    // The short host name is tried first and then the DNS host name. A new claim
                    // is registered only under the DNS name, so a host already known under either
                    // name keeps its existing claim.
                    claimId = claimCache.GetClaimId(environment.DnsHostName.ToAccountReference());
                    if (claimId < 1)
                    {
                        claimId = claimCache.AddOrUpdateClaim(environment.DnsHostName.ToAccountReference(), siteID);
                    }
                }
            }
            // Add hostname as claim for the local data server. Add FQDN too.
            claimCache.AddClaimAccountReference(claimId, environment.HostName.ToAccountReference());
            // Both names are attached to whichever claim was picked, including the domain claim.
            // The host therefore always resolves to this claim by either spelling.
            claimCache.AddClaimAccountReference(claimId, environment.DnsHostName.ToAccountReference());
            // Routing parameters are set only for a plain file server. On a domain controller
            // RoutingParameterSets stays at whatever value it had before.
            if (!isWithinAD)
            {
                // Provide the routing parameter sets for the fileserver
                RoutingParameterSets = new object[][] { new object[] {claimId} };
            }
        }
        #endregion
        /// <summary>
        /// This holds the cached domain controller names. An empty list counts as not cached, so
        /// the forest is queried again on the next call.
        /// </summary>
        private List<string> domainController;
        /// <summary>
        /// Use this procedure to make the context dependent decision
        /// if the given file server is part of the domain the service is working in.
        ///
        /// If there are more domains there may be more domain controllers, too.
        /// </summary>
        /// <param name="fileServerName"></param>
        /// <returns></returns>
        private bool isFileServerInDomainController(string fileServerName)
        {
            // Any failure while gathering the controllers is treated like having none, which makes
            // the host count as outside a domain.
            List<string> domainControllers;
            try
            {
                domainControllers = getDomainControllerInfoFromForest();
            }
            catch (Exception)
            {
                domainControllers = new List<string>();
            }
            // The match is a case-insensitive prefix test against controller names. For example,
            // host "FS1" matches "fs1.corp.example", but it also matches "fs10.corp.example".
            return !string.IsNullOrEmpty(fileServerName) && 
                domainControllers != null && domainControllers.Count > 0 &&
                domainControllers.Any(dc => dc.StartsWith(fileServerName, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// This information is available from the domains, so query them and cache the
        /// names of their domain controllers.
        /// </summary>
        /// <returns></returns>
        private List<string> getDomainControllerInfoFromForest()
        {
            // The domains are queried only when nothing is cached yet. A non-empty result is
            // reused for the lifetime of this instance.
            if (domainController == null || domainController.Count == 0)
            {
                var tempDomainController = new List<string>();
                // Exceptions trapped (big try/catch block) for this
                try
                {
                    // If one domain fails, the loop is aborted. Controllers collected before the
                    // failure are still cached, and later domains are skipped.
                    foreach (Domain domain in domainCollection.GetDomains())
                    {
                        DomainControllerCollection dcList = DomainController
                            .FindAll(new DirectoryContext(DirectoryContextType.Domain, domain.Name));
                        tempDomainController.AddRange(
                            dcList.Cast<DomainController>().Select(controller => controller.Name));
                    }
                }
                catch(Exception e)
                {
                    LogError(e.Message);
                }
                // The list is replaced only after collection has finished, so callers never see a
                // half-filled cache.
                domainController = tempDomainController;
            }
            return domainController;
        }
        protected override string ServiceName { get; } = "welvanix.services.credentialCheck";
    }
}
