/*
 * Simulates scanning of file servers from configured simulation data instead of real shares.
 * Children and ACLs are generated per UNC URI with a Random seeded from the URI's hash, so within
 * a run a given URI yields the same result each time. Children are generated only for servers in
 * the file server simulation map, and ACLs only when that server names a domain found in the
 * domain map. Connection, initialization and warnings are no-ops, and object types come from the
 * shape of the URI alone.
 */
using System;
using System.Collections.Generic;
using System.IO;
using welvanix.core.framework.data;
using welvanix.core.framework.data.localization;
using welvanix.core.framework.extensions;
using welvanix.core.framework.interfaces.configuration;
using welvanix.core.framework.interfaces.logging;
using welvanix.core.framework.services;
using welvanix.core.framework.stuff;
using welvanix.technologies.core.connector;
using welvanix.technologies.core.constants;
using welvanix.technologies.core.data.configuration;
using welvanix.technologies.core.data.modification;
using welvanix.technologies.core.data.scanner;
using welvanix.technologies.core.data.simulation;
using welvanix.technologies.core.data.technology;
using welvanix.technologies.core.extensions;
using welvanix.technologies.core.interfaces.connector;
using System.ComponentModel;

namespace welvanix.technologies.fileSystem.connector
{
    /// <summary>This implementation of the technology resource connector is used instead of the technology connector when running the automated tests.</summary>
    public sealed class FileSystemSimulationTechnologyResourceConnector : SimulationTechnologyResourceConnector, ITechnologyResourceConnector
    {
        /// <summary>
        /// Keyed by domain name and looked up through a file server's AssociatedDomain when
        /// building ACLs.
        /// </summary>
        private readonly Dictionary<string, DomainSimulationConfigurationData> domainSimulationConfigurations;
        /// <summary>
        /// Keyed by the UNC server name; a server missing here gets no children and no ACL.
        /// </summary>
        private readonly Dictionary<string, FileServerSimulationConfigurationData> fileServerSimulationConfigurations;

        public FileSystemSimulationTechnologyResourceConnector(IApplicationConfiguration applicationConfiguration)
        {
            domainSimulationConfigurations = applicationConfiguration.GetDomainSimulationConfigurations();
            fileServerSimulationConfigurations = applicationConfiguration.GetFileServerSimulationConfigurations();
        }

        public string GetNormalUri(string uri)
        {
            return uri.ToNormalPath(); // we do nothing special
        }

        public IDisposable OpenResourceConnection(ServiceManager serviceManager, ResourceConnectionScope scope, string uri, int loginCredentialId)
        {
            return new EmptyDisposable(); // we do nothing
        }

        public void InitializeScanResource(ServiceManager serviceManager, IDisposable resourceConnection, ScanResourceData scanResource)
        {
            // we do nothing
        }

        public LanguageStringData[] GetObjectScanWarnings(ServiceManager serviceManager, IDisposable resourceConnection, ResourceScanTaskParameter parameter, ScanResourceData scanResource, int scanDepth)
        {
            return Array.Empty<LanguageStringData>();
        }

        public ScanResourceData[] GetChildrenObjects(ServiceManager serviceManager, IDisposable resourceConnection, ResourceScanTaskParameter parameter, ScanResourceData scanResource)
        {
            string server = scanResource.Uri.GetUncPathServerName();
            if (!fileServerSimulationConfigurations.TryGetValue(server, out FileServerSimulationConfigurationData fileServerSimulation))
                return Array.Empty<ScanResourceData>(); // no data available

            Random random = new Random(scanResource.Uri.GetHashCode());
            // Child count by depth: none at or beyond MaxSubFolderDepth; at depth up to 2, between
            // half of MaxSubFolderCount and just under it; deeper, from MinSubFolderCount to
            // MaxSubFolderCount inclusive. With Max 10, Min 2 and MaxSubFolderDepth 5, depth 1
            // gives 5 + Next(5), so 5 to 9, depth 3 gives 2 + Next(9), so 2 to 10, and depth 5
            // gives 0.
            int numberOfChildren = scanResource.Depth < fileServerSimulation.MaxSubFolderDepth ? scanResource.Depth <= 2 ? random.Next(fileServerSimulation.MaxSubFolderCount / 2) + fileServerSimulation.MaxSubFolderCount / 2 : fileServerSimulation.MinSubFolderCount + random.Next(fileServerSimulation.MaxSubFolderCount - fileServerSimulation.MinSubFolderCount + 1) : 0;
            List<ScanResourceData> result = new List<ScanResourceData>();
            for (int i = 0; i < numberOfChildren; ++i)
            {
                // Each child is a folder one level deeper, with a generated name drawn from the
                // same seeded random, and it keeps its parent's claim and site.
                result.Add(new ScanResourceData
                {
                    // Path.Combine joins with "/" under Mono; the URI stays a UNC path with backslashes.
                    Uri = Path.Combine(scanResource.Uri, valueSimulator.GenerateText(random)).ToNormalPath(),
                    Depth = scanResource.Depth + 1,
                    ClaimId = scanResource.ClaimId,
                    SiteId = scanResource.SiteId,
                    IsFolder = true
                });
            }
            return result.ToArray();
        }

