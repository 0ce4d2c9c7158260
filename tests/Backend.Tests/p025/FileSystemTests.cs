/*
 * Runs the file system connector end to end against in-memory, simulated and real local sources,
 * and checks the resources, ACLs, analyzer findings and errors that a walk returns. Most tests
 * build a ServiceManager through start, which puts the given source services next to a connector
 * registry and the file system plugin's services. The simulation test instead calls
 * ConnectorScan.Start itself and passes a settings lookup. ConnectorScan.Walk then scans from an
 * entry point and returns the resources it reached, which the tests index by URI or filter by
 * depth. The ACL entry calculator is checked on its own, without a service manager.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Backend.Tests.p023;
using welvanix.core.framework.data.io;
using welvanix.core.framework.data.security;
using welvanix.core.framework.interfaces.services;
using welvanix.core.framework.services;
using welvanix.core.framework.services.io;
using welvanix.core.framework.services.serialization;
using welvanix.technologies.core.data.analyzer;
using welvanix.technologies.core.data.scanner;
using welvanix.technologies.core.interfaces.analysis;
using welvanix.technologies.core.interfaces.connector;
using welvanix.technologies.core.services;
using welvanix.technologies.fileSystem.analyzer;
using welvanix.technologies.fileSystem.connector.childAcesCalculator;
using welvanix.technologies.fileSystem.data.analyzer;
using welvanix.technologies.fileSystem.plugins;
using welvanix.technologies.fileSystem.services;
using Xunit;

namespace Backend.Tests.p025
{
    public class FileSystemTests
    {
        /// <summary>
        /// The list holding the hosts and the registry is handed to GetPluginServices, and the
        /// services it returns are appended after that list before ConnectorScan.Start runs them.
        /// With no hosts given, only the registry and the plugin services are started; the account
        /// test does this to scan this machine and an unknown server.
        /// </summary>
        private static ServiceManager start(params IFeature[] hosts)
        {
            var services = new List<IFeature>(hosts) { new TechnologyConnectorRegistryService() };
            return ConnectorScan.Start(services.Concat(new FileSystemTaskEnginePlugin().GetPluginServices(services)));
        }

        /// <summary>
        /// Reads a named JSON test file through ConnectorScan.TestData and deserializes it as an
        /// array of ResourceData, the shape that both the file system fixture and the local account
        /// fixture use.
        /// </summary>
        private static ResourceData[] testData(string name) => new JsonObjectSerializerService().Deserialize<ResourceData[]>(ConnectorScan.TestData(name));

        [Fact]
        public void ScanOfFileServerDataGivesSharesFoldersAclsAndAShareFinding()
        {
            var fileSystem = new InMemoryFileSystemService();
            // Each fixture resource becomes an in-memory entry keyed by its URI and keeps its ACL.
            // It is marked as a directory when its object type is of the file system directory
            // type, so files and folders are told apart only by that type.
            fileSystem.LoadContent(testData("testFileSystemData.json").Select(r => new InMemoryFileSystemEntryData { Path = r.Uri, Acl = r.Acl, IsDirectory = r.ObjectType.IsTypeOf(ObjectTypes.FileSystemDirectory) }).ToArray());
            var serviceManager = start(fileSystem);

            // Results are keyed by URI, so a duplicate URI would make ToDictionary throw. The
            // sorted key check then pins exactly four resources: server, share, folder and file.
            var resources = ConnectorScan.Walk(serviceManager, 2, @"\\srv").ToDictionary(r => r.Uri);
            Assert.Equal(new[] { @"\\srv", @"\\srv\data", @"\\srv\data\projects", @"\\srv\data\projects\plan.txt" }, resources.Keys.OrderBy(u => u));
            var share = resources[@"\\srv\data"];
            Assert.Equal(1073741840, share.ObjectType);
            // The share root carries its NTFS entries and the share entries.
            Assert.Equal(new[] { 0, 0, 1 }, share.Acl.Aces.Select(ace => ace.Purpose));
            // This protected ACL of the project folder is the one the analyzer is later run on, to
            // show that it yields no finding there.
            Assert.True(resources[@"\\srv\data\projects"].Acl.IsProtected);
            Assert.Equal(0x20000000, resources[@"\\srv\data\projects\plan.txt"].ObjectType);

            // The same configuration object, with CheckInheritedShareAccessRights on, goes to both
            // AnalyzeAccessControlLists and IsResultApplicableToResource.
            var configuration = new InheritedSharePermissionsAnalyzerConfigurationData { CheckInheritedShareAccessRights = true };
            // Looks the analyzer up by its Id in the registry; Single fails if that id matched
            // none or several.
            var analyzer = serviceManager.GetFeature<IAnalyzerRegistry>().GetAnalyzers<IAccessControlListAnalyzer>(new[] { InheritedSharePermissionsAnalyzerService.Id }).Single();
            // On the share's ACL the analyzer yields exactly one result carrying the inherited
            // share permissions hint, and that result applies to the share resource it came from.
            var finding = Assert.Single(analyzer.AnalyzeAccessControlLists(DateTime.UtcNow, configuration, 0, null, share.Acl, new List<AnalyzerResultData>()));
            Assert.Equal(FileSystemAnalyzerHintIds.InheritedSharePermissions, finding.Hints.Single().HintId);
            Assert.True(analyzer.IsResultApplicableToResource(configuration, finding, share));
            // For the protected folder the analyzer returns null rather than an empty list, so
            // callers have to treat null as no finding.
            Assert.Null(analyzer.AnalyzeAccessControlLists(DateTime.UtcNow, configuration, 0, null, resources[@"\\srv\data\projects"].Acl, new List<AnalyzerResultData>()));
        }

        [Fact]
        public void AGenericAllEntryForThisFolderSubfoldersAndFilesIsInheritedByAChildFolder()
        {
            // A parent entry for a well-known group SID whose access mask and rights hold the same
            // generic value, with hierarchy flags 3.
            var parentAce = new AccessControlListEntryData { AccessMask = "268435456", Rights = "268435456", HierarchyFlags = 3, AccountReference = new AccountReferenceData { Id = "S-1-5-32-544", Type = 1 } };

            // The calculator gets that generic value and a second value at construction. It is
            // called with null for its first two arguments, then the parent entry, the same
            // generic value and 0, and only ChildAces of its result is read.
            var childAces = new GenericRightNoCreatorOwnerChildAcesCalculator(268435456, 2032127).CalculateChildAces(null, null, parentAce, 268435456, 0).ChildAces;
            // An inherit-only copy of the generic entry for subfolders and files, and full control on the folder itself.
            Assert.Equal(new object[] { "268435456", (byte)11, "983551", (byte)0 }, childAces.SelectMany(ace => new object[] { ace.Rights, ace.HierarchyFlags }));
        }

        [Fact]
        public void SimulatedFileServerGivesFoldersBelowItsShareAsUncPaths()
        {
            // Simulation settings for a single file server fs1, allowing at most four subfolders
            // per folder and two folder levels. Keys follow
            // simulation.fileSystem.<name>.<setting>.
            var settings = new Dictionary<string, object> { ["simulation.enabled"] = true, ["simulation.fileSystem"] = new[] { "fs1" }, ["simulation.fileSystem.fs1.fullQualifiedDomainName"] = "fs1",
                ["simulation.fileSystem.fs1.netBiosName"] = "FS1", ["simulation.fileSystem.fs1.maxSubFolderCount"] = 4, ["simulation.fileSystem.fs1.maxSubFolderDepth"] = 2 };
            var services = new List<IFeature> { new TechnologyConnectorRegistryService() };
            // The lookup returns the stored value, or null for any key not in the dictionary, so
            // any setting left out here reaches the simulation as null.
            var serviceManager = ConnectorScan.Start(services.Concat(new FileSystemTaskEnginePlugin().GetPluginServices(services)), path => settings.TryGetValue(path, out var value) ? value : null);

            var resources = ConnectorScan.Walk(serviceManager, 2, @"\\fs1\share");
            Assert.Contains(resources, r => r.Depth == 2);
            // Skip(1) leaves out the first resource returned. Every other URI must be \\fs1\share
            // followed by one or more backslash-separated segments made only of letters, such as
            // \\fs1\share\Abc\Def.
            Assert.All(resources.Skip(1), r => Assert.Matches(@"^\\\\fs1\\share(\\[A-Za-z]+)+$", r.Uri));
            // A scan update rescans a folder below its entry point by this path.
            var configuration = serviceManager.GetFeature<ITechnologyConnectorRegistry>().GetTechnologyConnector(2).ConfigurationConnector;
            // The first depth-2 URI is made relative to the share and combined back, using the
            // configuration connector of number 2, the same number Walk was given. The round trip
            // must return the URI unchanged.
            var child = resources.First(r => r.Depth == 2).Uri;
            Assert.Equal(child, configuration.CombineUri(@"\\fs1\share", configuration.GetRelativeUri(child, @"\\fs1\share")));
        }

        [Fact]
        public void ScanOfLocalFolderTreeGivesFoldersAndReportsAMissingFolder()
        {
            // A fresh folder under the temp path, named fs- plus a GUID in N format (32 hex
            // digits, no hyphens), so repeated runs do not share a tree. FullName gives the
            // absolute path that the URIs are cut against below.
            var root = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "fs-" + Guid.NewGuid().ToString("N"))).FullName;
            try
            {
                // Builds root/a/b and the file root/a/note.txt, so the tree has three folders
                // (root, a and b) and one file.
                Directory.CreateDirectory(Path.Combine(root, "a", "b"));
                File.WriteAllText(Path.Combine(root, "a", "note.txt"), "x");
                // Uses the real file system service rather than the in-memory one.
                var serviceManager = start(new FileSystemService());

                var resources = ConnectorScan.Walk(serviceManager, 2, root);
                // Cuts the root's length off each URI, so the root itself becomes the empty string
                // and the others keep a leading separator. The expected values use '/'.
                Assert.Equal(new[] { "", "/a", "/a/b", "/a/note.txt" }, resources.Select(r => r.Uri.Substring(root.Length)).OrderBy(u => u));
                Assert.Equal(3, resources.Count(r => r.ObjectType == ObjectTypes.FileSystemDirectory));
                // Mono keeps no Windows ACLs: they are marked unreadable.
                Assert.All(resources, r => Assert.Equal(Environment.OSVersion.Platform == PlatformID.Win32NT ? 0L : 32L, r.AclFlags));

                // A walk from a folder that does not exist still returns one resource. That
                // resource carries exactly one error with message id 130, instead of the walk
                // throwing.
                var missing = ConnectorScan.Walk(serviceManager, 2, Path.Combine(root, "missing")).Single();
                Assert.Equal(130, Assert.Single(missing.Errors).Message.Id);
            }
            finally
            {
                // The recursive delete runs in finally, so the temp tree is removed even when an
                // assertion fails.
                Directory.Delete(root, true);
            }
        }

        [Fact]
        public void LocalAccountsOfThisHostAndOfTestDataAreScannedAndAnotherServerIsUnreachable()
        {
            // With no source services, the account scan reads this machine's own local users and
            // groups. The value S-1-22-1-0 must appear among the property values of the root user.
            var host = ConnectorScan.Walk(start(), 3, Environment.MachineName);
            Assert.Contains(host, r => r.Uri.EndsWith("/users/root") && r.Properties.Any(p => p.Values.Contains("S-1-22-1-0")));
            Assert.Contains(host, r => r.Uri.EndsWith("/groups/root"));

            var localSecurityAuthority = new InMemoryLocalSecurityAuthorityService();
            // Fixture accounts are loaded into the in-memory authority and scanned from /srv, in
            // place of the machine's own accounts.
            localSecurityAuthority.LoadContent(testData("testLocalAccountsData.json"));
            var names = ConnectorScan.Walk(start(localSecurityAuthority), 3, "/srv").Select(r => r.Name).ToArray();
            Assert.Contains("Administrators", names);
            Assert.Contains("Administrator", names);

            // A host name that cannot be reached gives a single resource whose one error keeps the
            // operating system's native message text.
            var unreachable = ConnectorScan.Walk(start(), 3, "no-such-server").Single();
            Assert.Contains("network path was not found", unreachable.Errors.Single().NativeMessage);
        }
    }
}
