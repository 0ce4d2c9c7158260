/*
 * Scans Active Directory objects for the connector framework: it opens an impersonated connection,
 * then hands listing, property reading and ACL reading to the IActiveDirectory feature and turns
 * the results into ResourceData. The feature and the scan login type are looked up on first use
 * and cached in fields, so any entry method can be the first one called. FillResource records
 * failures as error messages on the resource instead of throwing, and GetObjectType then
 * classifies the filled resource by its objectClass property.
 */
namespace welvanix.technologies.activeDirectory.connector
{
    using System;
    using System.ComponentModel;
    using System.Linq;

    using welvanix.core.framework.constants.security;
    using welvanix.core.framework.data;
    using welvanix.core.framework.data.io;
    using welvanix.core.framework.data.localization;
    using welvanix.core.framework.extensions;
    using welvanix.core.framework.interfaces.configuration;
    using welvanix.core.framework.interfaces.security;
    using welvanix.core.framework.services;
    using welvanix.technologies.activeDirectory.constants;
    using welvanix.technologies.activeDirectory.services;
    using welvanix.technologies.core.constants;
    using welvanix.technologies.core.data;
    using welvanix.technologies.core.data.configuration;
    using welvanix.technologies.core.data.scanner;
    using welvanix.technologies.core.data.technology;
    using welvanix.technologies.core.interfaces.connector;

    public sealed class ActiveDirectoryTechnologyResourceConnector : Service, ITechnologyResourceConnector
    {
        /// <summary>
        /// -1 means not read yet; the first OpenResourceConnection converts the configured name and
        /// keeps the result for later calls.
        /// </summary>
        private int loginType = -1;
        /// <summary>
        /// Filled from the service manager by whichever method needs it first.
        /// </summary>
        private IActiveDirectory activeDirectory;

        #region ITechnologyResourceConnector Members

        /// <summary>
        /// URIs are used as given, with no normalization.
        /// </summary>
        public string GetNormalUri(string uri)
        {
            return uri;
        }

        /// <summary>
        /// The impersonation object is returned as the connection; no method of this class reads
        /// its resourceConnection parameter.
        /// </summary>
        public IDisposable OpenResourceConnection(
            ServiceManager serviceManager,
            ResourceConnectionScope scope,
            string uri,
            int loginCredentialId)
        {
            var configuration = serviceManager.GetFeature<IApplicationConfiguration>();
            // The setting loginTypes.resourceScan defaults to Interactive and is read only while
            // loginType is still negative, so later configuration changes have no effect on this
            // instance.
            this.loginType = this.loginType < 0 ? LoginTypes.ToLoginType(configuration.GetValue("loginTypes.resourceScan", "Interactive")) : this.loginType;
            var threadImpersonation = serviceManager.GetFeature<IThreadCredentialImpersonation>();
            return threadImpersonation.Impersonate(
                loginCredentialId,
                this.loginType,
                true,
                true);
        }

        public void InitializeScanResource(ServiceManager serviceManager, IDisposable resourceConnection,
            ScanResourceData scanResource)
        {
            this.activeDirectory = this.activeDirectory ?? serviceManager.GetFeature<IActiveDirectory>();
            this.activeDirectory.InitializeScanResource(scanResource);
        }

        /// <summary>
        /// Properties for the configuration are limited by the entry point's own regex, unlike
        /// GetChildrenObjects.
        /// </summary>
        public TechnologyConfigurationData GetTechnologyConfiguration(
            ServiceManager serviceManager,
            IDisposable resourceConnection,
            SystemEntryPointData parameterEntryPoint)
        {
            this.activeDirectory = this.activeDirectory ?? serviceManager.GetFeature<IActiveDirectory>();
            return this.activeDirectory.GetTechnologyConfiguration(
                parameterEntryPoint.Uri,
                parameterEntryPoint.ScanConfiguration.PropertyNameRegexPattern);
        }

        /// <summary>
        /// No scan warnings are produced; the array is always empty.
        /// </summary>
        public LanguageStringData[] GetObjectScanWarnings(
            ServiceManager serviceManager,
            IDisposable resourceConnection,
            ResourceScanTaskParameter parameter,
            ScanResourceData scanResource,
            int scanDepth)
        {
            return new LanguageStringData[]
            {
            };
        }

        /// <summary>
        /// Children are filtered by the fixed default class pattern, whatever the entry point's
        /// scan configuration says.
        /// </summary>
        public ScanResourceData[] GetChildrenObjects(
            ServiceManager serviceManager,
            IDisposable resourceConnection,
            ResourceScanTaskParameter parameter,
            ScanResourceData scanResource)
        {
            this.activeDirectory = this.activeDirectory ?? serviceManager.GetFeature<IActiveDirectory>();
            return this.activeDirectory.GetChildren(
                scanResource,
                ActiveDirectoryScanConfigurationDefaultValues.ClassNameRegexPattern);
        }

