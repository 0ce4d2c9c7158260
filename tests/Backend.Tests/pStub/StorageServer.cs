using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Backend.Tests.p009;
using welvanix.core.framework;
using welvanix.core.framework.constants.services;
using welvanix.core.framework.extensions;
using welvanix.core.framework.interfaces.communication;
using welvanix.core.framework.interfaces.plugins;
using welvanix.core.framework.interfaces.services;
using welvanix.core.framework.services;
using welvanix.core.framework.services.communication.messageBus;
using welvanix.core.framework.services.maintenance;
using welvanix.core.framework.services.tasks;
using welvanix.core.framework.services.tasks.taskScheduler;
using welvanix.core.framework.services.program;
using Xunit;

namespace Backend.Tests.pStub
{
    /// <summary>
    /// The storage service's own services (as its Program lists them, less the program, health and control services that need a running program) joined by the storage plugins beside the tests (the
    /// stand-in's among them), as MainProgram finds and joins them; and a second service manager that reaches the storages over the in-memory bus.
    /// </summary>
    [CollectionDefinition(nameof(StorageServer), DisableParallelization = true)]
    public sealed class StorageServer : MessageBusRegistrationService
    {
        public const string Configuration = "{\"messageBusType\":\"inMemory\"}";

        /// <summary>Runs on a fresh in-memory bus: the shared one stops with the service manager that started it.</summary>
        internal static ServiceManager Run(string folder)
        {
            inMemoryMessageBusBroker = null;
            File.WriteAllText(Path.Combine(folder, "CARO.test.config.json"), Configuration);
            var services = new List<IFeature> { new FolderApplicationPath(folder) };
            services.AddRange(FrameworkServiceClusters.CommonApplicationServices);
            services.AddRange(FrameworkServiceClusters.CommunicationServices);
            services.AddRange(FrameworkServiceClusters.TimeServices);
            services.AddRange(new IFeature[] { new MaintenanceService(), new TaskWorkflowRegistryService(), new TaskEventHandlerRegistryService() });
            var plugins = MainProgram<IStoragePlugin>.FindPlugins(services, Path.GetDirectoryName(typeof(StorageServer).Assembly.Location));
            foreach (var plugin in plugins)
                services.AddRange(plugin.GetPluginServices(services));
            var server = new ServiceManager(services.ToArray());
            foreach (var plugin in plugins)
                plugin.RegisterExternalResources(server);
            var ok = server.RunServices(RunLevel.Run);
            Assert.True(ok, string.Join("\n", server.GetFeature<welvanix.core.framework.interfaces.logging.IUnhandledLogEntriesCollector>(true).UnhandledLogEntries.Select(e => e.LogLevel + " " + e.Source + ": " + e.Message)));
            return server;
        }

        internal static ServiceManager Client(string folder, Action<IRpcExternalReferenceRegistration> registerReferences)
        {
            var communication = FrameworkServiceClusters.CommunicationServices;
            registerReferences(communication.GetService<IRpcExternalReferenceRegistration>());
            return FolderApplicationPath.Run(folder, Configuration, communication);
        }
    }
}
