/*
 * Manages IIS application pools and sites through a single ServerManager held for the object's
 * lifetime. Query methods report install and execution states, and the install, update, uninstall
 * and start methods change them. Edits to pools, sites and configuration sections stay in the
 * ServerManager's memory until CommitChanges is called; Dispose releases it. Lookups go through
 * getAppPool and getSite, which turn lookup exceptions into null, so a missing item becomes
 * NotInstalled or a no-op. Live state reads are retried on COMException, and binding certificates
 * are resolved through the IConfigurationCertificates feature of the ServiceManager.
 */
using welvanix.core.configuration.iis.enums;
using welvanix.core.configuration.iis.extensions;
using welvanix.core.configuration.interfaces;
using welvanix.core.framework.services;
using Microsoft.Web.Administration;
using Polly;
using Polly.Retry;
using System;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;
using Binding = Microsoft.Web.Administration.Binding;

namespace welvanix.core.configuration.iis {
    public class IisManager : IDisposable {
        /// <summary>
        /// setRequireSsl writes this constant, while getRequireSsl compares the stored value
        /// against RequireSslValue instead.
        /// </summary>
        private const string RequireSslFlag = "Ssl";
        private const string RequireSslValue = "8";
        private readonly ServerManager serverManager;
        private readonly ServiceManager serviceManager;

        public IisManager(ServiceManager serviceManager) {
            this.serviceManager = serviceManager;
            serverManager = new ServerManager();
        }

        /// <summary>
        /// Only COMException is retried: up to 10 retries, 100 ms apart, so at most 11 attempts and
        /// about one second of waiting. Other exceptions propagate at once, and if the 10th retry
        /// fails its COMException is rethrown.
        /// </summary>
        private readonly RetryPolicy retryPolicy = Policy
            .Handle<COMException>()
            .WaitAndRetry(10, retryAttempt => TimeSpan.FromMilliseconds(100));

        public void Dispose() {
            serverManager.Dispose();
        }

        public void CommitChanges() {
            serverManager.CommitChanges();
        }

        /// <summary>
        /// The pool must use the Integrated pipeline and exactly this runtime version (ordinal,
        /// case-sensitive). A null loadUserProfile skips that check. Example: a pool on "v2.0"
        /// queried with the default "v4.0" returns MisConfigured.
        /// </summary>
        public AppPoolInstallState GetAppPoolInstallState(string name, string managedRuntimeVersion = "v4.0", bool? loadUserProfile = null) {
            if(name == null)
                throw new ArgumentNullException(nameof(name));

            var appPool = getAppPool(name);
            if(appPool == null)
                return AppPoolInstallState.NotInstalled;

            if(appPool.ManagedPipelineMode != ManagedPipelineMode.Integrated || !string.Equals(appPool.ManagedRuntimeVersion, managedRuntimeVersion) ||
               (loadUserProfile != null && appPool.ProcessModel.LoadUserProfile != loadUserProfile))
                return AppPoolInstallState.MisConfigured;

            return AppPoolInstallState.Installed;
        }

        public void InstallOrUpdateAppPool(string name, string managedRuntimeVersion = "v4.0", bool? loadUserProfile = null) {
            if(name == null)
                throw new ArgumentNullException(nameof(name));
            if(name == string.Empty)
                throw new ArgumentException("Argument must not be empty", nameof(name));

            // A missing pool comes back as null from getAppPool, so it is added here; an existing
            // pool is updated in place.
            var appPool = getAppPool(name) ?? serverManager.ApplicationPools.Add(name);

            appPool.ManagedPipelineMode = ManagedPipelineMode.Integrated;
            appPool.ManagedRuntimeVersion = managedRuntimeVersion;
            // When loadUserProfile is null, the pool's current setting is kept.
            if(loadUserProfile != null)
                appPool.ProcessModel.LoadUserProfile = loadUserProfile.Value;
        }

        public void UninstallAppPool(string name) {
            if(name == null)
                throw new ArgumentNullException(nameof(name));
            var appPool = getAppPool(name);
            if(appPool == null)
                return;
            // A missing pool is a no-op; the removal takes effect only after CommitChanges.
            serverManager.ApplicationPools.Remove(appPool);
        }

        public ExecutionState GetAppPoolExecutionState(string name) {
            if(name == null)
                throw new ArgumentNullException(nameof(name));

            var pool = getAppPool(name);
            if(pool == null)
                return ExecutionState.NotInstalled;

            // State is read from the running server rather than from configuration, so it is
            // wrapped in the COMException retry policy.
            return retryPolicy.Execute(() => {
                var result = pool.State.ToExecutionState();
                return result;
            });
        }

