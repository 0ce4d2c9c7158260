using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Backend.Tests.p024;
using welvanix.core.framework.constants.services;
using welvanix.core.framework.data;
using welvanix.core.framework.interfaces.claim;
using welvanix.core.framework.interfaces.configuration;
using welvanix.core.framework.interfaces.environment;
using welvanix.core.framework.interfaces.logging;
using welvanix.core.framework.interfaces.security;
using welvanix.core.framework.interfaces.services;
using welvanix.core.framework.services;
using welvanix.core.framework.services.clone;
using welvanix.core.framework.services.serialization;
using welvanix.technologies.core.constants;
using welvanix.technologies.core.data.configuration;
using welvanix.technologies.core.data.scanner;
using welvanix.technologies.core.interfaces;
using welvanix.technologies.core.interfaces.accounts;
using welvanix.technologies.core.interfaces.analysis;
using welvanix.technologies.core.interfaces.connector;
using welvanix.technologies.core.services;
using welvanix.technologies.core.services.analysis;
using Xunit;

namespace Backend.Tests.p023
{
    /// <summary>
    /// Runs the services a connector plugin gives, with the host features they need, and walks a
    /// technology's tree through its resource connector as the resource scan does.
    /// </summary>
    public static class ConnectorScan
    {
        /// <summary>
        /// This collects error and warning messages from all services. It is locked because
        /// services may log from several threads.
        /// </summary>
        public static readonly List<string> Log = new List<string>();

        public static string TestData(string name) => File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "testData", name));

        public static ServiceManager Start(IEnumerable<IFeature> services, Func<string, object> configuration = null)
        {
            // The fake host answers GetValue with the configured value, or else the caller's
            // default (args[1]). Every call it does not name returns null.
            var host = FakeService.Create((method, args) => method.Name switch
            {
                "GetValue" => configuration?.Invoke((string)args[0]) ?? (args.Length > 1 ? args[1] : null),
                "GetValuePathChildrenNames" => configuration?.Invoke((string)args[0]) ?? new string[0],
                "Impersonate" => new MemoryStream(),
                "GetCurrentUtcTime" => DateTime.UtcNow,
                "Error" or "Warning" => Add(args[1]),
                _ => null
            }, typeof(IApplicationConfiguration), typeof(IThreadCredentialImpersonation), typeof(ILogger),
                typeof(ICurrentTime), typeof(IClaimCache), typeof(IWellKnownAccountDetector), typeof(IDomainCollection), typeof(IAccessRightCategoryStorage), typeof(IAccountCache), typeof(IAnalyzerInformationRegistry));
            var hosts = new IFeature[] { host, new JsonObjectSerializerService(), new CloneService(), new AnalyzerRegistryService() };
            // The technology connector registry is added only when the plugin's services bring
            // none, so the registry is never registered twice.
            var serviceManager = new ServiceManager(services.Concat(services.Any(s => s is ITechnologyConnectorRegistry) ? hosts : hosts.Append(new TechnologyConnectorRegistryService())).ToArray());
            Assert.True(serviceManager.RunServices(RunLevel.Run));
            return serviceManager;
        }

        private static object Add(object message)
        {
            lock (Log) Log.Add((string)message);
            return null;
        }

        /// <summary>
        /// This walks the tree breadth-first from uri, reading children only of folders.
        /// </summary>
        public static List<ResourceData> Walk(ServiceManager serviceManager, int technologyId, string uri, ScanConfigurationData configuration = null)
        {
            var connector = serviceManager.GetFeature<ITechnologyConnectorRegistry>().GetTechnologyConnector(technologyId).ResourceConnector;
            var parameter = new ResourceScanTaskParameter { EntryPoint = new SystemEntryPointData { Uri = uri, TechnologyId = technologyId, ScanConfiguration = configuration ?? new ScanConfigurationData { ReadContainerPermissions = true, ReadDocumentPermissions = true } } };
            var resources = new List<ResourceData>();
            // The entry point is always treated as a folder, so that its children are read.
            var queue = new Queue<ScanResourceData>(new[] { new ScanResourceData { Uri = uri, IsFolder = true } });
            // One connection serves the whole walk and is disposed after it.
            using var connection = connector.OpenResourceConnection(serviceManager, ResourceConnectionScope.Resources, uri, 1);
            while (queue.Count > 0)
            {
                var scanResource = queue.Dequeue();
                var resource = new ResourceData { TechnologyId = technologyId, Uri = scanResource.Uri, Depth = scanResource.Depth };
                // The resource is listed before it is filled, so one that fails still appears,
                // with its errors.
                resources.Add(resource);
                try
                {
                    connector.InitializeScanResource(serviceManager, connection, scanResource);
                    connector.FillResource(serviceManager, connection, parameter, scanResource, ref resource);
                    resource.ObjectType = connector.GetObjectType(serviceManager, connection, parameter, scanResource, resource);
                    if (scanResource.IsFolder)
                        foreach (var child in connector.GetChildrenObjects(serviceManager, connection, parameter, scanResource))
                            queue.Enqueue(child);
                }
                catch (Exception exception)
                {
                    // The connector may record the error on the resource itself. Otherwise the
                    // exception's message is appended to any errors already there.
                    if (!connector.HandleScanError(serviceManager, connection, resource, exception))
                        resource.Errors = (resource.Errors ?? new MessageData[0]).Append(new MessageData { NativeMessage = exception.Message }).ToArray();
                }
            }
            return resources;
        }
    }
}
