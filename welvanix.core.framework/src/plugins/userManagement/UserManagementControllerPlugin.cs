/*
 * Controller plugin that contributes the user management service and registers the user storage
 * and user session storage features as external RPC references under fixed names. Unlike the other
 * plugins, it implements IControllerPlugin directly instead of deriving from Service.
 */
using welvanix.core.framework.interfaces.communication;
using welvanix.core.framework.interfaces.plugins;
using welvanix.core.framework.interfaces.services;
using welvanix.core.framework.interfaces.userManagement;
using welvanix.core.framework.services;
using welvanix.core.framework.services.userManagement;
using System.Collections.Generic;

namespace welvanix.core.framework.plugins.userManagement
{
    /// <summary>
    /// Plugin for the welvanix.controller instance providing management of users and their permissions related to the welvanix.
    /// </summary>
    public sealed class UserManagementControllerPlugin : IControllerPlugin
    {
        /// <summary>
        /// There is no setter or initializer, so the rank is always 0.
        /// </summary>
        public int InitializationRank { get; }

        public Service[] GetPluginServices(List<IFeature> services) => new Service[] { new UserManagementService() };

        public void RegisterExternalResources(ServiceManager serviceManager)
        {
            serviceManager.GetFeature<IRpcExternalReferenceRegistration>().RegisterExternalFeatureReference<IUserManagementStorage>("welvanix.userManagement.userStorage");
            serviceManager.GetFeature<IRpcExternalReferenceRegistration>().RegisterExternalFeatureReference<IUserSessionStorage>("welvanix.userManagement.userSessionStorage");
        }
    }
}
