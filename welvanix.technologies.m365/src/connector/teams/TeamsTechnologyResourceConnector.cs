/*
 * Scans Microsoft Teams resources. A connection is opened through the IMicrosoft365 feature for a
 * login credential. Each later step wraps that connection in TeamsResourceService and delegates to
 * it: initialization, child enumeration, filling, object typing and property configuration. Errors
 * are recorded on the resource rather than thrown, including an exception carried as a scan
 * resource's NativeObject. URIs are used unchanged, and no scan warnings are produced.
 */
using Azure.Core;
using welvanix.core.framework.data.localization;
using welvanix.core.framework.services;
using welvanix.technologies.core.constants;
using welvanix.technologies.core.data.configuration;
using welvanix.technologies.core.data.scanner;
using welvanix.technologies.core.data.technology;
using welvanix.technologies.core.interfaces.connector;
using welvanix.technologies.m365.extensions;
using welvanix.technologies.m365.interfaces;
using welvanix.technologies.m365.services.teams;
using Microsoft.Graph;
using System;

namespace welvanix.technologies.m365.connector.teams
{
    public sealed class TeamsTechnologyResourceConnector : ITechnologyResourceConnector
    {
        public string GetNormalUri(string uri)
        {
            return uri;
        }

        public IDisposable OpenResourceConnection(ServiceManager serviceManager, ResourceConnectionScope scope, string uri, int loginCredentialId)
        {
            // The connection depends only on the login credential id. The IDisposable returned
            // here is what every later method receives as resourceConnection.
            return serviceManager.GetFeature<IMicrosoft365>().GetTeamsResourceConnection(loginCredentialId);
        }

        public void InitializeScanResource(ServiceManager serviceManager, IDisposable resourceConnection, ScanResourceData scanResource)
        {
            var resourceService = TeamsResourceService.FromResourceConnection(resourceConnection);

            resourceService.InitializeScanResource(scanResource);
        }

        public LanguageStringData[] GetObjectScanWarnings(ServiceManager serviceManager, IDisposable resourceConnection, ResourceScanTaskParameter parameter, ScanResourceData scanResource, int scanDepth)
        {
            return Array.Empty<LanguageStringData>();
        }

        public ScanResourceData[] GetChildrenObjects(ServiceManager serviceManager, IDisposable resourceConnection, ResourceScanTaskParameter parameter, ScanResourceData scanResource)
        {
            var resourceService = TeamsResourceService.FromResourceConnection(resourceConnection);

            return resourceService.GetChildrenObjects(scanResource);
        }

        public void FillResource(ServiceManager serviceManager, IDisposable resourceConnection, ResourceScanTaskParameter parameter, ScanResourceData scanResource, ref ResourceData resource)
        {
            // An exception stored on the scan resource is recorded first, and then the resource is
            // still filled by the service.
            if (scanResource.NativeObject is Exception exception)
            {
                exception.AddToResourceErrors(resource);
            }

            var resourceService = TeamsResourceService.FromResourceConnection(resourceConnection);

            resourceService.FillResource(ref resource, scanResource);
        }

        public bool HandleScanError(ServiceManager serviceManager, IDisposable resourceConnection, ResourceData resource, Exception exception)
        {
            // Every scan exception is added to the resource's errors, and the method returns true
            // for all of them.
            exception.AddToResourceErrors(resource);

            return true;
        }

        public int GetObjectType(ServiceManager serviceManager, IDisposable resourceConnection, ResourceScanTaskParameter parameter, ScanResourceData scanResource, ResourceData resource)
        {
            var resourceService = TeamsResourceService.FromResourceConnection(resourceConnection);

            return resourceService.GetObjectType(scanResource);
        }

        public TechnologyConfigurationData GetTechnologyConfiguration(ServiceManager serviceManager, IDisposable resourceConnection, SystemEntryPointData parameterEntryPoint)
        {
            var resourceService = TeamsResourceService.FromResourceConnection(resourceConnection);

            // The configuration carries only the property configurations from the Teams service;
            // no other fields are set.
            return new TechnologyConfigurationData
            {
                PropertyConfigurations = resourceService.GetPropertyConfigurationData()
            };
        }
    }
}
