/*
 * Remote feature for setting up an app registration: one call gets a device code for a tenant, and
 * the other creates the app and grants it Graph permissions.
 */
using welvanix.core.framework.attributes;
using welvanix.core.framework.interfaces.services;
using welvanix.technologies.m365.data;

namespace welvanix.technologies.m365.interfaces
{
    [RemoteFeature("welvanix.m365.admin.service", true, false)]
    public interface IMicrosoft365Admin : IFeature
    {
        AppRegistrationDeviceCodeResultData GetDeviceCodeForAppRegistration(
            string tenant);

        /// <summary>
        /// The permissionIds argument can be left out, in which case null is passed.
        /// </summary>
        AppRegistrationResultData CreateAppAndGrantPermissionsViaGraphApi(
            AppRegistrationRequestData createAppContextData, string[] permissionIds = null);
    }
}
