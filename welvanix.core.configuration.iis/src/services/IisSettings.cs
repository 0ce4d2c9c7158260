/*
 * Immutable snapshot of the CARO pool and site as read from IIS, with IsInstalled summing up
 * whether everything is in place and running.
 */
using System.Security.Cryptography.X509Certificates;
using welvanix.core.configuration.iis.enums;

namespace welvanix.core.configuration.iis.services
{
    public sealed class IisSettings(
        AppPoolInstallState appPoolInstallState,
        ExecutionState appPoolExecutionState,
        SiteInstallState siteInstallState,
        ExecutionState siteExecutionState,
        X509Certificate2? certificate,
        int? port)
    {
        public AppPoolInstallState AppPoolInstallState { get; } = appPoolInstallState;
        public ExecutionState AppPoolExecutionState { get; } = appPoolExecutionState;
        public SiteInstallState SiteInstallState { get; } = siteInstallState;
        public ExecutionState SiteExecutionState { get; } = siteExecutionState;
        public X509Certificate2? Certificate { get; } = certificate;
        public int? Port { get; } = port;

        /// <summary>
        /// True only when the pool and the site are both Installed and Started and a certificate
        /// and a port are bound; for example, a pool in Starting state or a site with
        /// BindingMismatch makes it false.
        /// </summary>
        public bool IsInstalled
        {
            get
            {
                return AppPoolInstallState == AppPoolInstallState.Installed &&
                       AppPoolExecutionState == ExecutionState.Started &&
                       SiteInstallState == SiteInstallState.Installed &&
                       SiteExecutionState == ExecutionState.Started &&
                       Certificate != null &&
                       Port != null;
            }
        }
    }
}
