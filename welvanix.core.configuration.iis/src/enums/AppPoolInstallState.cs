/*
 * Install condition of the CARO application pool as IIS reports it.
 */
namespace welvanix.core.configuration.iis.enums;

public enum AppPoolInstallState
{
    Unknown,
    NotInstalled,
    MisConfigured,
    Installed
}
