/*
 * Site check result; every value except Unknown triggers InstallOrUpdateSite.
 */
namespace welvanix.core.configuration.iis.enums
{
    public enum SiteInstallState
    {
        Unknown,
        NotInstalled,
        MisConfigured,
        BindingMismatch,
        Installed
    }
}
