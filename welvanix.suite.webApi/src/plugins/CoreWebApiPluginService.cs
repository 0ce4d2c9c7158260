/*
 * Core plugin for the web API host. While the service list is still being assembled, it registers
 * SignalR notify forwarders with the registry already in that list and contributes a claim cache
 * service. Once the ServiceManager exists, it binds core framework interfaces to named remote
 * features. GetPluginServices therefore needs NotifyForwarderRegistryService in the list, and
 * RegisterExternalResources needs an IRpcExternalReferenceRegistration feature in the manager.
 */
using System.Collections.Generic;
using welvanix.core.framework.extensions;
using welvanix.core.framework.interfaces.communication;
using welvanix.core.framework.interfaces.plugins;
using welvanix.core.framework.interfaces.services;
using welvanix.core.framework.services;
using welvanix.suite.webApi.notify;
using welvanix.suite.webApi.services;

namespace welvanix.suite.webApi.plugins
{
    public sealed class CoreWebApiPluginService : Service, IWebApiPlugin
    {
        /// <summary>
        /// Same rank as SuiteWebApiPluginService.
        /// </summary>
        public int InitializationRank => 100;
        
        public Service[] GetPluginServices(List<IFeature> services)
        {
            // The registry found here is the same instance that goes into the manager's service
            // array, so forwarders registered on it do not need to be returned.
            interfaces.INotifyForwarderRegistry registry = services.GetService<interfaces.INotifyForwarderRegistry>(true);
            // Sixteen forwarders follow, grouped by event family: system and micro service health,
            // task pipelines, task schedules, modifications, reports and accounts.
            registry.RegisterNotifyForwarder(new SystemHealthChangedNotifyForwarder());
            registry.RegisterNotifyForwarder(new MicroServiceHealthNotifyForwarder());
            
            registry.RegisterNotifyForwarder(new TaskPipelineScheduledNotifyForwarder());
            registry.RegisterNotifyForwarder(new TaskPipelineStartedNotifyForwarder());
            registry.RegisterNotifyForwarder(new TaskPipelineStatusChangedNotifyForwarder());
            registry.RegisterNotifyForwarder(new TaskPipelineFinishedNotifyForwarder());
            registry.RegisterNotifyForwarder(new TaskPipelineDeletedNotifyForwarder());

            registry.RegisterNotifyForwarder(new TaskScheduleChangedNotifyForwarder());
            
            registry.RegisterNotifyForwarder(new ModificationCreatedNotifyForwarder());
            registry.RegisterNotifyForwarder(new ModificationChangedNotifyForwarder());
            registry.RegisterNotifyForwarder(new ModificationFinishedNotifyForwarder());
            registry.RegisterNotifyForwarder(new ModificationDeletedNotifyForwarder());
            registry.RegisterNotifyForwarder(new ModificationModifyActionsChangedNotifyForwarder());
            
            registry.RegisterNotifyForwarder(new ReportCreatedNotifyForwarder());
            registry.RegisterNotifyForwarder(new ReportDeletedNotifyForwarder());

            registry.RegisterNotifyForwarder(new AccountsChangedNotifyForwarder());
            // The only service this plugin adds to the list is a ClaimCacheService.
            return new welvanix.core.framework.services.Service[]
            {
                new welvanix.core.framework.services.claim.ClaimCacheService(null),
            };
        }

        public void RegisterExternalResources(ServiceManager serviceManager)
        {
            // Each call below uses the RPC registration feature to bind one framework interface
            // type to a remote feature name.
            IRpcExternalReferenceRegistration registration = serviceManager.GetFeature<IRpcExternalReferenceRegistration>(true);

            // The health manager comes first, then the credential, claim and script storages.
            registration.RegisterExternalFeatureReference<welvanix.core.framework.interfaces.system.ISystemHealthManager>("welvanix.services.healthManager");
            
            registration.RegisterExternalFeatureReference<welvanix.core.framework.interfaces.security.ICredentialStorage>("welvanix.services.storage.credential");
            registration.RegisterExternalFeatureReference<welvanix.core.framework.interfaces.claim.IClaimStorage>("welvanix.services.storage.claim");
            registration.RegisterExternalFeatureReference<welvanix.core.framework.interfaces.scripting.IScriptStorage>("welvanix.services.storage.scripting");
            
            // Next come user management and its user and session storages, the task configuration
            // and agent storages, the credential check, and the configuration storage.
            registration.RegisterExternalFeatureReference<welvanix.core.framework.interfaces.userManagement.IUserManagement>("welvanix.userManagement");
            registration.RegisterExternalFeatureReference<welvanix.core.framework.interfaces.userManagement.IUserManagementStorage>("welvanix.userManagement.userStorage");
            registration.RegisterExternalFeatureReference<welvanix.core.framework.interfaces.userManagement.IUserSessionStorage>("welvanix.userManagement.userSessionStorage");

            registration.RegisterExternalFeatureReference<welvanix.core.framework.interfaces.tasks.ITaskConfigurationStorage>("welvanix.services.tasks.storage.configuration");
            registration.RegisterExternalFeatureReference<welvanix.core.framework.interfaces.tasks.ITaskAgentStorage>("welvanix.services.tasks.storage.taskAgent");
            
            registration.RegisterExternalFeatureReference<welvanix.core.framework.interfaces.claim.IClaimsCredentialCheck>("welvanix.services.credentialCheck");
            registration.RegisterExternalFeatureReference<welvanix.core.framework.interfaces.configuration.IConfigurationStorage>("welvanix.services.storage.configuration");
        }
    }
}
