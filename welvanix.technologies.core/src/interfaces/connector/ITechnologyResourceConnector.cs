/*
 * Scans resources for a technology. A caller opens a connection for a URI, a scope and a login
 * credential. The returned IDisposable is then passed to each scan call, so it must stay open
 * across them. Scan resources are initialized, expanded into children and filled into
 * ResourceData, with warnings, object type and error handling per resource.
 * GetTechnologyConfiguration reads the technology configuration over the same connection for one
 * entry point.
 */
namespace welvanix.technologies.core.interfaces.connector
{
    using System;
    using welvanix.core.framework.data.localization;
    using welvanix.core.framework.services;
    using welvanix.technologies.core.data.configuration;
    using welvanix.technologies.core.data.scanner;
    using welvanix.technologies.core.data.technology;
    using welvanix.technologies.core.constants;

    public interface ITechnologyResourceConnector
    {
        public string GetNormalUri(string uri);

        /// <summary>
        /// loginCredentialId selects which credential the opened connection uses.
        /// </summary>
        public IDisposable OpenResourceConnection(ServiceManager serviceManager, ResourceConnectionScope scope, string uri, int loginCredentialId);

        public void InitializeScanResource(ServiceManager serviceManager, IDisposable resourceConnection, ScanResourceData scanResource);

        /// <summary>
        /// Warnings come back as localized LanguageStringData instead of plain strings, and the
        /// scan depth is passed as well.
        /// </summary>
        public LanguageStringData[] GetObjectScanWarnings(ServiceManager serviceManager, IDisposable resourceConnection, ResourceScanTaskParameter parameter, ScanResourceData scanResource, int scanDepth);

        public ScanResourceData[] GetChildrenObjects(ServiceManager serviceManager, IDisposable resourceConnection, ResourceScanTaskParameter parameter, ScanResourceData scanResource);

        /// <summary>
        /// resource is passed by ref, so an implementation may fill the given instance or replace
        /// it; callers must use the variable's value after the call.
        /// </summary>
        public void FillResource(ServiceManager serviceManager, IDisposable resourceConnection, ResourceScanTaskParameter parameter, ScanResourceData scanResource, ref ResourceData resource);

        /// <summary>
        /// Receives the exception together with the connection and the resource it happened on, and
        /// answers with a bool.
        /// </summary>
        public bool HandleScanError(ServiceManager serviceManager, IDisposable resourceConnection, ResourceData resource, Exception exception);

        public int GetObjectType(ServiceManager serviceManager, IDisposable resourceConnection, ResourceScanTaskParameter parameter, ScanResourceData scanResource, ResourceData resource);

        /// <summary>
        /// Gets the current technology configuration.
        /// </summary>
        /// <param name="serviceManager">The service manager from which to access technology services from.</param>
        /// <param name="resourceConnection">Connection to the IT system.</param>
        /// <param name="parameterEntryPoint">System entry points to get content from.</param>
        /// <returns>The current technology configuration.</returns>
        public TechnologyConfigurationData GetTechnologyConfiguration(ServiceManager serviceManager, IDisposable resourceConnection, SystemEntryPointData parameterEntryPoint);

    }
}