        /// <summary>
        /// The two try blocks are independent, so an ACL failure is recorded and property reading
        /// still runs; each failure adds one MessageData to resource.Errors.
        /// </summary>
        public void FillResource(
            ServiceManager serviceManager,
            IDisposable resourceConnection,
            ResourceScanTaskParameter parameter,
            ScanResourceData scanResource,
            ref ResourceData resource)
        {
            this.activeDirectory = this.activeDirectory ?? serviceManager.GetFeature<IActiveDirectory>();

            resource.Uri = scanResource.Uri;
            try
            {
                // The ACL is read only when the scan configuration asks for container permissions;
                // otherwise Acl and AclFlags keep their incoming values.
                if (parameter.EntryPoint.ScanConfiguration.ReadContainerPermissions)
                {
                    resource.Acl = this.activeDirectory.GetAcl(scanResource);
                    // AclFlags is 32 when no ACL came back, 16 when an ACL came back with a null
                    // or empty Aces array, and 0 when it has entries.
                    resource.AclFlags = resource.Acl == null
                        ? 32L
                        : resource.Acl.Aces == null || resource.Acl.Aces.Length == 0
                            ? 16L
                            : 0;
                }
            }
            catch (Exception exception)
            {
                // The full exception text is logged; the stored message uses language string 131
                // with the exception message.
                var log = serviceManager.GetFeature<welvanix.core.framework.interfaces.logging.ILogger>();
                log.Error("AD-Scanner", exception.ToString());

                var win32Exception = exception as Win32Exception;
                // Only a Win32Exception contributes a native code; any other exception stores 0.
                var nativeErrorCode = win32Exception?.NativeErrorCode ?? 0;
                resource.Errors = resource.Errors.Add(
                    new MessageData
                    {
                        Message = 131.ToLanguageString(exception.Message),
                        NativeMessage = exception.Message,
                        NativeCode = nativeErrorCode,
                        TechnologyId = resource.TechnologyId
                    });
            }

            try
            {
                var properties = this.activeDirectory.GetProperties(
                    scanResource,
                    parameter.EntryPoint.ScanConfiguration.PropertyNameRegexPattern);

                // Each dictionary entry becomes one PropertyData with all its values.
                resource.Properties = properties.Select(kvp => new PropertyData() { Name = kvp.Key, Values = kvp.Value })
                    .ToArray();

                // The name is the last value of cn, else of name; both names compare
                // case-sensitively. A property with an empty Values array makes Last throw, which
                // the catch below records.
                resource.Name =
                    resource.Properties.FirstOrDefault(property => property.Name.Equals("cn"))
                        ?.Values.Last()
                    ?? resource.Properties.FirstOrDefault(property => property.Name.Equals("name"))
                        ?.Values.Last();
                if (string.IsNullOrEmpty(resource.Name))
                {
                    resource.Name = resource.Uri.Replace("LDAP://", string.Empty);
                    resource.Name = resource.Name.Substring(
                        resource.Name.IndexOf("=", StringComparison.OrdinalIgnoreCase) + 1);
                    resource.Name = resource.Name.Replace("\\,", "<<<#COMMA#>>>");
                    resource.Name = resource.Name.Substring(
                        0,
                        resource.Name.IndexOf(",", StringComparison.OrdinalIgnoreCase));
                    resource.Name = resource.Name.Replace("<<<#COMMA#>>>", ",");
                }

                // A missing description becomes an empty string rather than null.
                resource.Description = resource.Properties.FirstOrDefault(
                        property => property.Name.Equals("description"))?.Values.Last()
                    ?? string.Empty;
            }
            catch (Exception exception)
            {
                var log = serviceManager.GetFeature<welvanix.core.framework.interfaces.logging.ILogger>();
                log.Error("AD-Scanner", exception.ToString());

                var win32Exception = exception as Win32Exception;
                var nativeErrorCode = win32Exception?.NativeErrorCode ?? 0;
                resource.Errors = resource.Errors.Add(
                    new MessageData
                    {
                        Message = 131.ToLanguageString(exception.Message),
                        NativeMessage = exception.Message,
                        NativeCode = nativeErrorCode,
                        TechnologyId = resource.TechnologyId
                    });
            }
        }

        /// <summary>
        /// Always returns false, whatever the exception.
        /// </summary>
        public bool HandleScanError(
            ServiceManager serviceManager,
            IDisposable resourceConnection,
            ResourceData resource,
            Exception exception)
        {
            return false;
        }

        public int GetObjectType(
            ServiceManager serviceManager,
            IDisposable resourceConnection,
            ResourceScanTaskParameter parameter,
            ScanResourceData scanResource,
            ResourceData resource)
        {
            var objectClassProperty = resource.Properties.FirstOrDefault(
                p => p.Name.Equals("objectClass", StringComparison.OrdinalIgnoreCase));
            // The objectClass property name is matched case-insensitively and its last value
            // decides; e.g. values top, group give group. A missing property yields null, which
            // matches no class below.
            var scanObjectClass = objectClassProperty?.Values.LastOrDefault();

            // Users, group managed service accounts, contacts and foreign security principals all
            // classify as directory users.
            if ("user".Equals(scanObjectClass, StringComparison.OrdinalIgnoreCase)
                || "msDS-GroupManagedServiceAccount".Equals(scanObjectClass, StringComparison.OrdinalIgnoreCase)
                || "contact".Equals(scanObjectClass, StringComparison.OrdinalIgnoreCase)
                || "foreignSecurityPrincipal".Equals(scanObjectClass, StringComparison.OrdinalIgnoreCase))
            {
                return ObjectTypes.DirectoryUser;
            }
            
            if ("group".Equals(scanObjectClass, StringComparison.OrdinalIgnoreCase))
            {
                return ObjectTypes.DirectoryGroup;
            }

            if ("computer".Equals(scanObjectClass, StringComparison.OrdinalIgnoreCase))
            {
                return ObjectTypes.DirectoryComputer;
            }

            if ("container".Equals(scanObjectClass, StringComparison.OrdinalIgnoreCase))
            {
                // Containers and organizational units return fixed numeric codes rather than named
                // ObjectTypes constants.
                return 1073745920;
            }

            if ("organizationalUnit".Equals(scanObjectClass, StringComparison.OrdinalIgnoreCase))
            {
                return 1073743872;
            }

            // Any other class, including a missing objectClass, falls through to this default
            // code.
            return 536871040;
        }

        #endregion
    }

}