        public void FillResource(ServiceManager serviceManager, IDisposable resourceConnection, ResourceScanTaskParameter parameter, ScanResourceData scanResource, ref ResourceData resource)
        {
            // The URI is copied first, so resources that skip simulation still keep their address.
            resource.Uri = scanResource.Uri;

            string server = resource.Uri.GetUncPathServerName();
            // Server-level URIs, unconfigured servers, servers with no associated domain and
            // unknown domains all leave the resource with only its URI set.
            if (isFileServerUri(resource.Uri) || !fileServerSimulationConfigurations.TryGetValue(server, out FileServerSimulationConfigurationData fileServerSimulation) || string.IsNullOrEmpty(fileServerSimulation.AssociatedDomain) || !domainSimulationConfigurations.TryGetValue(fileServerSimulation.AssociatedDomain, out DomainSimulationConfigurationData domainSimulation))
                return; // its no children simulation -> we can return

            // Seeding from the URI makes the generated ACL repeatable for the same path within a
            // run.
            Random random = new Random(resource.Uri.GetHashCode());
            bool isRoot = isShareUri(scanResource.Uri);
            resource.Acl = BuildAcl(random, fileServerSimulation, domainSimulation, scanResource.ParentResource, resource.Uri); // we resolve the ACL directly
            // The flags follow the ACL's shape: 32 when no ACL was built, 16 when it has no
            // entries, otherwise 0.
            resource.AclFlags = resource.Acl == null ? 32 : resource.Acl.Aces == null || resource.Acl.Aces.Length == 0 ? 16 : 0;
        }

        public bool HandleScanError(ServiceManager serviceManager, IDisposable resourceConnection, ResourceData resource, Exception exception)
        {
            serviceManager.GetFeature<ILogger>()
                .Error("ResourceScanTaskExecutor", exception is UnauthorizedAccessException ? $"Access denied to {resource.Uri}" : $"Error while retrieving object children: {exception.Message}");
            // The error is both logged and stored on the resource; NativeCode takes the Win32
            // error code when present, 5 for access denied, and 0 otherwise.
            resource.Errors = resource.Errors.Add(new MessageData
            {
                Message = 130.ToLanguageString(exception.Message),
                NativeMessage = exception.Message,
                NativeCode = exception is Win32Exception exception1 ? exception1.NativeErrorCode : exception is UnauthorizedAccessException ? 5 : 0,
                TechnologyId = resource.TechnologyId
            });
            return true; // always retry
        }

        public int GetObjectType(ServiceManager serviceManager, IDisposable resourceConnection, ResourceScanTaskParameter parameter, ScanResourceData scanResource, ResourceData resource)
        {
            // The checks go by URI shape: a bare server first, then a two-segment share, then
            // folder versus file by IsFolder. For example \\srv hits the first check and
            // \\srv\share the second.
            if (isFileServerUri(scanResource.Uri)) return 1073741825;
            if (isShareUri(scanResource.Uri)) return 1073741840;

            return scanResource.IsFolder ? 1073741856 : 536870912;
        }

        public TechnologyConfigurationData GetTechnologyConfiguration(ServiceManager serviceManager, IDisposable resourceConnection, SystemEntryPointData parameterEntryPoint)
        {
            return new TechnologyConfigurationData
            {
            };
        }

        private bool isFileServerUri(string uri)
        {
            string normalizedUri = uri.ToNormalPath();

            // True only for a URI that starts with two backslashes and has no further backslash,
            // such as \\srv; \\srv\share fails because IndexOf finds the third backslash.
            return normalizedUri.StartsWith("\\\\", StringComparison.Ordinal) && normalizedUri.IndexOf('\\', 2) < 0;
        }

        private bool isShareUri(string uri)
        {
            string normalizedUri = uri.ToNormalPath();

            // Empty segments are dropped, so \\srv\share and \\srv\share\ both split into two
            // parts and count as shares, while \\srv\share\docs gives three parts and fails.
            return normalizedUri.StartsWith("\\\\", StringComparison.Ordinal) && normalizedUri.Split(new[] { '\\' }, StringSplitOptions.RemoveEmptyEntries).Length == 2;
        }
    }
}
