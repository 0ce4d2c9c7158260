/*
 * Runs the scanner end to end over a simulated file-system tree. SimulatedConnector builds the
 * tree with ScanResourceSimulator and serves it as technology 2. One FakeService backed by host
 * stands in for storage, queueing, threads and ids. The system scan task queues the entry point,
 * and its workflow yields a resource scan task. That task drains the queue through the connector
 * and writes each resource into written. The analyzers are then run on the written ACLs. Two more
 * tests check ACL analyzers on empty input, and the account analysis under the task engine's
 * shipped configuration.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using welvanix.core.framework.constants.services;
using welvanix.core.framework.constants.tasks;
using welvanix.core.framework.data.io;
using welvanix.core.framework.data.localization;
using welvanix.core.framework.data.security;
using welvanix.core.framework.data.tasks;
using welvanix.core.framework.interfaces.claim;
using welvanix.core.framework.interfaces.communication;
using welvanix.core.framework.interfaces.configuration;
using welvanix.core.framework.interfaces.environment;
using welvanix.core.framework.interfaces.scripting;
using welvanix.core.framework.interfaces.security;
using welvanix.core.framework.interfaces.tasks;
using welvanix.core.framework.interfaces.threads;
using welvanix.core.framework.interfaces.uniqueIds;
using welvanix.core.framework.services;
using welvanix.core.framework.services.serialization;
using welvanix.technologies.core.analyzers.acl;
using welvanix.technologies.core.analyzers.resource;
using welvanix.technologies.core.connector;
using welvanix.technologies.core.data;
using welvanix.technologies.core.data.analyzer;
using welvanix.technologies.core.data.configuration;
using welvanix.technologies.core.data.scanner;
using welvanix.technologies.core.data.technology;
using welvanix.technologies.core.interfaces;
using welvanix.technologies.core.interfaces.accounts;
using welvanix.technologies.core.interfaces.analysis;
using welvanix.technologies.core.interfaces.configuration;
using welvanix.technologies.core.interfaces.connector;
using welvanix.technologies.core.interfaces.scan;
using welvanix.technologies.core.interfaces.technology;
using welvanix.technologies.core.services;
using welvanix.technologies.core.services.analysis;
using welvanix.technologies.core.simulators;
using welvanix.technologies.core.tasks.scanner;
using Xunit;

namespace Backend.Tests.p024
{
    public class ScanTests
    {
        /// <summary>File-system-like connector over a tree made by the ScanResourceSimulator.</summary>
        private sealed class SimulatedConnector : TechnologyConnectorService, ITechnologyResourceConnector
        {
            /// <summary>
            /// The simulated resources, keyed by URI.
            /// </summary>
            public readonly Dictionary<string, ResourceData> Tree = new Dictionary<string, ResourceData>();
            /// <summary>
            /// URI of a depth-2 folder whose children cannot be listed.
            /// </summary>
            public string Unreadable;
            protected override int TechnologyId => 2;

            public SimulatedConnector(ITechnologyConfigurationConnector configuration)
            {
                new ScanResourceSimulator((parent, child) => parent + "/" + child, 1).TraverseResourceTree("fs://srv", new ScanResourceOptions { MaxDepth = 2, MaxWidth = 3, SaveOneResult = r => Tree[r.Uri] = r });
                // The first depth-2 entry in the dictionary's enumeration order is picked.
                Unreadable = Tree.Values.First(r => r.Depth == 2).Uri;
                // One direct creator-owner entry for the ACL analysis.
                Tree[Unreadable].Acl.Aces = Tree[Unreadable].Acl.Aces.Append(new AccessControlListEntryData { AccountReference = new AccountReferenceData { Id = "S-1-3-0", Type = 1 }, Rights = "278" }).ToArray();
                // The connector acts as its own resource connector, with the given configuration
                // connector and a minimal ACL connector.
                ResourceConnector = this;
                ConfigurationConnector = configuration;
                AclConnector = new Acl();
            }

            public string GetNormalUri(string uri) => uri;
            public IDisposable OpenResourceConnection(ServiceManager sm, welvanix.technologies.core.constants.ResourceConnectionScope scope, string uri, int credentialId) => new MemoryStream();
            /// <summary>
            /// Stores the tree entry as the native object for the scan resource.
            /// </summary>
            public void InitializeScanResource(ServiceManager sm, IDisposable c, ScanResourceData s) => s.NativeObject = Tree[s.Uri];
            public LanguageStringData[] GetObjectScanWarnings(ServiceManager sm, IDisposable c, ResourceScanTaskParameter p, ScanResourceData s, int depth) => null;
            /// <summary>
            /// The Unreadable folder throws. For other resources, the children are the entries
            /// whose ParentResourceId is this resource's ResourceId, each one level deeper and
            /// marked as a folder.
            /// </summary>
            public ScanResourceData[] GetChildrenObjects(ServiceManager sm, IDisposable c, ResourceScanTaskParameter p, ScanResourceData s)
                => s.Uri == Unreadable ? throw new IOException("access denied")
                : Tree.Values.Where(r => r.ParentResourceId == Tree[s.Uri].ResourceId).Select(r => new ScanResourceData { Uri = r.Uri, Depth = s.Depth + 1, IsFolder = true }).ToArray();
            /// <summary>
            /// Only the name and the ACL are copied, and the ACL is the tree's own object.
            /// </summary>
            public void FillResource(ServiceManager sm, IDisposable c, ResourceScanTaskParameter p, ScanResourceData s, ref ResourceData resource)
            {
                resource.Name = Tree[s.Uri].Name;
                resource.Acl = Tree[s.Uri].Acl;
            }
            /// <summary>
            /// Returns false for every exception.
            /// </summary>
            public bool HandleScanError(ServiceManager sm, IDisposable c, ResourceData resource, Exception exception) => false;
            public int GetObjectType(ServiceManager sm, IDisposable c, ResourceScanTaskParameter p, ScanResourceData s, ResourceData resource) => ObjectTypes.FileSystemDirectory;
            public TechnologyConfigurationData GetTechnologyConfiguration(ServiceManager sm, IDisposable c, SystemEntryPointData entryPoint) => null;

            /// <summary>
            /// The ACL connector computes no differences and gives back the ACL unchanged when
            /// condensing.
            /// </summary>
            private sealed class Acl : TechnologyAccessControlListConnector
            {
                public override AccessControlListDifferencesData CalculateAclDifferences(int a, AccessControlListData b, int c, AccessControlListData d, bool e, AccountReferenceData[] f, ITechnologyAccessRightConnector g, Dictionary<string, AccessRightCategoryData> h) => null;
                public override AccessControlListData CondenseAcl(AccessControlListData acl) => acl;
            }
        }

        /// <summary>
        /// The unprocessed-resource queue, first in first out, always used under its own lock.
        /// </summary>
        private readonly List<ScanResourceData> queue = new List<ScanResourceData>();
        /// <summary>
        /// WriteResources may be called from the scan threads, hence the ConcurrentBag.
        /// </summary>
        private readonly ConcurrentBag<ResourceData> written = new ConcurrentBag<ResourceData>();
        /// <summary>
        /// Both depth limits (5) are above the tree depth (2). Up to two scan threads are allowed.
        /// </summary>
        private readonly SystemEntryPointData entryPoint = new SystemEntryPointData
        {
            Id = 1, SiteId = 1, TechnologyId = 2, Uri = "fs://srv",
            ScanConfiguration = new ScanConfigurationData { MaxFullStoringDepth = 5, MaxDifferencesDepth = 5, MaxTaskEngineThreadCount = 2, MaxSiteTaskEngineCount = 1 }
        };
        /// <summary>
        /// One counter feeds GetNextId and the ids of queued resources, and is incremented with
        /// Interlocked.
        /// </summary>
        private long nextId;

        private object host(MethodInfo method, object[] args)
        {
            switch (method.Name)
            {
                // Every configuration lookup returns the default passed as the second argument.
                case "GetValue": return args.Length > 1 ? args[1] : null;
                case "GetCurrentUtcTime": return DateTime.UtcNow;
                case "GetNextId": return Interlocked.Increment(ref nextId);
                case "CreateScan": return 7;
                case "CreateAnalysis": return 3;
                case "GetSystemEntryPoints": return new[] { entryPoint };
                // The requested action runs on a background thread, so a thread left running does
                // not keep the test process alive.
                case "StartThread": var thread = new Thread(() => ((Action)args[0])()) { IsBackground = true }; thread.Start(); return thread;
                case "EnqueueUnprocessedScanResources":
                    // Each queued resource gets a new id before it joins the queue.
                    lock (queue) foreach (var s in (ScanResourceData[])args[2]) { s.Id = Interlocked.Increment(ref nextId); queue.Add(s); }
                    return null;
                case "DequeueUnprocessedScanResources":
                    // Takes up to args[3] resources from the front and removes them.
                    lock (queue) { var taken = queue.Take((int)args[3]).ToArray(); queue.RemoveRange(0, taken.Length); return taken; }
                case "WriteResources": foreach (var r in ((ResourceCollectionData)args[2]).GetResources()) written.Add(r); return 0;
                default: return null;
            }
        }

        /// <summary>
        /// The given services are added to one fake for the storage and host interfaces, plus the
        /// real connector registry, serializer, analyzer registry and well-known account resolver.
        /// </summary>
        private ServiceManager start(params welvanix.core.framework.interfaces.services.IFeature[] services)
        {
            var storage = FakeService.Create(host, typeof(ICurrentTime), typeof(IResourceScanStorage), typeof(IAnalysisResultWriteStorage), typeof(IResourceStorage),
                typeof(ITaskPipelineStorage), typeof(ICredentialStorage), typeof(ISystemStorage), typeof(IScriptStorage), typeof(IScriptExecution),
                typeof(IApplicationConfiguration), typeof(IThreadCredentialImpersonation), typeof(ITaskExecutorRegistry), typeof(IThreadCreator),
                typeof(IUniqueIdProvider), typeof(IClaimCache), typeof(ITechnologyStorage), typeof(IGarbageCollector), typeof(IAccessRightCategoryStorage),
                typeof(IAnalyzerInformationRegistry), typeof(welvanix.core.framework.interfaces.logging.ILogger));
            var serviceManager = new ServiceManager(services.Concat(new welvanix.core.framework.interfaces.services.IFeature[] { storage, new TechnologyConnectorRegistryService(), new JsonObjectSerializerService(), new AnalyzerRegistryService(), new WellKnownAccountReferenceResolverService() }).ToArray());
            Assert.True(serviceManager.RunServices(RunLevel.Run));
            return serviceManager;
        }

        /// <summary>
        /// Runs a task with three events that are never signalled.
        /// </summary>
        private static TaskResultData run(ITaskExecutor executor, TaskConfigurationData task)
        {
            var result = new TaskResultData();
            executor.ExecuteTask(task, result, new ManualResetEvent(false), new ManualResetEvent(false), new ManualResetEvent(false));
            return result;
        }

        [Fact]
        public void SystemScanQueuesTheEntryPointAndResourceScanWritesTheTreeWithAclsAndAnalysisFindsCreatorOwner()
        {
            // The configuration connector fake returns CombineUri's first argument unchanged, so
            // child URIs come straight from the tree. Every other call gives null.
            var connector = new SimulatedConnector((ITechnologyConfigurationConnector)FakeService.Create((m, a) => m.Name == "CombineUri" ? a[0] : null, typeof(ITechnologyConfigurationConnector)));
            var systemScan = new SystemScanTaskExecutorService();
            var resourceScan = new ResourceScanTaskExecutorService();
            var analyzer = new CreatorOwnerAnalyzerService();
            var serviceManager = start(connector, systemScan, resourceScan, analyzer);

            // The system scan covers entry point 1 from its root (an empty relative URI).
            var systemTask = new TaskConfigurationData { Id = 1, Parameter = new SystemScanTaskParameter { UserId = 1, ScanMode = 1, RelativeSystemEntryPoints = new[] { new RelativeSystemEntryPointData { SystemEntryPointId = 1, RelativeUri = "", Depth = 1 } } } };
            var systemResult = run(systemScan, systemTask);
            Assert.Equal(TaskStates.Paused, systemResult.TaskState);
            // The workflow turns the paused system scan into its child resource scan task.
            var resourceTasks = new SystemScanTaskWorkflow().GetChildTasks(serviceManager, systemTask, systemResult);
            Assert.Equal("welvanix.scanner.resource", Assert.Single(resourceTasks).TaskTypeId);
            Assert.Equal(TaskStates.Succeeded, run(resourceScan, resourceTasks[0]).TaskState);

            // Resources are keyed by URI, which the tree keeps unique.
            var resources = written.ToDictionary(r => r.Uri);
            // Everything but the content of the unreadable folder is scanned.
            Assert.Equal(connector.Tree.Keys.Where(u => !u.StartsWith(connector.Unreadable + "/")).OrderBy(u => u), resources.Keys.OrderBy(u => u));
            foreach (var resource in resources.Values)
            {
                Assert.Equal(connector.Tree[resource.Uri].Acl.Aces.Length, resource.Acl.Aces.Length);
                // Depth-1 resources have parent id 0. Every deeper one has, as its parent, the
                // written resource one level up whose URI plus "/" starts its own URI.
                Assert.Equal(resource.Depth == 1 ? 0 : resources.Values.Single(p => resource.Uri.StartsWith(p.Uri + "/") && p.Depth == resource.Depth - 1).ResourceId, resource.ParentResourceId);
            }
            // The folder whose children cannot be read keeps its ACL and carries the reading error.
            Assert.Equal(130, Assert.Single(resources[connector.Unreadable].Errors).Message.Id);
            // The child listing failed, so this folder has no children recorded.
            Assert.False(resources[connector.Unreadable].HasChildren);

            var creatorOwner = serviceManager.GetFeature<IAnalyzerRegistry>().GetAnalyzers<IAccessControlListAnalyzer>(new[] { CreatorOwnerAnalyzerService.Id }).Single();
            // A non-null result is a finding. Only the Unreadable folder got the extra S-1-3-0
            // entry in the connector's constructor.
            var findings = resources.Values.Where(r => creatorOwner.AnalyzeAccessControlLists(DateTime.UtcNow, new CreatorOwnerAnalyzerConfigurationData(), r.ParentResourceId, null, r.Acl, new List<AnalyzerResultData>()) != null).ToArray();
            Assert.Equal(connector.Unreadable, Assert.Single(findings).Uri);
            serviceManager.RunServices(RunLevel.Terminate);
        }

        /// <summary>ACL analyzers take a resource without an ACL, and a configuration that names no unwanted accounts.</summary>
        [Fact]
        public void AclAnalyzersTakeAMissingAclAndNoUnwantedAccounts()
        {
            // IAccountCache is faked by host and gives null for every call.
            var serviceManager = start(new CreatorOwnerAnalyzerService(), new UnwantedAccountsAnalyzerService(), FakeService.Create(host, typeof(IAccountCache)));
            var analyzers = serviceManager.GetFeature<IAnalyzerRegistry>().GetAnalyzers<IAccessControlListAnalyzer>(new[] { CreatorOwnerAnalyzerService.Id, UnwantedAccountsAnalyzerService.Id }).ToDictionary(a => a.AnalyzerId);
            var acl = new AccessControlListData { TechnologyId = 2, Aces = new[] { new AccessControlListEntryData { AccountReference = new AccountReferenceData { Id = "S-1-5-21-1-2-3-1105", Type = 1 }, Rights = "278" } } };

            // A null ACL gives no result.
            Assert.Null(analyzers[CreatorOwnerAnalyzerService.Id].AnalyzeAccessControlLists(DateTime.UtcNow, new CreatorOwnerAnalyzerConfigurationData(), 0, null, null, new List<AnalyzerResultData>()));
            // A configuration that names no accounts finds nothing, even with an entry present.
            Assert.Null(analyzers[UnwantedAccountsAnalyzerService.Id].AnalyzeAccessControlLists(DateTime.UtcNow, new UnwantedAccountsAnalyzerConfigurationData(), 0, null, acl, new List<AnalyzerResultData>()));
            serviceManager.RunServices(RunLevel.Terminate);
        }

        /// <summary>The account analysis, with the settings the task engine ships, gives an AD user the account references of its properties.</summary>
        [Fact]
        public void AccountAnalysisGivesADirectoryUserTheReferencesOfItsProperties()
        {
            // The shipped task engine config is read from beside the test assembly.
            var bin = Path.GetDirectoryName(typeof(ScanTests).Assembly.Location);
            var folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "acc-" + Guid.NewGuid().ToString("N"))).FullName;
            var analyzer = new AccountCalculationResourceAnalyzerService();
            // The service manager is started over the temp folder with the shipped configuration
            // text and the listed services.
            var serviceManager = p009.FolderApplicationPath.Run(folder, File.ReadAllText(Path.Combine(bin, "welvanix.core.services.taskEngine.config.json")),
                [analyzer, new AnalyzerRegistryService(), new TechnologyConnectorRegistryService(), new welvanix.core.framework.services.expressions.ExpressionEvaluator(), FakeService.Create(host, typeof(ICurrentTime), typeof(IResourceStorage), typeof(IAccountStorage),
                    typeof(IAccountReferenceResolver), typeof(ITaskPipelineStorage), typeof(IClaimCache), typeof(IAnalyzerInformationRegistry))]);
            // The context returned here collects the accounts that AnalyzeResource finds.
            var context = (AccountCalculationAnalysisContextData)analyzer.InitializeResourceAnalysis(new SystemAnalysisTaskParameter(), new AccountAnalyzerConfigurationData());
            var user = new ResourceData { TechnologyId = 1, ObjectType = ObjectTypes.DirectoryUser, Uri = "LDAP://CN=alice,DC=test,DC=local", Properties = new[]
                { new PropertyData { Name = "cn", Values = new[] { "alice" } }, new PropertyData { Name = "objectSid", Values = new[] { "S-1-5-21-1-2-3-1101" } }, new PropertyData { Name = "mail", Values = new[] { "alice@test.local" } } } };
            analyzer.AnalyzeResource(null, new AccountAnalyzerConfigurationData(), context, null, user);
            // The services stop before the assert, which reads only the context.
            serviceManager.RunServices(RunLevel.Terminate);
            Directory.Delete(folder, true);

            // One account with two references: the objectSid as type 1 and the mail as type 3. The
            // cn value gives no reference.
            Assert.Equal(new[] { ("S-1-5-21-1-2-3-1101", 1), ("alice@test.local", 3) }, Assert.Single(context.Accounts).AccountReferences.Select(reference => (reference.Id, reference.Type)));
        }
    }
}