        public void StartAppPool(string name) {
            if(name == null)
                throw new ArgumentNullException(nameof(name));

            var appPool = getAppPool(name);
            // With the null-conditional checks a missing pool compares false and nothing happens.
            // Pools that are started or starting are left alone.
            if(appPool?.State == ObjectState.Stopped || appPool?.State == ObjectState.Stopping || appPool?.State == ObjectState.Unknown)
                appPool.Start();
        }

        public SiteInstallState GetSiteInstallState(string name, string physicalPath) {
            if(name == null)
                throw new ArgumentNullException(nameof(name));
            if(physicalPath == null)
                throw new ArgumentNullException(nameof(physicalPath));

            // Checks run in order and the first failure decides: existence, binding shape, SSL
            // flags, physical path (case-insensitive), then Windows authentication enabled.
            var site = getSite(name);
            if(site == null)
                return SiteInstallState.NotInstalled;
            // getSitePort returns null for zero or several bindings, or for a binding without an
            // endpoint or certificate hash.
            if(getSitePort(site) == null)
                return SiteInstallState.BindingMismatch;

            var siteDirectory = (string)site.Applications["/"].VirtualDirectories["/"].Attributes["physicalPath"].Value;
            if(!getRequireSsl(name))
                return SiteInstallState.MisConfigured;
            if(!string.Equals(siteDirectory, physicalPath, StringComparison.OrdinalIgnoreCase))
                return SiteInstallState.MisConfigured;
            if(!getIsWindowsAuthenticationMatching(name, true))
                return SiteInstallState.MisConfigured;


            return SiteInstallState.Installed;
        }

        /// <summary>
        /// New sites get one wildcard binding on the port with the certificate. Existing sites have
        /// their path and pool reset and all their bindings replaced. Nothing is persisted until
        /// CommitChanges.
        /// </summary>
        public void InstallOrUpdateSite(string appPoolName, string siteName, string physicalPath, int port, X509Certificate2 certificate) {
            if(appPoolName == null)
                throw new ArgumentNullException(nameof(appPoolName));
            if(siteName == null)
                throw new ArgumentNullException(nameof(siteName));
            if(siteName == string.Empty)
                throw new ArgumentException("Argument must not be empty", nameof(siteName));
            if(physicalPath == null)
                throw new ArgumentNullException(nameof(physicalPath));
            if(physicalPath == string.Empty)
                throw new ArgumentException("Argument must not be empty", nameof(physicalPath));

            var site = getSite(siteName);
            if(site == null) {
                // Wildcard IP configuration
                var wildcardBindingInformation = $"*:{port}:";
                // Passing a certificate hash makes ServerManager create a certificate binding on
                // every address; for example, port 443 gives "*:443:".
                site = serverManager.Sites.Add(siteName, wildcardBindingInformation, physicalPath, certificate.GetCertHash());

                var appPool = getAppPool(appPoolName);
                // If the pool does not exist, the new site returns here with its default pool, and
                // Windows authentication and SSL flags are not set.
                if(appPool == null)
                    return;

                var rootApp = site.Applications["/"];
                rootApp.ApplicationPoolName = appPool.Name;
                setWindowsAuthentication(siteName, true);
                setRequireSsl(siteName);
                return;
            }

            // Reset the site's physical path (as it might change)
            site.Applications["/"].VirtualDirectories["/"].Attributes["physicalPath"].Value = physicalPath;

            // Unlike the creation path, a missing pool here only skips the pool assignment; the
            // remaining steps still run.
            var existingAppPool = getAppPool(appPoolName);
            if(existingAppPool != null)
                site.Applications["/"].ApplicationPoolName = existingAppPool.Name;

            // Add new bindings
            site.Bindings.Clear();
            // After the clear the site has exactly one binding, which is the shape getSitePort and
            // GetBindingPort accept.
            var hostName = $"*:{port}:";
            // The certificate is referenced in the personal (My) store.
            site.Bindings.Add(hostName, certificate.GetCertHash(), StoreName.My.ToString());
            setWindowsAuthentication(siteName, true);
            setRequireSsl(siteName);
        }

        /// <summary>
        /// Any exception, such as a missing section or site, yields false, which
        /// GetSiteInstallState reports as MisConfigured. The "enabled" value must be a bool equal
        /// to value.
        /// </summary>
        private bool getIsWindowsAuthenticationMatching(string siteName, bool value) {
            try {
                var windowsAuthentication = serverManager.GetApplicationHostConfiguration()
                    .GetSection("system.webServer/security/authentication/windowsAuthentication", siteName);

                dynamic? enabledProperty = windowsAuthentication["enabled"];
                return (enabledProperty is bool enabledValue) && (enabledValue == value);
            }
            catch {
                return false;
            }
        }

