/*
 * Base for per-technology resource configurations. It keeps their routing parameters in step with
 * the site's stored login credentials and maps claim names to claim ids. On Load it subscribes to
 * "welvanix.credential.changed" notifications, and on Register it adds itself to the claims
 * resource config registry. On Initialize it resolves the local task agent's site and queues a
 * first refresh on the thread pool. Each refresh runs under a lock, passes the site's credentials
 * to the subclass's UpdateRoutingParameters and then raises RoutingParameterSetsChanged.
 * GetClaimId also checks the names against a cached list of the forest's domain controllers.
 */
#region Using Directives

using System;
using System.Collections.Generic;
using System.DirectoryServices.ActiveDirectory;
using System.Linq;

using welvanix.core.framework.attributes;
using welvanix.core.framework.constants.services;
using welvanix.core.framework.data.query;
using welvanix.core.framework.data.security;
using welvanix.core.framework.data.tasks;
using welvanix.core.framework.extensions;
using welvanix.core.framework.interfaces.claim;
using welvanix.core.framework.interfaces.communication;
using welvanix.core.framework.interfaces.environment;
using welvanix.core.framework.interfaces.security;
using welvanix.core.framework.interfaces.tasks;
using welvanix.core.framework.interfaces.threads;
using welvanix.core.framework.services;
using welvanix.core.framework.services.threads;
using welvanix.technologies.core.data.configuration;
using welvanix.technologies.core.data.scanner;
using welvanix.technologies.core.interfaces.config;
using welvanix.technologies.core.interfaces.configuration;
using welvanix.core.framework.constants.security;

#endregion

namespace welvanix.technologies.core.services.claims
{
    public abstract class TechnologyResourceConfigService : Service, ITechnologyResourceConfig
    {
        #region Private & Protected Fields

        [InjectedService(RunLevel.Register)]
        private IClaimsResourceConfigRegistry claimsResourceConfigRegistry;

        [InjectedService(RunLevel.Load)]
        private IClaimCache claimCache;
        [InjectedService(RunLevel.Initialize)]
        private ITaskAgentStorage taskAgentStorage;
        [InjectedService(RunLevel.Initialize)]
        private IEnvironment environment;
        [InjectedService(RunLevel.Initialize)]
        private ICredentialStorage credentialStorage;
        [InjectedService(RunLevel.Load)]
        private INotification notification;
        [InjectedService(RunLevel.Initialize)]
        private IThreadPool threadPool;
        [InjectedService(RunLevel.Load)]
        private IDomainCollection domainCollection;

        /// <summary>
        /// Handle returned by the notification registration in Load. Exit uses it to unregister.
        /// </summary>
        private long credentialChangedHandlerId;
        // Access lock for routing parameter update.
        private readonly object updateAccess = new object();
        /// <summary>
        /// Cached domain controller names. Null or empty means they are still to be fetched, so an
        /// empty result is fetched again on the next call.
        /// </summary>
        private List<string> domainController;
        /// <summary>
        /// Site of the local task agent, or 0 when no agent address is found for the host name.
        /// </summary>
        private int siteId;

        #endregion

        #region Public Constants

        public abstract int TechnologyId { get; }

        /// <summary>
        /// The registry reads these sets after each change event to rebuild its combined routing
        /// sets.
        /// </summary>
        public abstract object[][] RoutingParameterSets { get; set; }

        public abstract ResourceData[] GetRootResources(int credentialId, string filter);

        public abstract ResourceData[] GetChildrenResources(int credentialId, ResourceData parentResource);

        public abstract ResourceData GetUpdatedResource(int credentialId, ResourceData resource, SystemEntryPointData systemEntryPoint);

        /// <summary>
        /// Raised after every routing parameter update. The registry subscribes to it when this
        /// service registers.
        /// </summary>
        public event Action<TechnologyResourceConfigService> RoutingParameterSetsChanged;

        #endregion

        #region Protected Functions

        /// <summary>
        /// Receives the current site credentials. It runs under updateAccess, so two updates never
        /// overlap.
        /// </summary>
        protected abstract void UpdateRoutingParameters(LoginCredentialData[] loginCredentials);

        protected override void Load()
        {
            base.Load();
            // The notification payload arrives as userName, which credentialChanged ignores; every
            // notification reloads all site credentials.
            credentialChangedHandlerId = notification
                .RegisterNotifyHandler<string>("welvanix.credential.changed", credentialChanged);
        }
        protected override void Register()
        {
            base.Register();
            claimsResourceConfigRegistry.RegisterTechnologyClaimsResourceConfig(this);
        }

        protected override void Initialize()
        {
            base.Initialize();
            // siteId must be set before the first refresh, because credentials are looked up by
            // site. The refresh is queued, so Initialize does not wait for it.
            siteId = taskAgentStorage.GetTaskAgentAddress(environment.HostName)?.SiteId ?? 0;

            // Update routing parameters.
            threadPool.QueueUserWorkItem(_ => credentialChanged(null), false, ThreadPoolService.Priority.Normal);
        }

