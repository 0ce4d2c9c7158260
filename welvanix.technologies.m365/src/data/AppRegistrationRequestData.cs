using welvanix.core.framework.attributes;

namespace welvanix.technologies.m365.data;

//Data from WELVANIX
[PocoClass]
public sealed class AppRegistrationRequestData
{
    /// <summary>
    /// Applying user registers app.
    /// </summary>
    public string UserName { get; set; }
    
    /// <summary>
    /// Only for internal test setups.
    /// </summary>
    public string Password { get; set; }

    /// <summary>
    /// Tenant where app should be regiestered.
    /// </summary>
    public string Tenant { get; set; }

    /// <summary>
    /// Some code.
    /// </summary>
    public string DeviceCode { get; set; }

    /// <summary>
    /// Application name displayed in Entra
    /// </summary>
    public string ApplicationName { get; set; }

    /// <summary>
    /// Request only read only permissions.
    /// </summary>
    public bool ReadOnlyPermissions { get; set; }
}
