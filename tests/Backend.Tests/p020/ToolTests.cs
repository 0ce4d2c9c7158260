/*
 * Starts the tool manager, the tool controller, two tool handlers and the suite API in one service
 * manager, then checks what they do without a license. All back-end features come from one
 * FakeService, whose handler returns null for every call until a test replaces it. The constructor
 * copies the shipped clean-tool definitions into a temporary installation folder before the
 * manager starts. StatusListPagesAreSlicesOfTheListSortedByStartTime sets its own handler to feed
 * a status list and an empty claim mapping.
 */
using System;
using System.IO;
using welvanix.core.framework;
using welvanix.core.framework.constants.services;
using welvanix.core.framework.data.query;
using welvanix.core.framework.data.tasks;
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
using welvanix.technologies.core.interfaces;
using welvanix.technologies.core.interfaces.connector;
using welvanix.technologies.core.interfaces.modification;
using welvanix.technologies.core.interfaces.review;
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
        /// <summary>
        /// Kept so a test can change its Handler while the manager keeps running.
        /// </summary>
        private readonly FakeService backEnd;

        public ToolTests()
        {
            // The shipped definitions, where the tool manager looks for them: <installation>/tools/clean.
            Directory.CreateDirectory(Path.Combine(folder, "tools", "clean"));
            // Copies every shipped file from the test binaries' tools/clean folder.
            foreach (var file in Directory.GetFiles(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "tools", "clean")))
                File.Copy(file, Path.Combine(folder, "tools", "clean", Path.GetFileName(file)));
            // One fake object implements each listed back-end interface, and every call on it goes
            // to the handler given here.
            backEnd = FakeService.Create((method, args) => null, typeof(IRpcFeatureRegistration), typeof(INotification), typeof(ITaskConfigurationStorage), typeof(IAnalyzerStorage),
                typeof(IAnalyzerInformationRegistry), typeof(ICredentialStorage), typeof(IAccountReferenceResolver), typeof(IWellKnownAccountDetector), typeof(IAccountCache),
                typeof(IAccountStorage), typeof(IResourceStorage), typeof(IAccountReferenceUtility), typeof(ISystemStorage), typeof(IClaimCache), typeof(ITechnologyConnectorRegistry),
                typeof(ITaskPipelineStorage), typeof(IToolAnalysisResults), typeof(IModificationStorage), typeof(IReviewSystemStorage), typeof(IAccessRightCategoryStorage));
            // The folder and the fake come first, then the common application services, then
            // fingerprint, license and tool services. No license file is in the folder, so nothing
            // is licensed.
            serviceManager = new ServiceManager(new IFeature[] { new FolderApplicationPath(folder), backEnd }, FrameworkServiceClusters.CommonApplicationServices,
                new IFeature[] { new SystemFingerPrintService(), new LicenseStorageService(), new ToolManagerService(), new ToolControllerService(), new DarsToolHandlerService(), new TeusToolHandlerService(), new SuiteApiService() });
            // A false return fails construction, and with it every test in the class.
            Assert.True(serviceManager.RunServices(RunLevel.Run));
        }

        public void Dispose()
        {
            serviceManager.RunServices(RunLevel.Terminate);
            Directory.Delete(folder, true);
        }

        [Fact]
        public void ShippedDefinitionsLoadForTheirHandlersButNoToolIsOfferedWithoutALicence()
        {
            var toolManager = serviceManager.GetFeature<IToolManager>();

            // The dars definition loads with a two-task pipeline: scan first, then analysis.
            Assert.Equal(new[] { "resourceScan", "resourceAnalysis" }, Array.ConvertAll(toolManager.GetToolConfiguration("welvanix.clean.dars").TaskPipelineDefinition.Tasks, t => t.TaskId));
            Assert.Equal("TEUS", toolManager.GetToolConfiguration("welvanix.teus").Acronym);
            // Asking for the arca id throws KeyNotFoundException, while the two ids above resolve.
            Assert.Throws<System.Collections.Generic.KeyNotFoundException>(() => toolManager.GetToolConfiguration("welvanix.clean.arca"));
            // Tools whose definitions loaded are still not offered: GetToolIds lists none without
            // a license.
            Assert.Empty(toolManager.GetToolIds());
        }

        [Fact]
        public void DarsCommandLineConfigurationCarriesTheIgnoredAccounts()
        {
            var toolManager = serviceManager.GetFeature<IToolManager>();
            // The cast relies on the common services providing the concrete CommandLineService,
            // whose Arguments can be set.
            var commandLine = (CommandLineService)serviceManager.GetFeature<ICommandLine>();

            // With no arguments the ignored accounts are an empty list, not null.
            commandLine.Arguments = new string[0];
            Assert.Empty(Assert.IsType<DarsToolConfigurationData>(toolManager.GetToolConfigurationFromCommandLineParameters("welvanix.clean.dars")).IgnoredDirectUserAccountReferences);
            // The option's value is split on ';' with empty parts dropped, so two names around
            // ";;" give two entries.
            commandLine.Arguments = new[] { "--allowedOwner", "alice;;bob" };
            Assert.Equal(new[] { "alice", "bob" }, ((DarsToolConfigurationData)toolManager.GetToolConfigurationFromCommandLineParameters("welvanix.clean.dars")).IgnoredDirectUserAccountReferences);
        }

        [Fact]
        public void StartingAToolWithoutALicenceIsRefused()
        {
            var toolController = serviceManager.GetFeature<IToolController>();

            // The controller refuses the collection with this message because the dars tool is not
            // licensed.
            var refusal = Assert.Throws<InvalidOperationException>(() => toolController.StartToolCollection(1, Guid.NewGuid(), new[] { "welvanix.clean.dars" }, "name", "description", null, null, true));
            Assert.Equal("At least one tool id is not licensed!", refusal.Message);
        }

        [Fact]
        public void StatusListPagesAreSlicesOfTheListSortedByStartTime()
        {
            // Three statuses whose start days are 1, 3 and 2, not in order.
            var statuses = Array.ConvertAll(new[] { 1, 3, 2 }, day => new TaskPipelineExecutionStatusData { TaskPipelineId = Guid.NewGuid(), StartTime = new DateTime(2024, 1, day) });
            // Answers the two calls the suite API makes here by method name, and null to any other
            // call.
            backEnd.Handler = (method, args) => method.Name == "GetTaskPipelineExecutionStatusList" ? statuses
                : method.Name == "GetSystemEntryPointClaimMapping" ? new System.Collections.Generic.Dictionary<int, int[]>() : null;
            // A constant true query matches every status; the page asks for two entries from index
            // 0.
            var query = new StorageQueryData { Query = new QueryData { Operation = QueryData.ConstantOperation, ConstantValue = true }, Paging = new QueryResultPagingData { StartIndex = 0, Count = 2 } };

            var page = serviceManager.GetFeature<ISuiteApi>().GetToolStatusList(query);
            // Sorted newest first (days 3, 2, 1), so the first page holds 3 and 2.
            Assert.Equal(new[] { 3, 2 }, Array.ConvertAll(page, status => status.StartTime.Day));
            query.Paging.StartIndex = 2;
            // From index 2 only the day-1 status is left, so the page is shorter than Count.
            Assert.Equal(new[] { 1 }, Array.ConvertAll(serviceManager.GetFeature<ISuiteApi>().GetToolStatusList(query), status => status.StartTime.Day));
        }
    }
}
