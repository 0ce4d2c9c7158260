using System;
using System.IO;
using welvanix.core.framework;
using welvanix.core.framework.constants.services;
using welvanix.core.framework.interfaces.communication;
using welvanix.core.framework.interfaces.environment;
using welvanix.core.framework.interfaces.tasks;
using welvanix.core.framework.services.licenses;
using welvanix.core.framework.services.security.systemFingerPrint;
using welvanix.core.framework.services;
using welvanix.core.framework.services.environment;
using welvanix.suite.core.data.tools.clean;
using welvanix.suite.core.interfaces;
using welvanix.suite.core.services;
using welvanix.suite.core.services.toolHandlers.clean;
using welvanix.technologies.core.interfaces.connector;
using welvanix.technologies.core.interfaces.accounts;
using welvanix.technologies.core.interfaces.analysis;
using welvanix.technologies.core.interfaces.configuration;
using welvanix.technologies.core.interfaces.scan;
using welvanix.core.framework.interfaces.security;
using welvanix.core.framework.interfaces.claim;
using welvanix.core.framework.interfaces.services;
using Backend.Tests.p009;
using Backend.Tests.p024;
using Xunit;

namespace Backend.Tests.p020
{
    public class ToolTests : IDisposable
    {
        private readonly string folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "tools-" + Guid.NewGuid().ToString("N"))).FullName;
        private readonly ServiceManager serviceManager;

        public ToolTests()
        {
            // The shipped definitions, where the tool manager looks for them: <installation>/tools/clean.
            Directory.CreateDirectory(Path.Combine(folder, "tools", "clean"));
            // The definitions come from the build output. If that folder is missing, the
            // constructor throws DirectoryNotFoundException.
            foreach (var file in Directory.GetFiles(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "tools", "clean")))
                File.Copy(file, Path.Combine(folder, "tools", "clean", Path.GetFileName(file)));
            // One fake answers every member of these back-end interfaces with null, so the tool
            // services start without a database or connectors.
            var backEnd = FakeService.Create((method, args) => null, typeof(IRpcFeatureRegistration), typeof(INotification), typeof(ITaskConfigurationStorage), typeof(IAnalyzerStorage),
                typeof(IAnalyzerInformationRegistry), typeof(ICredentialStorage), typeof(IAccountReferenceResolver), typeof(IWellKnownAccountDetector), typeof(IAccountCache),
                typeof(IAccountStorage), typeof(IResourceStorage), typeof(IAccountReferenceUtility), typeof(ISystemStorage), typeof(IClaimCache), typeof(ITechnologyConnectorRegistry));
            // The licence storage is included, but no licence is installed, so every tool stays
            // unlicensed.
            serviceManager = new ServiceManager(new IFeature[] { new FolderApplicationPath(folder), backEnd }, FrameworkServiceClusters.CommonApplicationServices,
                new IFeature[] { new SystemFingerPrintService(), new LicenseStorageService(), new ToolManagerService(), new ToolControllerService(), new DarsToolHandlerService(), new TeusToolHandlerService() });
            // RunServices returns false when a service fails to start. The test then fails here
            // instead of in a later call.
            Assert.True(serviceManager.RunServices(RunLevel.Run));
        }

        public void Dispose()
        {
            // Services are terminated before the folder they run from is deleted.
            serviceManager.RunServices(RunLevel.Terminate);
            Directory.Delete(folder, true);
        }

        [Fact]
        public void ShippedDefinitionsLoadForTheirHandlersButNoToolIsOfferedWithoutALicence()
        {
            var toolManager = serviceManager.GetFeature<IToolManager>();

            // A definition loads only when its handler is registered: dars and teus do, and arca
            // has no handler, so it throws. GetToolIds still lists nothing without a licence.
            Assert.Equal(new[] { "resourceScan", "resourceAnalysis" }, Array.ConvertAll(toolManager.GetToolConfiguration("welvanix.clean.dars").TaskPipelineDefinition.Tasks, t => t.TaskId));
            Assert.Equal("TEUS", toolManager.GetToolConfiguration("welvanix.teus").Acronym);
            Assert.Throws<System.Collections.Generic.KeyNotFoundException>(() => toolManager.GetToolConfiguration("welvanix.clean.arca"));
            Assert.Empty(toolManager.GetToolIds());
        }

        [Fact]
        public void DarsCommandLineConfigurationCarriesTheIgnoredAccounts()
        {
            var toolManager = serviceManager.GetFeature<IToolManager>();
            var commandLine = (CommandLineService)serviceManager.GetFeature<ICommandLine>();

            // Arguments are replaced before each read. With no flag the list is empty, not null.
            commandLine.Arguments = new string[0];
            Assert.Empty(Assert.IsType<DarsToolConfigurationData>(toolManager.GetToolConfigurationFromCommandLineParameters("welvanix.clean.dars")).IgnoredDirectUserAccountReferences);
            // The empty entry between ";;" is dropped.
            commandLine.Arguments = new[] { "--allowedOwner", "alice;;bob" };
            Assert.Equal(new[] { "alice", "bob" }, ((DarsToolConfigurationData)toolManager.GetToolConfigurationFromCommandLineParameters("welvanix.clean.dars")).IgnoredDirectUserAccountReferences);
        }

        [Fact]
        public void StartingAToolWithoutALicenceIsRefused()
        {
            var toolController = serviceManager.GetFeature<IToolController>();

            var refusal = Assert.Throws<InvalidOperationException>(() => toolController.StartToolCollection(1, Guid.NewGuid(), new[] { "welvanix.clean.dars" }, "name", "description", null, null, true));
            Assert.Equal("At least one tool id is not licensed!", refusal.Message);
        }
    }
}