        /// <summary>
        /// The value is written to the site's location in applicationHost configuration and is
        /// saved by CommitChanges.
        /// </summary>
        private void setWindowsAuthentication(string siteName, bool value) {
            var windowsAuthentication = serverManager.GetApplicationHostConfiguration()
                .GetSection("system.webServer/security/authentication/windowsAuthentication", siteName);

            windowsAuthentication["enabled"] = value;
        }

        /// <summary>
        /// The string form of the sslFlags attribute must equal RequireSslValue exactly.
        /// </summary>
        private bool getRequireSsl(string siteName) {
            if(siteName == null)
                throw new ArgumentNullException(nameof(siteName));
            var securitySection = serverManager.GetApplicationHostConfiguration().GetSection(
                "system.webServer/security/access",
                siteName);
            var sslFlags = securitySection["sslFlags"];
            return sslFlags.ToString() == RequireSslValue;
        }

        private void setRequireSsl(string siteName) {
            if(siteName == null)
                throw new ArgumentNullException(nameof(siteName));
            var securitySection = serverManager.GetApplicationHostConfiguration().GetSection(
                "system.webServer/security/access",
                siteName);
            securitySection["sslFlags"] = RequireSslFlag;
        }

        public void UninstallSite(string name) {
            if(name == null)
                throw new ArgumentNullException(nameof(name));
            var site = getSite(name);
            if(site == null)
                return;
            // A missing site is a no-op.
            serverManager.Sites.Remove(site);
        }

        public ExecutionState GetSiteExecutionState(string name) {
            if(name == null)
                throw new ArgumentNullException(nameof(name));

            var site = getSite(name);
            if(site == null)
                return ExecutionState.NotInstalled;

            // A site with no bindings is reported Stopped without querying its live state.
            if(site.Bindings == null || site.Bindings.Count <= 0)
                return ExecutionState.Stopped;

            return retryPolicy.Execute(() => {
                var result = site.State.ToExecutionState();
                return result;
            });
        }

        public void StartSite(string name) {
            if(name == null)
                throw new ArgumentNullException(nameof(name));

            var site = getSite(name);
            // This follows StartAppPool: a missing site does nothing, and only stopped, stopping
            // or unknown sites are started.
            if(site?.State == ObjectState.Stopped || site?.State == ObjectState.Stopping || site?.State == ObjectState.Unknown)
                site.Start();
        }

        public X509Certificate2? GetBindingCertificate(string siteName) {
            if(siteName == null)
                throw new ArgumentNullException(nameof(siteName));
            var site = getSite(siteName);
            // Only a site with exactly one binding that has an endpoint is considered; otherwise
            // the result is null.
            if(site?.Bindings == null || site.Bindings.Count != 1 || site.Bindings[0].EndPoint == null)
                return null;

            var binding = site.Bindings[0];
            var hash = binding.CertificateHash;

            var certificatesImpl = serviceManager.GetFeature<IConfigurationCertificates>();
            // The raw binding hash is turned into a thumbprint by the certificates feature. A
            // blank result means no certificate can be found, so null is returned.
            string thumbprint = certificatesImpl.GetThumbprintFromCertificateHash(hash);
            if(string.IsNullOrWhiteSpace(thumbprint)) {
                return null;
            }

            // The lookup uses the store recorded on the binding, not a fixed store.
            var certificate = certificatesImpl.GetCertificateByThumbprint(binding.CertificateStoreName, thumbprint);
            return certificate;
        }

        public int? GetBindingPort(string siteName) {
            if(siteName == null)
                throw new ArgumentNullException(nameof(siteName));

            var site = getSite(siteName);
            // This applies the same binding rule as getSitePort, addressed by site name.
            if(site == null || site.Bindings?.Count != 1 || site.Bindings[0].EndPoint == null || site.Bindings[0].CertificateHash == null)
                return null;
            return site.Bindings[0].EndPoint.Port;
        }

        private ApplicationPool? getAppPool(string name) {
            if(name == null)
                throw new ArgumentNullException(nameof(name));
            try {
                // The indexer lookup is wrapped in a catch so that any failure reads as "not
                // found" and callers never see the exception.
                var appPool = serverManager.ApplicationPools[name];
                return appPool;
            }
            catch {
                return null;
            }
        }

        private Site? getSite(string name) {
            if(name == null)
                throw new ArgumentNullException(nameof(name));
            try {
                var site = serverManager.Sites[name];
                return site;
            }
            catch {
                return null;
            }
        }


        private int? getSitePort(Site site) {
            // The binding must be the only one and must carry an endpoint and a certificate hash.
            // Example: a single certificate binding on 8443 returns 8443, while a site with two
            // bindings returns null.
            if(site == null || site.Bindings?.Count != 1 || site.Bindings[0].EndPoint == null || site.Bindings[0].CertificateHash == null)
                return null;
            return site.Bindings[0].EndPoint.Port;
        }

    }
}