        protected override void Exit()
        {
            // Removes the Load-time handler before the base shutdown runs.
            notification.UnregisterNotifyHandler(credentialChangedHandlerId);
            base.Exit();
        }

        #endregion

        #region Private Functions

        private void credentialChanged(string userName)
        {
            // Serializes the queued first refresh and notification-driven refreshes, so each
            // update and its change event finish before the next starts.
            lock (updateAccess)
            {
                UpdateRoutingParameters(getSiteLoginCredentials());
                RoutingParameterSetsChanged?.Invoke(this);
            }
        }

        private LoginCredentialData[] getSiteLoginCredentials()
        {
            return credentialStorage.GetSiteCredentials(siteId);
        }

        /// <summary>
        /// Maps a set of names for one server to a single claim id. A domain controller name
        /// selects the user domain's claim. Otherwise the first name already known is used, or the
        /// claim is created from the first name; all names are then added to that claim.
        /// </summary>
        protected int GetClaimId(string[] claimNames)
        {
            if (claimNames == null)
            {
                throw new ArgumentNullException(nameof(claimNames));
            }
            if (claimNames.Length == 0)
            {
                // An empty array gets an ArgumentException whose message is the parameter name.
                throw new ArgumentException(nameof(claimNames));
            }
            var claimId = 0;
            // The first name that maps to a claim id above 0 wins; the names after it are not
            // looked up.
            foreach (var claimName in claimNames)
            {
                // Try to find an existing claim.
                claimId = claimCache.GetClaimId(claimName.ToAccountReference(AccountReferenceTypes.NameType));
                if (claimId > 0)
                {
                    // Claim found.
                    break;
                }
            }


            bool isFileServerInDomain = false;

            // If any name matches a domain controller, the user domain's claim is used instead of
            // any claim found above.
            foreach (var claimName in claimNames)
            {
                if(isFileServerInDomainController(claimName))
                {
                    isFileServerInDomain = true;
                    break;
                }
            }

            if (isFileServerInDomain)
            {
                // For names {"dc01"} with a controller "dc01.corp.local", the claim is looked up
                // by environment.UserDomainName and created for siteId if missing.
                claimId = claimCache.GetClaimId(environment.UserDomainName.ToAccountReference(AccountReferenceTypes.NameType));

                if (claimId < 1)
                {
                    // Claim does not exist, create a new one.
                    claimId = claimCache.AddOrUpdateClaim(environment.UserDomainName.ToAccountReference(AccountReferenceTypes.NameType), siteId);
                }
            }
            else if (claimId < 1)
            {
                // Claim does not exist, create a new one.
                claimId = claimCache.AddOrUpdateClaim(claimNames[0].ToAccountReference(AccountReferenceTypes.NameType), siteId);
            }                     
            
            // Register alternative claim names if there are any.
            foreach (
                var accountReference in
                    claimNames.Select(claimName => claimName.ToAccountReference(AccountReferenceTypes.NameType)))
            {
                // Every given name is added as an account reference of the chosen claim, including
                // the name that matched.
                claimCache.AddClaimAccountReference(claimId, accountReference);
            }

            return claimId;
        }

        private bool isFileServerInDomainController(string fileServerName)
        {
            List<string> domainControllers;

            try
            {
                // Any exception here counts as no domain controllers, so the name is treated as
                // not a domain controller.
                domainControllers = getDomainControllerInfoFromForest(ServiceManager);
            }
            catch (Exception)
            {
                domainControllers = new List<string>();
            }

            // The match is a case-insensitive prefix test, so "DC01" matches "dc01.corp.local". A
            // null or empty name never matches.
            return !String.IsNullOrEmpty(fileServerName) && domainControllers != null && domainControllers.Count > 0 && domainControllers.Any(dc => dc.StartsWith(fileServerName, StringComparison.OrdinalIgnoreCase));
        }

        private List<string> getDomainControllerInfoFromForest(ServiceManager serviceManager)
        {
            // The list is fetched once and reused, and fetched again for as long as it is empty.
            if (domainController == null || domainController.Count == 0)
            {
                List<string> listDomainController = new List<string>();

                try
                {
                    var domain_list = domainCollection.GetDomains();

                    foreach (Domain d in domain_list)
                    {
                        // Each domain's controllers are found through a Domain directory context
                        // built from the domain's name.
                        DomainControllerCollection domainControllerCollection = DomainController.FindAll(new DirectoryContext(DirectoryContextType.Domain, d.Name));

                        listDomainController.AddRange(
                            from DomainController controller in domainControllerCollection.Cast<DomainController>() select controller.Name
                        );
                    }


                }
                catch (Exception ex)
                {
                    // The error is only logged. The names collected before the failure are still
                    // cached below.
                    LogError(ex.Message);
                }

                domainController = listDomainController;
            }
            
            return domainController;
        }

        #endregion
    }
}
