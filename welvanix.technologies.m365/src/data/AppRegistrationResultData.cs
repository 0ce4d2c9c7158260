using welvanix.core.framework.attributes;

namespace welvanix.technologies.m365.data;

//Data to UI
[PocoClass]
public sealed class AppRegistrationResultData
{
    /// <summary>
    /// Tenant where App is registered.
    /// </summary>
    public string Tenant { get; set; }
    
    /// <summary>
    /// Granted App Permissions.
    /// </summary>
    public string[] GrantedAppPermissions { get; set; }
    
    /// <summary>
    /// Entra app registration ID (client id).
    /// </summary>
    public string AppId { get; set; }

    /// <summary>
    /// Client secret for application registration.
    /// </summary>
    public string ClientSecret { get; set; }

    /// <summary>
    /// Name of the app registration
    /// </summary>
    public string ApplicationName { get; set; }

    /// <summary>
    /// Azure Portal Link.
    /// </summary>
    public string AzurePortalLinkToApp => "https://portal.azure.com/#view/Microsoft_AAD_RegisteredApps/ApplicationMenuBlade/~/CallAnAPI/appId/"+AppId;
}
