/*
 * Drives the report services against mocked storages to render an ACL report as Excel and as PDF,
 * run the report creation task, list report configurations and schedule a report. start puts real
 * framework services and the report plugins' services into a ServiceManager. It then registers Moq
 * mocks for the storages, the account cache and the timer, and an empty mock for every other
 * required feature, before running the services. The mocked resource storage answers a query by
 * streaming three resources onto the message bus under the query id. The tests then inspect the
 * returned file bytes, the task result, or the reports and tasks the mocks captured.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;
using Backend.Tests.p010;
using Moq;
using UglyToad.PdfPig;
using welvanix.core.framework.constants.services;
using welvanix.core.framework.constants.tasks;
using welvanix.core.framework.data.io;
using welvanix.core.framework.data.security;
using welvanix.core.framework.data.tasks;
using welvanix.core.framework.interfaces.services;
using welvanix.core.framework.services;
using welvanix.core.framework.services.clone;
using welvanix.core.framework.services.communication.inMemory;
using welvanix.core.framework.services.communication.stream;
using welvanix.core.framework.services.configuration;
using welvanix.core.framework.services.environment;
using welvanix.core.framework.services.io;
using welvanix.core.framework.services.localization;
using welvanix.core.framework.services.serialization;
using welvanix.core.framework.services.threads;
using welvanix.core.framework.interfaces.environment;
using welvanix.core.framework.interfaces.timer;
using welvanix.core.framework.interfaces.tasks;
using welvanix.technologies.core.data;
using welvanix.technologies.core.data.scanner;
using welvanix.technologies.core.interfaces.accounts;
using welvanix.technologies.core.interfaces.scan;
using welvanix.technologies.report.data;
using welvanix.technologies.report.interfaces;
using welvanix.technologies.report.tasks;
using Xunit;

namespace Backend.Tests.p027
{
    public class ReportRendererTests
    {
        /// <summary>
        /// Alice's single account reference. Every ACE in the fixture resources points at it, and
        /// the account cache mock maps any reference to Alice.
        /// </summary>
        private static readonly AccountReferenceData AliceReference = new AccountReferenceData { Id = "S-1-5-21-1-2-3-1001", Type = 1 };
        private static readonly AccountData Alice = new AccountData { Id = 7, Name = "Alice", AccountReferences = new[] { AliceReference } };

        /// <summary>
        /// Holds what start builds and what the mocks capture, so a test can read stored reports
        /// and saved tasks after acting.
        /// </summary>
        private sealed class Host
        {
            /// <summary>
            /// Assigned only after the mocks are set up. The storage mock's callback reads it when
            /// a query runs, and by then it is set.
            /// </summary>
            public ServiceManager ServiceManager;
            public readonly List<ReportData> StoredReports = new List<ReportData>();
            public readonly List<TaskConfigurationData> SavedTasks = new List<TaskConfigurationData>();
            public ReportCreationTaskExecutorService TaskExecutor;
        }

        private static Host start()
        {
            var host = new Host();
            // The installation, configuration and machine paths all point at the test binary
            // folder and its etc subfolders, so report configurations and templates are read from
            // there.
            var bin = Path.GetDirectoryName(typeof(ReportRendererTests).Assembly.Location);
            var applicationPath = new Mock<IApplicationPath>();
            applicationPath.SetupGet(p => p.InstallationBinaryPath).Returns(bin);
            applicationPath.SetupGet(p => p.InstallationConfigurationPath).Returns(Path.Combine(bin, "etc"));
            applicationPath.SetupGet(p => p.MachineConfigurationPath).Returns(Path.Combine(bin, "etc", "machine"));
            var resourceStorage = new Mock<IResourceStorage>();
            // Only scan 1 exists, and QueryResources is set up for scan 1 only. For any other scan
            // id, a loose Moq mock returns false.
            resourceStorage.Setup(s => s.GetAllAvailableResourceScans()).Returns(new[] { new ScanInformationData { ScanId = 1, StartTime = new DateTime(2024, 5, 1) } });
            resourceStorage.Setup(s => s.QueryResources(1, It.IsAny<int>(), It.IsAny<welvanix.core.framework.data.query.StorageQueryData>(), It.IsAny<Guid>()))
                .Returns((int scanId, int parts, welvanix.core.framework.data.query.StorageQueryData query, Guid queryId) =>
                {
                    // The query call returns true at once. The results are written on another task
                    // to a QueueSenderStream named by the query id, so the reading side gets them
                    // asynchronously.
                    Task.Run(() =>
                    {
                        using var sender = new QueueSenderStream<ResourceData>(host.ServiceManager, queryId.ToString());
                        // Three resources: Finance with an allow ACE for Alice, Payroll with a
                        // deny ACE for Alice, and Root with neither a Uri nor an ACL.
                        sender.Write(new[] { resource(10, "Finance", AliceReference, false), resource(11, "Payroll", AliceReference, true), new ResourceData { ScanId = 1, ResourceId = 12, Name = "Root" } });
                    });
                    return true;
                });
            var accountCache = new Mock<IAccountCache>();
            // Both lookups return Alice whatever time, references or flag are passed, so every ACE
            // resolves to her name.
            accountCache.Setup(c => c.GetAccountsByReference(It.IsAny<DateTime>(), It.IsAny<AccountReferenceData[]>(), It.IsAny<bool>())).Returns(new[] { Alice });
            accountCache.Setup(c => c.GetAccountByReference(It.IsAny<DateTime>(), It.IsAny<AccountReferenceData>(), It.IsAny<bool>())).Returns(Alice);
            var reportStorage = new Mock<IReportStorage>();
            // WriteReport appends each report to StoredReports instead of storing it anywhere
            // else.
            reportStorage.Setup(s => s.WriteReport(It.IsAny<ReportData>())).Callback<ReportData>(host.StoredReports.Add);

            // Real in-process services the report code runs on: configuration, cloning, file
            // access, time, JSON, language strings, an in-memory message bus and thread services.
            // The recording logger comes from ReportGeneratorTests.
            var features = new List<IFeature> { new ReportGeneratorTests.RecordingLogger(), new ApplicationConfigurationService(), new CloneService(), new FileSystemService(),
                new CurrentTimeService(), new JsonObjectSerializerService(), new LanguageStringsService(), new InMemoryMessageBusService(),
                new ThreadChainService(), new ThreadCreatorService(), new ThreadPoolService() };
            // Each plugin gets the list built so far, so it sees the services of the plugins added
            // before it. The order is the core report plugin, then the technology report plugin,
            // then the controller plugin.
            features.AddRange(new welvanix.core.framework.report.plugins.ReportTaskEnginePlugin().GetPluginServices(features));
            features.AddRange(new welvanix.technologies.report.plugins.ReportTaskEnginePlugin().GetPluginServices(features));
            features.AddRange(new welvanix.technologies.report.plugins.ReportControllerPlugin().GetPluginServices(features));
            var taskConfigurationStorage = new Mock<ITaskConfigurationStorage>();
            // SaveNewTasks appends the saved tasks to SavedTasks, which the scheduling test reads.
            taskConfigurationStorage.Setup(s => s.SaveNewTasks(It.IsAny<TaskConfigurationData[]>())).Callback<TaskConfigurationData[]>(host.SavedTasks.AddRange);
            // Takes the executor instance the plugin created before the ServiceManager is built,
            // so tests can call ExecuteTask on it directly. Single fails if there is none or more
            // than one.
            host.TaskExecutor = features.OfType<ReportCreationTaskExecutorService>().Single();
            host.ServiceManager = new ServiceManager(features.ToArray());
            // The mocks are added after construction through register, which calls RegisterService
            // with false.
            register(host.ServiceManager, applicationPath.Object);
            register(host.ServiceManager, resourceStorage.Object);
            register(host.ServiceManager, accountCache.Object);
            register(host.ServiceManager, reportStorage.Object);
            register(host.ServiceManager, taskConfigurationStorage.Object);
            register(host.ServiceManager, new Mock<IIntervalElapsed>().Object);
            // Every other feature the report services ask for (remote storages and registries) is an empty mock.
            foreach (var type in features.OfType<Service>().SelectMany(s => s.GetRequiredFeatures(RunLevel.Terminate)).Distinct().ToArray())
                if (typeof(ServiceManager).GetMethod(nameof(ServiceManager.GetFeature)).MakeGenericMethod(type).Invoke(host.ServiceManager, new object[] { false, false }) == null)
                    typeof(ReportRendererTests).GetMethod(nameof(register), System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static).MakeGenericMethod(type)
                        .Invoke(null, new[] { host.ServiceManager, ((Mock)Activator.CreateInstance(typeof(Mock<>).MakeGenericType(type))).Object });
            // Runs every service up to RunLevel.Run. A false result means some service did not
            // start, and the test stops here.
            Assert.True(host.ServiceManager.RunServices(RunLevel.Run));
            return host;
        }

        /// <summary>
        /// The generic parameter fixes the feature type the object is registered under, so a mock
        /// is registered as its interface. The reflection loop in start calls this method with a
        /// type built at run time.
        /// </summary>
        private static void register<T>(ServiceManager serviceManager, T feature) where T : class, IFeature => serviceManager.RegisterService(feature, false);

        /// <summary>
        /// Builds a resource under \\server\share named after it, with one ACE for the given
        /// account that grants or denies Modify: AccessType 1 means deny and 0 means allow.
        /// </summary>
        private static ResourceData resource(int id, string name, AccountReferenceData account, bool deny) => new ResourceData
        {
            ScanId = 1, ResourceId = id, Name = name, Uri = @"\\server\share\" + name,
            Acl = new AccessControlListData { Aces = new[] { new AccessControlListEntryData { AccountReference = account, AccessType = (byte)(deny ? 1 : 0), Rights = "Modify" } } }
        };

        /// <summary>
        /// Reports on resources 10 and 11 only; Root (12) is not among the references. Format and
        /// PDF conversion vary by test, and MainResultFileName gives the output name, acl.xlsx or
        /// acl.pdf.
        /// </summary>
        private static ReportConfigurationData configuration(string format, bool pdf) => new ReportConfigurationData
        {
            ReportType = "resourcesAccessControlLists", ReportFormat = format, ConvertToPdf = pdf, CultureName = "en-US", TimeZoneId = "UTC",
            MainResultFileName = "acl", Title = "Share permissions",
            ResourceReferences = new[] { new ResourceReferenceData { ScanId = 1, ResourceId = 10 }, new ResourceReferenceData { ScanId = 1, ResourceId = 11 } },
            Properties = new PropertyData[0]
        };

        private static Dictionary<string, byte[]> render(Host host, ReportConfigurationData reportConfiguration)
        {
            // The data provider for the report type gathers the content, and the renderer turns it
            // into files keyed by name. null is passed as the renderer's third argument.
            var content = host.ServiceManager.GetFeature<IReportDataProviderRegistry>().GetDataProvider(reportConfiguration.ReportType).GetContentData(reportConfiguration);
            return host.ServiceManager.GetFeature<IReportRenderer>().RenderReport(reportConfiguration, content.ContentData, null);
        }

        [Fact]
        public void AccessControlListReportIsRenderedAsExcel()
        {
            var files = render(start(), configuration("xlsx", false));

            // An xlsx file is a zip archive. The first worksheet's XML is read directly, and each
            // row's cell values are joined with '|', so empty cells show as empty fields.
            using var archive = new ZipArchive(new MemoryStream(files["acl.xlsx"]));
            XNamespace s = "http://schemas.openxmlformats.org/spreadsheetml/2006/main";
            var rows = XDocument.Load(archive.GetEntry("xl/worksheets/sheet1.xml").Open()).Descendants(s + "row")
                .Select(row => string.Join("|", row.Elements(s + "c").Select(c => c.Value))).ToArray();
            // Row 0 is the title. Rows 1 and 2 are not checked by the assertion below.
            Assert.Equal("Share permissions", rows[0]);
            // Root, with no ACL, is left out.
            Assert.Equal(new[] { "Finance|\\\\server\\share\\Finance|||", "||Alice|Allow|Modify", "Payroll|\\\\server\\share\\Payroll|||", "||Alice|Deny|Modify" }, rows.Skip(3));
        }

        [Fact]
        public void AccessControlListReportIsConvertedToPdf()
        {
            var files = render(start(), configuration("xlsx", true));

            // PdfPig opens the converted file, and the text of all pages is joined, so a value
            // found on any page passes.
            using var pdf = PdfDocument.Open(files["acl.pdf"]);
            var text = string.Join("\n", pdf.GetPages().Select(p => p.Text));
            Assert.Contains("Share permissions", text);
            Assert.Contains("Payroll", text);
            Assert.Contains("Alice", text);
        }

        private static (TaskResultData result, ReportTaskResultData value) runTask(Host host, ReportConfigurationData reportConfiguration)
        {
            // ExecuteTask fills this result object, and its Value holds the ReportTaskResultData
            // that is cast on return.
            var result = new TaskResultData();
            // Three unsignaled ManualResetEvents are passed in, and none of them is ever set.
            host.TaskExecutor.ExecuteTask(new TaskConfigurationData { Parameter = new ReportTaskConfigurationData { ReportConfiguration = reportConfiguration } }, result,
                new ManualResetEvent(false), new ManualResetEvent(false), new ManualResetEvent(false));
            return (result, (ReportTaskResultData)result.Value);
        }

        [Fact]
        public void ReportCreationTaskStoresTheReport()
        {
            var host = start();

            var (result, value) = runTask(host, configuration("xlsx", false));

            // The task succeeded, produced a non-empty report id, and wrote exactly one report
            // with that id through the storage mock.
            Assert.Equal(TaskStates.Succeeded, result.TaskState);
            Assert.NotEqual(Guid.Empty, value.ReportId);
            Assert.Equal(value.ReportId, Assert.Single(host.StoredReports).Information.Id);
            // Scheduled "Never": the task is not planned again.
            var task = new TaskConfigurationData { Parameter = new ReportTaskConfigurationData { ReportConfiguration = configuration("xlsx", false), TaskSchedule = new TaskScheduleData() } };
            // GetNextTasks receives a task whose schedule is a default TaskScheduleData, and it
            // must return no follow-up tasks.
            Assert.Empty(new ReportCreationTaskWorkflow().GetNextTasks(host.ServiceManager, task, result));
        }

        [Fact]
        public void ReportCreationTaskFailsOnAMissingTemplate()
        {
            // Writes an extra report configuration into the etc folder before start, so it is
            // there when the services come up. It maps the docx template for this report type and
            // culture to a file that does not exist. The C# literal holds
            // reports\\templates\\missing.docx as JSON, which decodes to
            // reports\templates\missing.docx.
            File.WriteAllText(Path.Combine(Path.GetDirectoryName(typeof(ReportRendererTests).Assembly.Location), "etc", "welvanix.reports.missing.config.json"),
                "{\"templates\":{\"resourcesAccessControlLists\":{\"en-US\":{\"docx\":{\"main\":\"reports\\\\templates\\\\missing.docx\"}}}}}");
            var host = start();

            var (result, value) = runTask(host, configuration("docx", false));

            // A missing template makes the task fail rather than throw. The report id stays empty,
            // and the error's first parameter names the template file.
            Assert.Equal(TaskStates.Failed, result.TaskState);
            Assert.Equal(Guid.Empty, value.ReportId);
            Assert.Contains("missing.docx", (string)value.ErrorMessage.Parameters[0]);
        }

        [Fact]
        public void AvailableConfigurationsComeFromTheReportConfiguration()
        {
            // The list is read from the report configuration files in etc, and it must contain
            // en-US xlsx both with and without PDF conversion.
            var configurations = start().ServiceManager.GetFeature<IReportInformation>().GetAvailableReportConfigurations("resourcesAccessControlLists");

            Assert.Contains(configurations, c => c.CultureName == "en-US" && c.ReportFormat == "xlsx" && !c.ConvertToPdf);
            Assert.Contains(configurations, c => c.CultureName == "en-US" && c.ReportFormat == "xlsx" && c.ConvertToPdf);
        }

        [Fact]
        public void ScheduledReportBecomesATaskPipeline()
        {
            var host = start();
            // A schedule with a start time, unlike the default schedule used in the creation test.
            var reportTask = new ReportTaskConfigurationData { ReportConfiguration = configuration("xlsx", false), TaskSchedule = new TaskScheduleData { StartUtcTime = DateTime.UtcNow } };

            // The report is not rendered here; scheduling saves a task through the task
            // configuration storage mock and returns the pipeline id.
            var pipelineId = host.ServiceManager.GetFeature<IReportController>().ScheduleReportGeneration(reportTask);

            // Exactly one task is saved. Its parameter carries the returned pipeline id and a
            // definition holding a single task of the report creation type.
            var task = Assert.Single(host.SavedTasks);
            Assert.Equal("welvanix.taskPipeline", task.TaskTypeId);
            Assert.Equal(1, task.Priority);
            var pipeline = (TaskPipelineTaskParameter)task.Parameter;
            Assert.Equal(pipelineId, pipeline.TaskPipelineId);
            Assert.Equal("welvanix.tasks.report.creation", Assert.Single(pipeline.Definition.Tasks).Configuration.TaskTypeId);
        }
    }
}
