using System.Security.Cryptography.X509Certificates;
using welvanix.core.configuration.iis.enums;

namespace welvanix.core.configuration.iis.ui.types;

/// <summary>
/// Result of one check of the web client setup: pool and site states, the certificates to choose from and the
/// certificate and port the site is bound to.
/// </summary>
public sealed class IisConfigurationResult(
    AppPoolInstallState appPoolInstallState,
    ExecutionState appPoolExecutionState,
    SiteInstallState siteInstallState,
    ExecutionState siteExecutionState,
    X509Certificate2[] allCertificates,
    X509Certificate2 bindingCertificate,
    int? bindingPort)
{
    public AppPoolInstallState AppPoolInstallState { get; } = appPoolInstallState;
    public ExecutionState AppPoolExecutionState { get; } = appPoolExecutionState;
    public SiteInstallState SiteInstallState { get; } = siteInstallState;
    public ExecutionState SiteExecutionState { get; } = siteExecutionState;
    public X509Certificate2[] AllCertificates { get; } = allCertificates;
    public X509Certificate2 BindingCertificate { get; } = bindingCertificate;
    public int? BindingPort { get; } = bindingPort;

    /// <summary>
    /// True when pool and site are installed and started and bound to a certificate and port.
    /// </summary>
    public bool IsValid => AppPoolInstallState == AppPoolInstallState.Installed &&
                           AppPoolExecutionState == ExecutionState.Started &&
                           SiteInstallState == SiteInstallState.Installed &&
                           SiteExecutionState == ExecutionState.Started &&
                           BindingCertificate != null &&
                           BindingPort != null;
}
