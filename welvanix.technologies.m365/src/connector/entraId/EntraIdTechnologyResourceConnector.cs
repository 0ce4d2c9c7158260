/*
 * Adapts the Entra ID resource service to the scanner's connector contract. OpenResourceConnection
 * gets an EntraIdResourceService from the IMicrosoft365 feature for a login credential and returns
 * it as the connection. Every later call that uses the connection turns it back into that service
 * with FromResourceConnection and passes the work to it, so the connection passed in must be one
 * this connector opened. Exceptions are recorded on the resource rather than thrown, both for
 * failed scan objects and in HandleScanError.
 */
using System;
using welvanix.core.framework.data.localization;
using welvanix.core.framework.services;
using welvanix.technologies.core.constants;
using welvanix.technologies.core.data.configuration;
using welvanix.technologies.core.data.scanner;
using ResourceData = welvanix.technologies.core.data.scanner.ResourceData;
using welvanix.technologies.core.data.technology;
using welvanix.technologies.core.interfaces.connector;
using welvanix.technologies.m365.constants;
using welvanix.technologies.m365.extensions;
using welvanix.technologies.m365.interfaces;
using welvanix.technologies.m365.services.entraId;
using Microsoft.Graph.Models;

namespace welvanix.technologies.m365.connector.entraId
{
    public sealed class EntraIdTechnologyResourceConnector : ITechnologyResourceConnector
    {
        /// <summary>
        /// Entra ID URIs need no normalizing here, so the input is returned as it came, including
        /// null.
        /// </summary>
        public string GetNormalUri(string uri)
        {
            return uri;
        }

        /// <summary>
        /// The scope and uri are not read; only the credential id decides which service is
        /// returned.
        /// </summary>
        public IDisposable OpenResourceConnection(ServiceManager serviceManager, ResourceConnectionScope scope, string uri, int loginCredentialId)
        {
            IMicrosoft365 m365Service = serviceManager.GetFeature<IMicrosoft365>();
            
            EntraIdResourceService entraIdResourceService = m365Service.GetEntraIdResourceConnection(loginCredentialId);

            return entraIdResourceService;
        }

        public void InitializeScanResource(ServiceManager serviceManager, IDisposable resourceConnection, ScanResourceData scanResource)
        {
            EntraIdResourceService resourceService = EntraIdResourceService.FromResourceConnection(resourceConnection);

            resourceService.InitializeScanResource(scanResource);
        }

        public LanguageStringData[] GetObjectScanWarnings(ServiceManager serviceManager, IDisposable resourceConnection, ResourceScanTaskParameter parameter, ScanResourceData scanResource, int scanDepth)
        {
            // No scan warnings are produced for any object or scan depth.
            return Array.Empty<LanguageStringData>();
        }

        public ScanResourceData[] GetChildrenObjects(ServiceManager serviceManager, IDisposable resourceConnection, ResourceScanTaskParameter parameter, ScanResourceData scanResource)
        {
            EntraIdResourceService resourceService = EntraIdResourceService.FromResourceConnection(resourceConnection);

            var childrenObjects = resourceService.GetChildrenObjects(scanResource);

            return childrenObjects;
        }

        public void FillResource(ServiceManager serviceManager, IDisposable resourceConnection, ResourceScanTaskParameter parameter, ScanResourceData scanResource, ref ResourceData resource)
        {
            // A scan entry may hold an exception in place of a Graph object. It is recorded on the
            // resource, and the fill below still runs with the same scan resource.
            if (scanResource.NativeObject is Exception exc)
            {
                exc.AddToResourceErrors(resource);   
            }

            EntraIdResourceService resourceService = EntraIdResourceService.FromResourceConnection(resourceConnection);
            
            resourceService.FillResource(ref resource, scanResource);
        }

        public bool HandleScanError(ServiceManager serviceManager, IDisposable resourceConnection, ResourceData resource, Exception exception)
        {
            // Every exception is recorded on the resource, and true is returned whatever the
            // exception is.
            exception.AddToResourceErrors(resource);
            
            return true;
        }

        public int GetObjectType(ServiceManager serviceManager, IDisposable resourceConnection, ResourceScanTaskParameter parameter, ScanResourceData scanResource, ResourceData resource)
        {
            EntraIdResourceService resourceService = EntraIdResourceService.FromResourceConnection(resourceConnection);
            
            return resourceService.GetObjectType(scanResource);
        }

        public TechnologyConfigurationData GetTechnologyConfiguration(ServiceManager serviceManager, IDisposable resourceConnection, SystemEntryPointData parameterEntryPoint)
        {
            // Only PropertyConfigurations is filled, and parameterEntryPoint is not read.
            EntraIdResourceService resourceService = EntraIdResourceService.FromResourceConnection(resourceConnection);

            return new TechnologyConfigurationData
            {
                PropertyConfigurations = resourceService.GetPropertyConfigurationData()
            };
        }
    }
}
